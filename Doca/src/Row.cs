/*
 * Defines the view-model types bound by the WPF side list and breadcrumb. Crumb carries one
 * breadcrumb segment. Row carries one list entry whose get-only computed properties turn its flags
 * into FontWeight and Visibility values for binding.
 */
using System.Windows;
using System.Windows.Media;

namespace Doca;

/// <summary>Um pedaço da trilha de navegação.</summary>
public sealed record Crumb(string Name, string Path, FontWeight Weight, Visibility SeparatorVisibility);

/// <summary>Uma linha na lista lateral. Serve tanto pra árvore quanto pra busca.</summary>
public sealed class Row
{
    public required string Name { get; init; }
    public string Sub { get; init; } = "";
    public string? Path { get; init; }
    public string Glyph { get; init; } = "\ue8b7";
    public Brush? GlyphBrush { get; init; }
    public Brush? Dot { get; init; }
    public bool IsHeader { get; init; }
    /// <summary>Marca a pasta que você adicionou.</summary>
    public bool IsRoot { get; init; }
    public bool IsProject { get; init; }
    public bool HasChildren { get; init; }
    public bool CanRun { get; init; }
    public bool CanDebug { get; init; }

    /// <summary>
    /// Projects and added roots are drawn semibold; a plain folder stays Normal even when
    /// HasChildren is true.
    /// </summary>
    public FontWeight Weight => IsProject || IsRoot ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// An empty Sub, the default, collapses the subtitle line.
    /// </summary>
    public Visibility SubVisibility => Sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DotVisibility => Dot != null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EnterVisibility => HasChildren ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Run and Debug visibility depend only on IsProject; CanRun and CanDebug are not consulted
    /// here.
    /// </summary>
    public Visibility RunVisibility => IsProject ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DebugVisibility => IsProject ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns Name, so a control that shows the object without a template displays the name.
    /// </summary>
    public override string ToString() => Name;
}
