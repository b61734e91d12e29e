namespace Estaleiro.Core.Browser;

/// <summary>
/// O que a barra de endereços do browser entende por um URL. Um endereço é o que TEM esquema
/// (ou about:) ou aponta a um anfitrião; o resto é pesquisar.
/// </summary>
public static class BrowserUrl
{
    public static string? Normalize(string? text)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // about: addresses are kept exactly as typed, without Uri normalization.
        if (t.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return t;

        static bool HasScheme(string s, out Uri u) =>
            Uri.TryCreate(s, UriKind.Absolute, out u!) && u.Scheme is "http" or "https" or "file";

        // Other schemes such as mailto: fail this test and fall through to the host check or a
        // search.
        if (HasScheme(t, out var uri)) return uri.ToString();

        if (!t.Contains(' '))
        {
            // "localhost:3000/x" gives host "localhost"; "[::1]:3000" gives "[::1]", the IPv6
            // literal up to its closing bracket.
            var authority = t.Split('/', '?', '#')[0];
            var host = authority.StartsWith('[') ? authority[..(authority.IndexOf(']') + 1)] : authority.Split(':')[0];
            var local = host is "localhost" or "127.0.0.1" or "[::1]"
                || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
            if ((local || host.Contains('.'))
                && Uri.TryCreate((local ? "http://" : "https://") + t, UriKind.Absolute, out var prefixed))
                return prefixed.ToString();
        }
        // Any input with a space, or any host without a dot, becomes a search query.
        return "https://www.google.com/search?q=" + Uri.EscapeDataString(t);
    }
}
