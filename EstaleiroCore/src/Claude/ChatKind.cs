/*
 * Declares ChatKind, five values running from User through Divider.
 */
namespace Estaleiro.Core.Claude;

public enum ChatKind { User, Assistant, Tool, Command, Divider }
