using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace Estaleiro.Shell;

/// <summary>As pastas acima da última de um caminho, separadas por "›"; em caminhos fundos, só as três mais próximas.</summary>
internal sealed class PathCrumbs : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || path.Length == 0)
            return "";
        // With a backslash separator, "C:\a\b\c\d\e" gives the parts C:, a, b, c, d, e. The steps
        // are C: through d, which are shortened to "…  ›  b  ›  c  ›  d  ›  ".
        string[] parts = path.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // A path with a single part gives no steps, and so an empty string.
        string[] steps = parts.Take(parts.Length - 1).ToArray(); // a última pasta fica de fora
        string[] crumbs = steps.Length <= 3 ? steps : ["…", .. steps[^3..]]; // mais fundo, só as três últimas
        return crumbs.Length == 0 ? "" : string.Join("  ›  ", crumbs) + "  ›  ";
    }

    /// <summary>
    /// The converter is one-way, so binding it TwoWay throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
