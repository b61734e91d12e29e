namespace Estaleiro.Core.State;

/// <summary>Como a imagem cobre o terminal.</summary>
public enum WallpaperStretch
{
    /// <summary>
    /// Preencher is the default and maps to CSS "cover".
    /// </summary>
    Preencher,
    Ajustar,
    Esticar,
    Nenhum,
}

/// <summary>O papel de parede do terminal.</summary>
public sealed class TerminalWallpaper
{
    /// <summary>O nome guardado em <c>AppPaths.Wallpapers</c>. Vazio = apagado.</summary>
    public string? Arquivo { get; set; }

    /// <summary>De onde a imagem veio.</summary>
    public string? Origem { get; set; }

    public WallpaperStretch Ampliar { get; set; } = WallpaperStretch.Preencher;
    public WallpaperAlign Alinhamento { get; set; }
    /// <summary>
    /// This is a percentage. Wallpaper.Opacity clamps it to 0..100, so 30 becomes 0.3.
    /// </summary>
    public int Opacidade { get; set; } = 30;
}
