/*
 * Trims edit-page text, turning blank input into null.
 */
using System.Windows;

namespace Cais;

public partial class Flyout
{
    internal static string NullIfBlank(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
