using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Estaleiro.Core.Printers;

/// <summary>
/// A Bambu Lab printer as set up in Configurações → Impressoras (kept in config.json). The access
/// code is stored protected to this Windows account (DPAPI); <see cref="Codigo"/> opens it.
/// </summary>
public sealed class Impressora
{
    /// <summary>Changing this entropy makes codes saved earlier impossible to open.</summary>
    private static readonly byte[] Entropy = "Estaleiro.Impressoras.v1"u8.ToArray();

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Nome { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Serial { get; set; } = "";

    /// <summary>The access code as a base64 DPAPI blob (<see cref="Cifrar"/>).</summary>
    public string CodigoCifrado { get; set; } = "";

    /// <summary>WhatsApp contact names told when a print ends.</summary>
    public List<string> Avisar { get; set; } = new();

    /// <summary>Whether a failed print is told as well.</summary>
    public bool AvisarFalha { get; set; }

    /// <summary>The plain access code, or null when none is saved or it does not open in this
    /// Windows account.</summary>
    [SupportedOSPlatform("windows")]
    public string? Codigo()
    {
        if (CodigoCifrado.Length == 0) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(CodigoCifrado), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    /// <summary>The value to keep in <see cref="CodigoCifrado"/> for a typed access code.</summary>
    [SupportedOSPlatform("windows")]
    public static string Cifrar(string codigo) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(codigo), Entropy, DataProtectionScope.CurrentUser));
}
