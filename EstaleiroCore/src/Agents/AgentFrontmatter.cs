using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Estaleiro.Core.Agents;

/// <summary>
/// O frontmatter dos agentes é YAML, mas cada chave simples é uma linha verificável
/// por inteiro. Blocos indentados (descrição em bloco, listas) só saem junto com a
/// chave a que pertencem.
/// </summary>
public static class AgentFrontmatter
{
    /// <summary>
    /// Write time plus length is the identity compared before saving; a change that keeps both
    /// unchanged goes unnoticed.
    /// </summary>
    public sealed record FileStamp(DateTime WriteUtc, long Length);

    public static FileStamp StampOf(string path)
    {
        var info = new FileInfo(path);
        return new FileStamp(info.LastWriteTimeUtc, info.Length);
    }

    /// <summary>Lê uma chave simples, com aspas simples ou duplas.</summary>
    public static string? Get(string text, string key)
    {
        var (_, content) = SplitBom(text);
        // Splitting on '\n' alone keeps any '\r' at line ends, so callers must Trim or strip it.
        var lines = content.Split('\n');
        var end = FindEnd(lines);
        if (end < 0) return null;
        string? value = null;
        // Every matching key is read and the last one wins, so a duplicated key yields its final
        // value.
        for (var i = 1; i < end; i++)
        {
            if (!IsKey(lines[i], key, out var colon)) continue;
            var raw = lines[i][(colon + 1)..].Trim();
            // Sem aspas, um " #" faz parte do comentário e não do valor.
            if (raw.Length > 0 && raw[0] is not '"' and not '\'')
            {
                var hash = raw.IndexOf(" #", StringComparison.Ordinal);
                if (hash >= 0) raw = raw[..hash].TrimEnd();
            }
            // Quotes are stripped only when a closing quote exists; escaped quotes inside are not
            // handled, so the value ends at the first matching quote.
            if (raw.Length >= 2 && raw[0] is '"' or '\'')
            {
                var close = raw.IndexOf(raw[0], 1);
                if (close > 0) raw = raw.Substring(1, close - 1);
            }
            value = raw;
        }
        return value;
    }

    /// <summary>Grava chaves simples preservando o resto: comentários, ordem, aspas e blocos.</summary>
    public static string Set(string text, IReadOnlyDictionary<string, string?> values)
    {
        var (bom, content) = SplitBom(text);
        var lines = content.Split('\n').ToList();
        var end = FindEnd(lines);
        // Set refuses to add a header block; a file without one fails rather than gaining one.
        if (end < 0) throw SemFrontmatter();
        // CRLF é detectado no arquivo inteiro.
        var cr = content.Contains("\r\n", StringComparison.Ordinal) ? "\r" : "";
        foreach (var (key, value) in values)
        {
            var found = false;
            for (var i = 1; i < end; i++)
            {
                if (!IsKey(lines[i], key, out var colon)) continue;
                found = true;
                var block = 0;
                while (i + 1 + block < end && IsIndented(lines[i + 1 + block])) block++;
                if (value is null)
                {
                    lines.RemoveRange(i, 1 + block);
                    end -= 1 + block;
                    i--; // Key removed: re-check the line now in this position,
                         // or two adjacent duplicates would leave a stale one.
                }
                else
                {
                    // Replacing a block value with a simple one drops the old indented lines
                    // first, then rewrites the key line.
                    lines.RemoveRange(i + 1, block);
                    end -= block;
                    lines[i] = WithValue(lines[i], colon, value);
                }
            }
            // A null value for an absent key is a no-op; new keys go just before the closing "---"
            // in dictionary order.
            if (!found && value is not null)
            {
                lines.Insert(end, $"{key}: {value}{cr}");
                end++;
            }
        }
        return bom + string.Join('\n', lines);
    }

    /// <summary>Troca o texto do agente, preservando o frontmatter byte a byte.</summary>
    public static string ReplaceBody(string text, string body)
    {
        var (bom, content) = SplitBom(text);
        var lines = content.Split('\n');
        var end = FindEnd(lines);
        if (end < 0) throw SemFrontmatter();
        var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // The closing "---" loses its '\r' here because the chosen newline is appended right after
        // it.
        var front = string.Join('\n', lines.Take(end)) + '\n' + lines[end].TrimEnd('\r');
        // The body is normalized to '\n', trailing newlines dropped, then rebuilt with the file's
        // newline; the result always has one blank line after the header and one final newline.
        var normalized = body.Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", newline);
        return bom + front + newline + newline + normalized + newline;
    }

    /// <summary>
    /// Desde a abertura da tela, o arquivo pode mudar por fora. A reconferência está aqui,
    /// e não na tela, para que não exista caminho de gravação que a pule.
    /// </summary>
    public static void Save(string path, Func<string, string> edit, FileStamp expected)
    {
        // Checked before reading, so a save against a stale stamp writes nothing.
        if (StampOf(path) != expected)
            throw new InvalidOperationException("O arquivo mudou desde que foi aberto. Abra de novo para não perder a alteração feita por fora.");
        var raw = File.ReadAllBytes(path);
        var bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
        // The BOM is stripped here and restored on write, so edit functions see text without it.
        var text = new UTF8Encoding(false).GetString(raw, bom ? 3 : 0, raw.Length - (bom ? 3 : 0));
        var result = edit(text);
        PersonaStore.Write(path, (bom ? "\uFEFF" : "") + result);
    }

    private static (string Bom, string Content) SplitBom(string text) =>
        text.StartsWith('\uFEFF') ? ("\uFEFF", text[1..]) : ("", text);

    private static int FindEnd(IReadOnlyList<string> lines)
    {
        // The header must start on the very first line; a file of one line never counts as having
        // one.
        if (lines.Count <= 1 || lines[0].Trim() != "---") return -1;
        for (var i = 1; i < lines.Count; i++)
            if (lines[i].Trim() == "---") return i;
        return -1;
    }

    private static bool IsIndented(string line) => line.StartsWith(' ') || line.StartsWith('\t');

    private static bool IsKey(string line, string key, out int colon)
    {
        colon = line.IndexOf(':');
        // Indented lines never match, so nested keys inside a block are never taken for top-level
        // ones.
        return colon > 0 && !IsIndented(line) && line[..colon].Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>YAML usa " #" para abrir comentário: o comentário não é conteúdo.</summary>
    private static string WithValue(string line, int colon, string value)
    {
        var ending = line.EndsWith('\r') ? "\r" : "";
        var content = line.TrimEnd('\r');
        var after = content[(colon + 1)..].TrimStart();
        var comment = "";
        // Quoted values keep no trailing comment: the whole old value, quotes included, is
        // replaced.
        if (after.Length > 0 && after[0] is not '"' and not '\'')
        {
            var hash = after.IndexOf(" #", StringComparison.Ordinal);
            if (hash >= 0) comment = after[hash..];
        }
        // The new value is written unquoted and unescaped, so callers must pass text that is
        // already valid YAML.
        return content[..(colon + 1)] + " " + value + comment + ending;
    }

    private static InvalidOperationException SemFrontmatter() =>
        new("O arquivo não tem frontmatter (o bloco entre duas linhas \"---\" no começo).");
}
