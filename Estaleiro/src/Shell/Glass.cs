using System.Runtime.InteropServices;
using System.Windows;
using Estaleiro.Core.State;
using PowerClaude;

namespace Estaleiro.Shell;

/// <summary>Vidro da janela: Mica, Acrílico ou sólido conforme a escolha, com respaldo sólido onde o sistema não suporta.</summary>
internal static class Glass
{
    /// <summary>
    /// Build 22621 is the first one that accepts the system backdrop attribute; older builds get
    /// only the dark or light frame.
    /// </summary>
    private static readonly bool Supported = Environment.OSVersion.Version.Build >= 22621; // DWMSBT nasce no Windows 11 22H2

    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }
    private const int DwmwaUseImmersiveDarkMode = 20, DwmwaSystemBackdropType = 38;
    private const int BackdropNone = 1, BackdropMica = 2, BackdropAcrylic = 3;

    /// <summary>Se há vidro por trás do caixilho: só com suporte do sistema, fora do Alto Contraste
    /// e quando a escolha não é sólida.</summary>
    public static bool On
        => Supported && Kind is not GlassKind.Desligado && !SystemParameters.HighContrast;

    /// <summary>O tipo de vidro escolhido.</summary>
    public static GlassKind Kind { get; set; }

    /// <summary>Veste a janela com as cores do tema e aplica moldura e vidro assim que o hwnd existir.</summary>
    public static void Dress(Window w)
    {
        w.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "WindowGround"); // moldura oca em vez de janela vazia
        w.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Text");
        w.SourceInitialized += (_, _) => Apply(w); // o hwnd só existe aqui
    }

    public static void Apply(Window w)
    {
        // The handle is zero until SourceInitialized has fired, so an early call changes nothing.
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        if (hwnd == 0)
            return;

        // The dark-frame attribute is applied even without backdrop support, so the title bar
        // follows the theme on older builds too.
        int dark = FarolLook.Light ? 0 : 1;
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, 4); // a moldura clara ou escura casa com o tema

        if (!Supported)
            return;

        bool glass = On;
        // With glass off the composition background goes back to the system window colour, so
        // switching from glass to solid at runtime leaves no transparent hole.
        System.Windows.Interop.HwndTarget? target = System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.CompositionTarget;
        if (target is not null)
            target.BackgroundColor = glass ? System.Windows.Media.Colors.Transparent : SystemColors.WindowColor; // transparente deixa o vidro do DWM aparecer

        // Default margins of all zero undo an earlier extension when glass is turned off.
        Margins margins = glass ? new() { Left = -1, Right = -1, Top = -1, Bottom = -1 } : default; // -1: o vidro cobre a janela inteira
        DwmExtendFrameIntoClientArea(hwnd, ref margins);

        // Desligado, High Contrast or an unsupported system all lead to BackdropNone; any choice other
        // than Mica gives Acrylic.
        int kind = !glass ? BackdropNone : Kind == GlassKind.Mica ? BackdropMica : BackdropAcrylic;
        DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref kind, 4);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    /// <summary>Tira o menu de sistema da janela: somem o ícone e os botões nativos da barra de título.</summary>
    public static void HideNativeCaption(Window w)
    {
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        if (hwnd == 0)
            return;

        const int GWL_STYLE = -16, WS_SYSMENU = 0x00080000;
        // Only the WS_SYSMENU bit is cleared, and the other style bits are kept.
        SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
    }
}
