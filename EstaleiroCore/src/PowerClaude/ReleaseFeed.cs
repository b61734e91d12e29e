using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PowerClaude;

/// <summary>
/// Aviso de versão nova: lê o manifesto publicado no GitHub, compara com a
/// versão instalada, baixa o instalador novo e confere o arquivo baixado.
/// Só <c>Buscar</c> e <c>BaixarSetup</c> usam a rede; só <c>BaixarSetup</c>
/// e <c>Confere</c> tocam o disco.
/// </summary>
public static class ReleaseFeed
{
    /// <summary>Compartilhado: um único cliente para todas as chamadas. Sem timeout próprio — o limite é de 15 s em <c>Buscar</c> e de 10 min em <c>BaixarSetup</c>.</summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Canal de aviso: o manifesto <c>versao.json</c> publicado no release
    /// <c>versoes</c> do repositório público.
    /// </summary>
    public const string Canal = "https://github.com/tortelix/PowerClaude/releases/download/versoes/versao.json";

    /// <summary>
    /// O manifesto como chega do canal. <c>Setup</c> tem de ser uma URL https, e
    /// não por zelo teórico: o assunto é um instalador que a gente baixa e executa.
    /// Mesmo com esse teste a peça não está a salvo de um feed corrompido, mas o
    /// feed não consegue descer para <c>http://</c> e cair em DNS hijack.
    /// </summary>
    public sealed record Manifesto(string Versao, string Setup, string Sha256, string? Notas);

