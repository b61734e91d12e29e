namespace Estaleiro.Core.Claude;

/// Conversa da guia Chat: fala do usuário/assistente lida do transcript da sessão.
/// Tool, Detail, Status e Files são opcionais.
public sealed record ChatItem(string Id, ChatKind Kind, string Text, DateTimeOffset? At,
	string? Tool = null, string? Detail = null, string? Status = null,
	IReadOnlyList<string>? Files = null);
