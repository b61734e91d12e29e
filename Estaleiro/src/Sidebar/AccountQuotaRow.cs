namespace Estaleiro.Sidebar;

// Uma conta por linha: as duas janelas (5h, 7d) com barra e restante.
public sealed record AccountQuotaRow(
    string Name, bool Current, bool Enabled, bool Exhausted,
    QuotaGauge Five, QuotaGauge Week)
{
    /// <summary>
    /// The order sets priority: disabled wins over exhausted, which wins over current.
    /// </summary>
    public string Note => !Enabled ? "desativada" : Exhausted ? "no limite" : Current ? "sessões novas" : "";
}