    /// <summary>
    /// Lê o texto do canal. <c>null</c> quando o JSON não é um objeto, falta um
    /// dos três campos obrigatórios, a versão não é válida, o instalador
    /// anunciado não é uma URL https ou o hash não é um SHA-256 em hex.
    /// </summary>
    public static Manifesto? Ler(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Anything other than a JSON object, such as an array or a bare string, is rejected
            // here, before any property lookup can throw.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var versao = Texto(doc.RootElement, "versao");
            var setup = Texto(doc.RootElement, "setup");
            var sha256 = Texto(doc.RootElement, "sha256");
            if (versao is null || setup is null || sha256 is null) return null;
            if (TryParse(versao) is null) return null;
            // Only an absolute https URL passes, so a manifest cannot point the download at plain
            // http or at a relative path.
            if (!Uri.TryCreate(setup, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            if (!Regex.IsMatch(sha256, @"^[0-9a-fA-F]{64}$")) return null; // SHA-256 em hex: 64 caracteres.
            return new Manifesto(versao, setup, sha256, Texto(doc.RootElement, "notas"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A property counts only when it is a JSON string with text after trimming; a number, null or
    /// blank value reads as missing.
    /// </summary>
    private static string? Texto(JsonElement o, string nome) =>
        o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()?.Trim() is { Length: > 0 } s ? s : null;

    private sealed record Versao(System.Numerics.BigInteger[] Numeros, string[] Pre);

    /// <summary>
    /// Compara duas versões (até quatro blocos numéricos, sufixo de pré-lançamento
    /// opcional, como no semver): -1, 0 ou 1. Os blocos são
    /// <see cref="System.Numerics.BigInteger"/> para que números longos, como
    /// '20260517', não estourem um <see cref="int"/>.
    /// </summary>
    public static int Comparar(string a, string b)
    {
        var (va, vb) = (TryParse(a), TryParse(b));
        // When only one side is a valid version, the valid one is the larger; when neither is,
        // they compare equal.
        if (va is null || vb is null) // O que não é versão fica atrás do que é.
            return va is not null ? 1 : vb is not null ? -1 : 0;
        for (var i = 0; i < 4; i++)
        {
            var c = va.Numeros[i].CompareTo(vb.Numeros[i]);
            if (c != 0) return Math.Sign(c);
        }
        if (va.Pre.Length == 0 || vb.Pre.Length == 0) // Sem sufixo vem depois: 1.0.0 > 1.0.0-beta.
            return va.Pre.Length == vb.Pre.Length ? 0 : va.Pre.Length != 0 ? -1 : 1;
        for (var i = 0; i < Math.Min(va.Pre.Length, vb.Pre.Length); i++)
        {
            var ai = va.Pre[i];
            var bi = vb.Pre[i];
            var aNumerico = ai.All(char.IsAsciiDigit);
            var bNumerico = bi.All(char.IsAsciiDigit);
            // Pre-release parts follow semver: numeric ids compare by value and sort before
            // alphanumeric ids, and text compares ordinally. Example: "beta.2" < "beta.10", and
            // "1" < "alpha".
            var c = aNumerico && bNumerico
                ? System.Numerics.BigInteger.Parse(ai).CompareTo(System.Numerics.BigInteger.Parse(bi))
                : aNumerico ? -1
                : bNumerico ? 1
                : string.CompareOrdinal(ai, bi);
            if (c != 0) return Math.Sign(c);
        }
        // After a shared prefix, the longer pre-release list wins: "1.0.0-beta" < "1.0.0-beta.1".
        return Math.Sign(va.Pre.Length.CompareTo(vb.Pre.Length));
    }

    private static Versao? TryParse(string texto)
    {
        // An optional leading v, one to four numeric blocks, an optional pre-release after "-" and
        // an optional build after "+". Build metadata is matched but dropped, so it never affects
        // ordering.
        var r = Regex.Match((texto ?? "").Trim(), @"^[vV]?(\d+(?:\.\d+){0,3})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z.-]+)?$");
        if (!r.Success) return null;
        var numeros = new System.Numerics.BigInteger[4];
        var casas = r.Groups[1].Value.Split('.');
        // The regex allows at most four blocks, so the index stays within the array of four.
        for (var i = 0; i < casas.Length; i++) numeros[i] = System.Numerics.BigInteger.Parse(casas[i]);
        return new Versao(numeros, r.Groups[2].Success ? r.Groups[2].Value.Split('.') : Array.Empty<string>());
    }

    /// <summary>Se o manifesto anuncia uma versão mais nova que a instalada.</summary>
    public static bool HaNova(string instalada, Manifesto m) =>
        TryParse(instalada) is not null && TryParse(m.Versao) is not null && Comparar(m.Versao, instalada) > 0;

    /// <summary>
    /// O arquivo na máquina confere com o SHA-256 anunciado pelo manifesto.
    /// <c>false</c> também quando o arquivo não pode ser lido.
    /// </summary>
    public static bool Confere(string arquivo, string sha256)
    {
        try
        {
            using var stream = File.OpenRead(arquivo);
            // The hex from ToHexString is uppercase, so the comparison ignores case to accept a
            // lowercase manifest hash.
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) // Arquivo travado ou sumido: não confere.
        {
            return false;
        }
    }

    /// <summary>Versão informativa do executável; na falta dela, a versão do assembly; "0.0.0" sem nenhuma das duas.</summary>
    public static string VersaoDoExe()
    {
        // The informational version is read first because it can carry a pre-release suffix that
        // Comparar understands.
        var attr = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(attr)) return attr;
        var assembly = Assembly.GetEntryAssembly();
        // ToString(3) gives "major.minor.build", which TryParse accepts.
        return assembly?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public static async Task<Manifesto?> Buscar(string canal)
    {
        // The 15-second limit comes from this token, since the shared client has no timeout of its
        // own.
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Falha de rede sobe para quem chama; JSON inválido vira null em Ler.
        return Ler(await Http.GetStringAsync(canal, limite.Token));
    }

    /// <summary>
    /// Baixa o instalador para <c>%TEMP%</c> e confere o hash. Devolve o caminho, ou null
    /// quando o hash não confere (o arquivo parcial é apagado). Falha de rede sobe para quem
    /// chama. Limite de 10 min para o download inteiro.
    /// </summary>
    public static async Task<string?> BaixarSetup(Manifesto m)
    {
        var pasta = Path.Combine(Path.GetTempPath(), "PowerClaude");
        Directory.CreateDirectory(pasta);
        // Characters outside letters, digits, dot and hyphen become "_", so a version such as
        // "1.0+x" still gives a valid file name.
        var destino = Path.Combine(pasta, "PowerClaude-Setup-" + Regex.Replace(m.Versao, @"[^0-9A-Za-z.-]", "_") + ".exe");
        var parcial = destino + ".part";
        using var limite = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        // ResponseHeadersRead streams the body to disk instead of buffering the whole installer in
        // memory.
        using var resposta = await Http.GetAsync(m.Setup, HttpCompletionOption.ResponseHeadersRead, limite.Token);
        resposta.EnsureSuccessStatusCode();
        await using (var origem = await resposta.Content.ReadAsStreamAsync(limite.Token))
        await using (var saida = File.Create(parcial))
            await origem.CopyToAsync(saida, limite.Token);
        // The hash is checked on the .part file, so the final name only ever holds a file that
        // matched.
        if (!Confere(parcial, m.Sha256))
        {
            File.Delete(parcial);
            return null;
        }
        // Overwrites an earlier download of the same version.
        File.Move(parcial, destino, true);
        return destino;
    }
}
