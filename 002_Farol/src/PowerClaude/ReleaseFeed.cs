using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PowerClaude;

/// <summary>Update: lê o manifesto publicado, compara com a versão embutida e, se houver
/// nova, baixa o setup e confere o SHA-256.</summary>
public static class ReleaseFeed
{
    public const string Canal = "";

    public sealed record Manifesto(string Versao, string Setup, string Sha256, string? Notas);

    /// <summary>Lê o manifesto publicado. <c>null</c> se o JSON não é o formato esperado,
    /// se a versão não é legível, se a URL cai fora do https ou se o hash não é SHA-256.</summary>
    public static Manifesto? Ler(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            if (d.RootElement.ValueKind != JsonValueKind.Object) return null;

            var versao = Texto(d.RootElement, "versao");
            var setup = Texto(d.RootElement, "setup");
            var sha = Texto(d.RootElement, "sha256");
            if (versao is null || setup is null || sha is null) return null;
            // The version is checked here so callers never hold a manifest whose version cannot be
            // parsed.
            if (TryParse(versao) is null) return null;

            if (!Uri.TryCreate(setup, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
                return null;
            // Exactly 64 hex characters, the length of a SHA-256 digest in hex. Case is ignored
            // later in Confere.
            if (!Regex.IsMatch(sha, @"^[0-9a-fA-F]{64}$")) return null;

            return new Manifesto(versao, setup, sha, Texto(d.RootElement, "notas"));
        }
        // JsonException cobre corpo que não é JSON, truncado ou malformado
        catch (JsonException) { return null; }
    }

    private static string? Texto(JsonElement o, string nome)
        => o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()?.Trim() is { Length: > 0 } s ? s : null
            : null;

    private sealed record Versao(BigInteger[] Numeros, string[] Pre);

    private static Versao? TryParse(string texto)
    {
        // "v" opcional, até quatro números, pre-release e build
        var m = Regex.Match((texto ?? "").Trim(), @"^[vV]?(\d+(?:\.\d+){0,3})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z.-]+)?$");
        if (!m.Success) return null;
        var n = new BigInteger[4];
        var partes = m.Groups[1].Value.Split('.');
        // BigInteger keeps very long numeric parts from overflowing.
        for (var i = 0; i < partes.Length; i++) n[i] = BigInteger.Parse(partes[i]);
        return new Versao(n, m.Groups[2].Success ? m.Groups[2].Value.Split('.') : []);
    }

    /// <summary>Sinal de <paramref name="a"/> − <paramref name="b"/>: −1 / 0 / 1. Ignora build
    /// (<c>+exp.sha</c>). Quatro números primeiro; com números iguais, versão sem pre-release
    /// é maior; identificadores inteiros ordenam numericamente, os outros em ordem ordinal.
    /// Versão ilegível fica abaixo de qualquer versão legível.</summary>
    public static int Comparar(string a, string b)
    {
        var (x, y) = (TryParse(a), TryParse(b));
        // An unreadable version sorts below any readable one, and two unreadable versions compare
        // equal.
        if (x is null || y is null) return x is null ? (y is null ? 0 : -1) : 1;
        for (var i = 0; i < 4; i++)
            if (x.Numeros[i].CompareTo(y.Numeros[i]) is var d and not 0) return Math.Sign(d);
        // If either side has no pre-release, the side without one is greater, so "1.0.0" beats
        // "1.0.0-rc.1". Two empty lists give 0.
        if (x.Pre.Length == 0 || y.Pre.Length == 0) return y.Pre.Length.CompareTo(x.Pre.Length) is var c and not 0 ? Math.Sign(c) : 0;
        for (var i = 0; i < Math.Min(x.Pre.Length, y.Pre.Length); i++)
        {
            // Inteiros puros comparam como número (10 > 9); o resto, em ordem ordinal
            var pi = x.Pre[i]; var ps = y.Pre[i];
            var nx = pi.All(char.IsAsciiDigit); var ny = ps.All(char.IsAsciiDigit);
            // A purely numeric identifier sorts below an alphanumeric one, so "rc.1" is less than
            // "rc.beta".
            var d = nx && ny ? BigInteger.Parse(pi).CompareTo(BigInteger.Parse(ps)) : nx ? -1 : ny ? 1 : string.CompareOrdinal(pi, ps);
            if (d != 0) return Math.Sign(d);
        }
        // When one list is a prefix of the other, the longer list is greater, so "alpha.1" beats
        // "alpha".
        return Math.Sign(x.Pre.Length.CompareTo(y.Pre.Length));
    }

    /// <summary>Manifesto válido e de versão estritamente maior que a instalada. Versão fora
    /// do formato nunca dispara.</summary>
    public static bool HaNova(string instalada, Manifesto m)
        => TryParse(instalada) is not null && TryParse(m.Versao) is not null
        && Comparar(m.Versao, instalada) > 0;

    /// <summary>Confere o arquivo pelo hash, sem trazer o conteúdo para a memória.</summary>
    public static bool Confere(string arquivo, string sha256)
    {
        // Só a falha de E/S vira false
        try
        {
            using var f = File.OpenRead(arquivo);
            // Convert.ToHexString returns uppercase, hence the case-insensitive comparison. The
            // hash is computed while streaming the file.
            return string.Equals(Convert.ToHexString(SHA256.HashData(f)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Versão do EXE rodando agora: <c>InformationalVersion</c>; sem ela, a
    /// <c>AssemblyVersion</c> em três partes; sem nenhuma, <c>0.0.0</c>.</summary>
    public static string VersaoDoExe()
    {
        var asm = Assembly.GetEntryAssembly();
        var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrWhiteSpace(info) ? asm?.GetName().Version?.ToString(3) ?? "0.0.0" : info;
    }

    public static async Task<Manifesto?> Buscar(string canal)
    {
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Network errors, HTTP errors and the 15-second cancellation reach the caller as
        // exceptions. Only a body in the wrong format yields null.
        return Ler(await Http.GetStringAsync(canal, limite.Token));
    }

    /// <summary>Baixa o setup para <c>%TEMP%</c> e só o entrega se o SHA-256 conferir.</summary>
    public static async Task<string?> BaixarSetup(Manifesto m)
    {
        var dir = Path.Combine(Path.GetTempPath(), "PowerClaude");
        Directory.CreateDirectory(dir);
        // Any character other than a letter, digit, dot or hyphen becomes an underscore, so
        // version "1.2+b/7" gives "PowerClaude-Setup-1.2_b_7.exe".
        var destino = Path.Combine(dir, "PowerClaude-Setup-" + Regex.Replace(m.Versao, @"[^0-9A-Za-z.-]", "_") + ".exe");
        // The download goes to a .part file first, so the final name only ever holds a file whose
        // hash has been checked.
        var parcial = destino + ".part";

        using var limite = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        // ResponseHeadersRead streams the body to disk instead of buffering the whole installer in
        // memory.
        using (var resp = await Http.GetAsync(m.Setup, HttpCompletionOption.ResponseHeadersRead, limite.Token))
        {
            resp.EnsureSuccessStatusCode();
            await using var origem = await resp.Content.ReadAsStreamAsync(limite.Token);
            await using var saida = File.Create(parcial);
            await origem.CopyToAsync(saida, limite.Token);
        }

        if (!Confere(parcial, m.Sha256))
        {
            File.Delete(parcial);
            return null; // download corrompido ou manifesto velho → tentar de novo depois
        }
        // With overwrite, a copy of the same version left by an earlier run is replaced.
        File.Move(parcial, destino, overwrite: true);
        return destino;
    }

    // Sem timeout próprio: cada chamada leva o seu CancellationTokenSource
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
}
