namespace Estaleiro.Core.State;

/// <summary>Como leitura pura: a aplicação é na janela, no CSS do terminal.</summary>
public static class Wallpaper
{
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    /// <summary>O tamanho, no CSS que o WebView lê.</summary>
    public static string CssSize(WallpaperStretch s) => s switch
    {
        WallpaperStretch.Ajustar => "contain",
        WallpaperStretch.Esticar => "100% 100%",
        WallpaperStretch.Nenhum => "auto",
        _ => "cover",
    };

    /// <summary>Onde a imagem fica quando não enche o quadro inteiro.</summary>
    public static string CssPosition(WallpaperAlign a) => a switch
    {
        WallpaperAlign.CimaEsquerda => "left top",
        WallpaperAlign.Cima => "center top",
        WallpaperAlign.CimaDireita => "right top",
        WallpaperAlign.Esquerda => "left center",
        WallpaperAlign.Direita => "right center",
        WallpaperAlign.BaixoEsquerda => "left bottom",
        WallpaperAlign.Baixo => "center bottom",
        WallpaperAlign.BaixoDireita => "right bottom",
        _ => "center",
    };

    /// <summary>Fração 0..1 —o CSS não pede porcentagem.</summary>
    public static double Opacity(int percent) => Math.Clamp(percent, 0, 100) / 100d;

    /// <summary>
    /// Copia o arquivo para a pasta dada e devolve o nome que passa a valer.
    /// </summary>
    public static string Import(string source, string dir)
    {
        // The extension check ignores case, so ".PNG" is accepted and stored lowercase.
        var ext = Path.GetExtension(source).ToLowerInvariant();
        if (!Extensions.Contains(ext))
            throw new IOException("Formato de imagem não suportado: " + ext);

        Directory.CreateDirectory(dir);
        // A new GUID name means an import never overwrites an existing file, even the one
        // currently in use.
        var name = Guid.NewGuid().ToString("N") + ext;
        File.Copy(source, Path.Combine(dir, name));
        return name;
    }

    /// <summary>Varre o que sobrou das trocas de imagem anteriores.</summary>
    public static void Prune(string dir, string? keep)
    {
        // With keep null, every file in the folder is deleted. The kept name is matched ignoring
        // case.
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir))
            if (keep is null || !string.Equals(Path.GetFileName(file), keep, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(file); }
                // Órfão não pode derrubar a troca: a próxima passada leva.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
    }
}
