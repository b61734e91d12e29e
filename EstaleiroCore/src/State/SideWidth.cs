namespace Estaleiro.Core.State;

/// <summary>
/// A largura da coluna lateral: de onde não passa.
///
/// Camada: core, sem WinForms.
/// </summary>
public static class SideWidth
{
    /// <summary>
    /// Used when the stored value is NaN, infinite, zero or negative. For example, NaN gives 300,
    /// 100 gives 200, and 900 gives 640.
    /// </summary>
    public const double Default = 300;
    public const double Min = 200;
    public const double Max = 640;

    /// <summary>O valor posto na faixa. Um NaN antigo não pode voltar por aqui.</summary>
    public static double Clamp(double value) =>
        double.IsFinite(value) && value > 0 ? Math.Clamp(value, Min, Max) : Default;
}
