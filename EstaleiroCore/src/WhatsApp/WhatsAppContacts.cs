using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Estaleiro.Core.WhatsApp;

/// <summary>
/// Um contato ou grupo da lista do WhatsApp: o nome, os apelidos pelos quais a pessoa o
/// chama, o número (quando há) e se é grupo.
/// </summary>
public sealed record WhatsAppContact(string Nome, IReadOnlyList<string> Apelidos, string? Numero, bool Grupo)
{
    /// <summary>O número para exibir, formatado quando é do Brasil; vazio quando não há número.</summary>
    public string? NumeroLegivel
    {
        get
        {
            // 55 + DDD + 8 ou 9 dígitos (12 ou 13 ao todo): "+55 11 98765-4321".
            // Outros números saem como vieram, só com o "+" na frente.
            if (Numero is { Length: >= 12 and <= 13 } full && full.StartsWith("55", StringComparison.Ordinal))
                return $"+55 {full[2..4]} {full[4..^4]}-{full[^4..]}";
            // A missing or empty number gives "", never null, even though the property type allows
            // null.
            return Numero is { Length: > 0 } f ? "+" + f : "";
        }
    }

    /// <summary>A linha da lista: nome e número, ou se é grupo, ou se é achado pela busca.</summary>
    public string Linha => $"{Nome} — {(Grupo ? "grupo" : NumeroLegivel is { Length: > 0 } n ? n : "pela busca, sem número")}";
}

/// <summary>Lista de contatos e grupos do WhatsApp, guardada num arquivo JSON.</summary>
public sealed class WhatsAppContacts
{
    /// <summary>Caminho do arquivo JSON da lista.</summary>
    public string File { get; }
    public WhatsAppContacts(string file) => File = file;

    /// <summary>
    /// Lê o arquivo. Entradas sem nome ficam de fora, assim como apelidos vazios;
    /// sem arquivo, ou com arquivo vazio, a lista vem vazia. Ordenada pelo nome.
    /// </summary>
    public IReadOnlyList<WhatsAppContact> Load()
    {
        if (!System.IO.File.Exists(File)) return Array.Empty<WhatsAppContact>();
        var raw = System.IO.File.ReadAllText(File);
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<WhatsAppContact>();
        // A file holding the JSON literal null deserializes to null and becomes an empty list;
        // malformed JSON throws to the caller.
        var lista = JsonSerializer.Deserialize<List<Raw>>(raw, Json) ?? new();
        // Nicknames and numbers are trimmed, and a blank number is stored as null, so the rest of
        // the code sees one form for "no number".
        return [.. lista.Where(r => !string.IsNullOrWhiteSpace(r.Nome))
            .Select(r => new WhatsAppContact(
                r.Nome!.Trim(),
                [.. (r.Apelidos ?? new()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())],
                string.IsNullOrWhiteSpace(r.Numero) ? null : r.Numero!.Trim(),
                r.Grupo))
            .OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Grava a lista inteira de uma vez, em ordem de nome: escreve num arquivo
    /// temporário que depois substitui o original.
    /// </summary>
    public void Save(IEnumerable<WhatsAppContact> contacts)
    {
        var lista = contacts.OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new Raw { Nome = c.Nome, Apelidos = c.Apelidos.Count > 0 ? new(c.Apelidos) : null, Numero = c.Numero, Grupo = c.Grupo })
            .ToList();
        // Throws when File has no directory part, for example a bare root path.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        var tmp = File + ".tmp";
        // Writing to .tmp and then moving it over the file keeps a failed write from leaving the
        // list half written.
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(lista, Json));
        System.IO.File.Move(tmp, File, true);
    }

    /// <summary>
    /// Normaliza o que a pessoa digitou: só os dígitos, com o código do Brasil
    /// na frente se vieram só o DDD e o assinante (10 ou 11 dígitos) sem "+"
    /// no começo. Número de outro país se digita com o código; deixar de
    /// adivinhar evita mandar a mensagem ao país errado em silêncio.
    /// </summary>
    public static string NormalizeNumber(string typed)
    {
        var t = (typed ?? "").Trim();
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        // The "55" prefix is added only to 10 or 11 digits typed without "+". Example: "(11)
        // 98765-4321" becomes "5511987654321".
        return digits.Length is 10 or 11 && !t.StartsWith('+') ? "55" + digits : digits;
    }

    /// <summary>A mensagem para uma entrada que não serve, ou null se serve.</summary>
    public static string? Validate(string nome, string? numero, bool grupo)
    {
        if (string.IsNullOrWhiteSpace(nome)) return "Dê um nome.";
        if (grupo || string.IsNullOrWhiteSpace(numero)) return null;
        var digits = NormalizeNumber(numero!);
        // Checked after normalizing, so a Brazilian number with area code (12 or 13 digits)
        // passes, a bare 8- or 9-digit number is refused, and the 15-digit ceiling matches the
        // E.164 maximum.
        return digits.Length is < 11 or > 15
            ? "Número com o DDD (e o código do país, se não for do Brasil), como 11 98765-4321."
            : null;
    }

    /// <summary>
    /// Opções da serialização: indentado para abrir na mão, nomes em camelCase,
    /// sem gravar valores padrão, acentos sem escape e leitura sem diferenciar
    /// maiúsculas de minúsculas nos nomes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Uma entrada do arquivo como ela está lá, antes de validar nome, número e apelidos</summary>
    private sealed class Raw
    {
        public string? Nome { get; set; }
        public List<string>? Apelidos { get; set; }
        public string? Numero { get; set; }
        public bool Grupo { get; set; }
    }
}
