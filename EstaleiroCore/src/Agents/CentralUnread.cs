#nullable disable
using Estaleiro.Core.Claude;

namespace Estaleiro.Core.Agents;

/// Quantas respostas do Claude chegaram enquanto o painel do agente central estava
/// recolhido. Cada item é contado uma vez só; abrir o painel zera a contagem.
public sealed class CentralUnread
{
    /// <summary>
    /// IDs already counted or seen. A reset adds to this set too, so items replayed later are never
    /// counted again.
    /// </summary>
    readonly HashSet<string> _seen = new();

    public bool Collapsed { get; private set; } = true;
    public int Count { get; private set; }

    /// <summary>
    /// Closing only sets Collapsed and keeps the count. Opening sets Collapsed to false and zeroes
    /// the count.
    /// </summary>
    public void SetOpen(bool open)
    {
        if (open) Opened();
        else Collapsed = true;
    }

    public void Opened()
    {
        Collapsed = false;
        Count = 0;
    }

    /// Conta as respostas novas de um push; num reset os itens só são marcados como
    /// vistos, sem contar como mensagem perdida. Devolve se o total mudou e o aviso
    /// precisa ser redesenhado.
    public bool Push(IReadOnlyList<ChatItem> items, bool reset)
    {
        var before = Count;
        foreach (var item in items)
        {
            if (!_seen.Add(item.Id)) continue;
            // Only assistant replies count, and only while the panel is collapsed. Items seen
            // while it was open are marked and never counted later.
            if (!reset && Collapsed && item.Kind == ChatKind.Assistant)
                Count++;
        }
        return Count != before;
    }

    /// <summary>
    /// Capped for display: 0 shows nothing, 1-9 show the number, 10 or more show "9+".
    /// </summary>
    public string Label => Count switch
    {
        <= 0 => "",
        <= 9 => Count.ToString(),
        _ => "9+",
    };
}
