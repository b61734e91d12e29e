using System.Windows.Media;

namespace Cais;

// One row of the Sites table.
public sealed class Row
{
    public override string ToString() => Name;
    public required Site Site { get; init; }
    public string Name => Site.Name;

    public string Sub { get; init; } = "";
    public string Tip { get; init; } = "";
    public required Brush Dot { get; init; }
    /// <summary>
    /// Stays empty for a site that serves one port, so the row shows no badges.
    /// </summary>
    public List<PortChip> Others { get; init; } = new();
}

// :port badge for a site that serves more than one port.
public sealed record PortChip(Site Site, Web Web)
{
    public string Label => $":{Web.Port}";
    /// <summary>
    /// The suffix appears only when the port accepts connections from the network.
    /// </summary>
    public string Tip   => $"Abrir {Site.Url(Web)}" + (Web.OnNetwork ? " (aceita conexões da rede)" : "");
}
