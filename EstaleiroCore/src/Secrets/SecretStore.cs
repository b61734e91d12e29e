/*
 * Keeps named secret values in one file: a JSON object of name to value, sealed with DPAPI for the
 * current user plus a fixed entropy. Every public read or write takes one lock, reloads the file
 * and, for writes, saves the whole dictionary back, so nothing is cached in memory. The static
 * validators return a user-facing message, or null when the input is acceptable.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Secrets;

/// <summary>
/// Cofre de segredos (GITHUB_TOKEN e afins) que o Estaleiro entrega aos processos do claude como variaveis de ambiente. Fica cifrado em repouso (DPAPI, escopo usuario).
/// </summary>
public sealed partial class SecretStore
{
    /// <summary>
    /// The same entropy bytes must be passed to Unprotect, so changing them makes every existing
    /// vault file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "Estaleiro.Segredos.v1"u8.ToArray();
    private const int MaxValue = 32000;
    // Variaveis do Windows e do claude que um segredo nao pode usar como nome (a comparacao e case-insensitive).
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "PATH", "PATHEXT", "SYSTEMROOT", "SYSTEMDRIVE", "WINDIR", "COMSPEC", "TEMP", "TMP", "USERPROFILE",
        "USERNAME", "APPDATA", "LOCALAPPDATA", "PROGRAMDATA", "PROGRAMFILES", "HOMEDRIVE", "HOMEPATH", "PSMODULEPATH",
        "CLAUDE_CONFIG_DIR", "CLAUDECODE", "CLAUDE_CODE_ENTRYPOINT"
    };
    private readonly object _gate;

    public SecretStore(string file)
    {
        File = file;
        _gate = new();
    }

    public string File { get; }

    public static string Validate(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Dê um nome à variável.";
        // The first character must be a letter or underscore, so "1TOKEN" fails while "_X1" and
        // "GITHUB_TOKEN" pass.
        if (!NamePattern().IsMatch(name)) return "Use só letras, números e _ (sem começar por número), como GITHUB_TOKEN.";
        if (Reserved.Contains(name) || name.StartsWith("ESTALEIRO_", StringComparison.OrdinalIgnoreCase))
            return name + " é usada pelo Windows ou pelo Estaleiro. Escolha outro nome.";
        return null;
    }

    public static string ValidateValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return "Digite o valor.";
        if (value.Contains('\0')) return "O valor tem um caractere inválido.";
        if (value.Length > MaxValue) return "O valor é grande demais para uma variável de ambiente.";
        return null;
    }

    public IReadOnlyList<string> Names()
    {
        lock (_gate)
        {
            List<string> names = new();
            names.AddRange(Load().Keys.Order(StringComparer.OrdinalIgnoreCase));
            return names.AsReadOnly();
        }
    }

    public IReadOnlyDictionary<string, string> All()
    {
        // Returns a freshly decrypted dictionary, a new object on each call, so changing it does
        // not touch the file.
        lock (_gate) return Load();
    }

    public void Set(string name, string value)
    {
        if (Validate(name) is { } bad) throw new ArgumentException(bad, nameof(name));
        if (ValidateValue(value) is { } badValue) throw new ArgumentException(badValue, nameof(value));
        lock (_gate)
        {
            var all = Load();
            // The dictionary ignores case, and assigning to an existing key keeps its old
            // spelling; removing first makes github_token replace GITHUB_TOKEN under the new
            // spelling.
            all.Remove(name);
            all[name] = value;
            Save(all);
        }
    }

    public bool Remove(string name)
    {
        lock (_gate)
        {
            var all = Load();
            if (!all.Remove(name)) return false;
            Save(all);
            return true;
        }
    }

    private Dictionary<string, string> Load()
    {
        // Keys are copied into a case-insensitive dictionary, so if the file held two names
        // differing only in case, the later one wins.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        if (!System.IO.File.Exists(File)) return result;
        // Unprotect throws a CryptographicException when the file was sealed by another Windows
        // user or is damaged; nothing here catches it.
        byte[] plain = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(File), Entropy, DataProtectionScope.CurrentUser);
        // The decrypted bytes are zeroed once parsing ends, even if deserialization throws.
        try
        {
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new())
                result[pair.Key] = pair.Value;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        return result;
    }

    private void Save(Dictionary<string, string> all)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(all);
        byte[] sealedBytes;
        try
        {
            sealedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
        Directory.CreateDirectory(Path.GetDirectoryName(File));
        // Writing to a sibling .tmp file and then moving it over the target means an interrupted
        // write leaves the previous vault instead of a partial one.
        string temp = File + ".tmp";
        System.IO.File.WriteAllBytes(temp, sealedBytes);
        System.IO.File.Move(temp, File, overwrite: true);
    }

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex NamePattern();
}
