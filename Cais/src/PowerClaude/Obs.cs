namespace PowerClaude;

/// <summary>Runtime observation switches.</summary>
static class Obs
{
    /// <summary>True while a debugger is attached; read again on every use.</summary>
    public static bool Dev => System.Diagnostics.Debugger.IsAttached;
}
