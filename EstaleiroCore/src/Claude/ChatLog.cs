using System.Text;

namespace Estaleiro.Core.Claude;

/// <summary>Transcrição da aba em Markdown, para o Claude achar de onde retomar sem o terminal.</summary>
public static class ChatLog
{
  public static string PathFor(string dir, Guid tab) => Path.Combine(dir, $"{tab}.md");

  /// <summary>O que o sistema diz ao Claude desta aba: onde está a conversa e se virar com ela.</summary>
  public static string SessionContext(string file) =>
      "Conversa desta aba (o que a pessoa vê no chat do Estaleiro, inclusive antes de "
        + "/clear e de compactações): "
        + file
        + ". Não leia por conta própria; só quando a pessoa pedir para ver ou retomar a conversa.";

  public static string Markdown(string title, string projectDir, string who,
      IEnumerable<ChatItem> items)
  {
    var b = new StringBuilder();
    b.Append("# ").Append(title).Append("\n\n");
    b.Append("Conversa da aba no Estaleiro, projeto ").Append(projectDir)
      .Append(". É o que a pessoa vê nos balões, inclusive o que veio antes de ")
      .Append("/clear e de compactações.\n");

    ChatKind? previous = null;
    DateOnly? day = null;
    foreach (var item in items)
    {
      // Stamp is called only for items that print it, so the remembered day is the last one shown
      // and a day change is never skipped.
      var shown = item.Kind is not (ChatKind.Assistant or ChatKind.Tool) || previous is not (ChatKind.Assistant or ChatKind.Tool);
      var stamp = shown ? Stamp(item.At, ref day) : "";
      switch (item.Kind)
      {
        case ChatKind.User:
          b.Append("\n## Você").Append(stamp).Append("\n\n").Append(item.Text).Append('\n');
          foreach (var file in item.Files ?? [])
          {
            var colon = file.IndexOf(':');
            // Attachment entries carry a prefix like "img:" or "doc:"; only the part after the
            // first colon is written.
            b.Append("- anexo: ").Append(file[(colon + 1)..]).Append('\n');
          }
          break;
        case ChatKind.Assistant:
          // Consecutive reply texts and tool calls share one heading, so a turn with several
          // blocks reads as a single answer.
          if (previous is not (ChatKind.Assistant or ChatKind.Tool))
            b.Append("\n## ").Append(who).Append(stamp).Append('\n');
          b.Append('\n').Append(item.Text).Append('\n');
          break;
        case ChatKind.Tool:
          if (previous is not (ChatKind.Assistant or ChatKind.Tool))
            b.Append("\n## ").Append(who).Append(stamp).Append('\n');
          // A blank line opens a list of tool calls, and consecutive calls stay in the same
          // Markdown list.
          if (previous != ChatKind.Tool) b.Append('\n');
          // Frase curta do balão.
          b.Append("- ").Append(item.Text)
            .Append(item.Status switch { "erro" => " (erro)", null => " (em andamento)", _ => "" })
            .Append('\n');
          break;
        case ChatKind.Command:
          b.Append("\n`").Append(item.Text).Append('`').Append(stamp);
          // Newlines in the result are flattened so the whole command stays on one Markdown line.
          if (item.Detail is { } result) b.Append(" → ").Append(result.Replace("\n", " "));
          b.Append('\n');
          break;
        case ChatKind.Divider:
          b.Append("\n---\n\n");
          if (item.Detail is { } command) b.Append('`').Append(command).Append("` ");
          b.Append("*").Append(item.Text).Append("*").Append(stamp).Append("\n\n---\n");
          break;
      }
      previous = item.Kind;
    }
    return b.ToString();
  }

  /// <summary>Hora local do balão, com o dia quando mudou desde o balão anterior.</summary>
  private static string Stamp(DateTimeOffset? at, ref DateOnly? day)
  {
    if (at is not { } instant) return "";
    var local = instant.ToLocalTime();
    var date = DateOnly.FromDateTime(local.DateTime);
    // The full date is printed on the first stamped bubble and whenever the local day changes,
    // otherwise only the time.
    var same = date == day;
    var text = same ? local.ToString("HH:mm") : local.ToString("dd/MM/yyyy HH:mm");
    day = date;
    return " · " + text;
  }

  /// <summary>Grava por arquivo temporário para o Claude nunca ler o que ainda está pela metade.</summary>
  public static void Write(string file, string text)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    var temp = file + ".tmp";
    File.WriteAllText(temp, text, new UTF8Encoding(false));
    // The move replaces the final file in one step, so a reader sees the old or the new content,
    // never a partial write; the temp file sits next to it.
    File.Move(temp, file, overwrite: true);
  }
}
