using System.Text;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Claude;

/// Anexos composer→PTY: caminho de imagem vai cru, sem aspas; qualquer outro arquivo
/// anexa na sintaxe do '@', que com aspas tolera espaço. Caminho salvo: sem espaço,
/// então serve nas duas sintaxes.
public static partial class Attachments
{
	public static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp"];
	public const long MaxBytes = 30L * 1024 * 1024;

	public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

	/// Nome inerte: sem traversal, sem separador, sem caractere inválido.
	public static string SafeName(string name)
	{
		name = name ?? "";
		// For "a/b\c.txt" only "c.txt" remains, so no path component can leave dir.
		name = name[(name.LastIndexOfAny(new[] { '\\', '/' }) + 1)..]; // basta o último elemento
		foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
		name = name.Replace('"', '_').Trim().TrimEnd('.'); // ponto final some no Win32
		if (name.Length == 0) name = "anexo";
		// Example: a 120-character name ending in ".png" keeps its first 96 characters plus
		// ".png".
		if (name.Length > 100) // teto de 100 caracteres, preservando a extensão
		{
			var ext = Path.GetExtension(name);
			name = ext.Length < 100 ? name[..(100 - ext.Length)] + ext : name[..100];
		}
		return name;
	}

	/// Grava o anexo em dir e devolve o caminho absoluto.
	public static string Save(string dir, string name, byte[] data, DateTimeOffset now)
	{
		// The size check runs before any directory or file is created, so an oversized attachment
		// leaves nothing behind.
		if (data.Length > MaxBytes) throw new InvalidOperationException($"O arquivo passa de {MaxBytes / (1024 * 1024)} MB.");
		Directory.CreateDirectory(dir);
		var safe = SafeName(name);
		var prefix = now.ToLocalTime().ToString("yyyyMMdd-HHmmss-fff"); // ms evita colisão; caminho sem espaço nas duas sintaxes
		var path = Path.Combine(dir, prefix + "-" + safe);
		// Two saves of the same name in the same millisecond give prefix-name, then prefix-2-name,
		// prefix-3-name.
		for (var i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{prefix}-{i}-{safe}"); // nome já usado
		File.WriteAllBytes(path, data);
		return path;
	}

	/// Apaga os anexos mais velhos que keep, por mtime.
	public static void Prune(string dir, DateTimeOffset now, TimeSpan keep)
	{
		if (!Directory.Exists(dir)) return;
		foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
		{
			try { if (now - f.LastWriteTimeUtc > keep) f.Delete(); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* em uso — o próximo pega */ }
		}
	}

	/// Texto + anexos → o que entra no PTY (sem submeter: o Enter é do usuário). O texto
	/// vem primeiro, e cada anexo numa linha depois.
	public static string Compose(string text, IReadOnlyList<string> paths)
	{
		var sb = new StringBuilder(text.TrimEnd()); // espaços finais do textarea não vão ao prompt
		foreach (var p in paths)
		{
			// This check keeps an empty text from producing a leading blank line.
			if (sb.Length > 0) sb.Append('\n');
			sb.Append(IsImage(p) ? p : "@\"" + p + "\"");
		}
		return sb.ToString();
	}

	/// Nome exibido: o caminho salvo traz o prefixo de tempo, mas a mancha mostra o ORIGINAL.
	[GeneratedRegex(@"^\d{8}-\d{6}-\d{3}-(\d+-)?")] private static partial Regex Stamp();
	/// <summary>
	/// The regex strips both prefix forms, with and without the collision counter, so both show the
	/// original name.
	/// </summary>
	public static string DisplayName(string path) => Stamp().Replace(Path.GetFileName(path.Trim('"')), "");
}
