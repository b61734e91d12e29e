namespace Estaleiro.Core.WhatsApp;

/// Sent and not sent, for a person's eyes: the outcome text of a send is read once, here.
public static class WhatsAppSend
{
  /// The message with the title in bold on its own first line when one is set.
  public static string WithTitle(string title, string text)
  {
    return string.IsNullOrWhiteSpace(title) ? text : "*" + title.Trim() + "*\n" + text;
  }

  /// <summary>
  /// Prefixes are tested in order, and the two specific "NAO ENVIADO:" cases must stay before the
  /// general one or their messages are never reached.
  /// </summary>
  public static (bool Sent, string Text) Describe(string result)
  {
    var s = (result ?? "").Trim();
    if (s.StartsWith("ENVIADA", StringComparison.Ordinal)) return (true, "Enviada" + s["ENVIADA".Length..] + ".");
    // Pending counts as sent, so the agent is not led to send the same message twice.
    if (s.StartsWith("PENDENTE", StringComparison.Ordinal)) return (true, "Na conversa, mas ainda pendente (celular ou internet fora): sai sozinha quando voltar. Não envie de novo.");
    if (s.StartsWith("NAO ENVIADO: qr", StringComparison.Ordinal)) return (false, "Não enviada: o WhatsApp está desconectado. Em Configurações → WhatsApp, use Mostrar o WhatsApp e escaneie o QR code.");
    if (s.StartsWith("NAO ENVIADO: numero invalido", StringComparison.Ordinal)) return (false, "Não enviada: o WhatsApp diz que esse número não é válido.");
    if (s.StartsWith("NAO ENVIADO:", StringComparison.Ordinal)) return (false, "Não enviada:" + s["NAO ENVIADO:".Length..]);
    // No confirmation is reported as not sent while warning it may have gone, so the person checks
    // before anyone retries.
    if (s.StartsWith("SEM CONFIRMACAO", StringComparison.Ordinal)) return (false, "Sem confirmação: a mensagem pode ter saído. Veja em Configurações → WhatsApp → Mostrar o WhatsApp antes de tentar de novo.");
    return (false, s.Length > 0 ? s : "Sem resposta do WhatsApp. Veja em Configurações → WhatsApp → Mostrar o WhatsApp antes de tentar de novo.");
  }
}
