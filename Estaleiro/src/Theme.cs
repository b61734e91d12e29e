using System.Windows;
using System.Windows.Media;
using Estaleiro.Shell;
using PowerClaude;

namespace Estaleiro;

/// Pigmentos da linguagem calma sobre o tom atual (`FarolLook`): toda cor do
/// estado mora aqui, uma vez, e os cromos de chão carregam a escolha de
/// superfície (`Glass.On`) — ao trocar tom ou aderência, o Follow reescreve
/// os pincéis.
internal static class Theme
{
    private static (bool Light, bool Glass)? _applied;

    /// Reescreve pincéis de estado, cromos de chão e botões do Chrome no tom
    /// e superfície do momento. Reruns com o mesmo tom e superfície são no-op.
    public static void Follow(Application app)
    {
        FarolLook.Follow(app);   // pincéis dos plugues seguem o tom do momento
        var r = app.Resources; var current = (Light: FarolLook.Light, Glass: Glass.On);
        // The early return comes after FarolLook.Follow, so plugin brushes are refreshed on every
        // call even when the tone and surface are unchanged.
        if (_applied is { } prev && prev.Light == current.Light && prev.Glass == current.Glass) return;
        _applied = current;
        // Pincéis de estado: pares (chave que a Shell lê, pigmento do par atual).
        foreach (var (key, tone) in new[] { ("StateWork", "ToneWork"), ("StateWait", "ToneWait"),
            ("StateDone", "ToneDone"), ("StateAlert", "ToneAlert"), ("HoverBrush", "Hover") })
            if (r[tone] is Color c) r[key] = Frozen(new SolidColorBrush(c));
        foreach (var (name, darkOn, lightOn, darkOff, lightOff) in Surfaces)
        {
            var argb = current.Glass
                ? (current.Light ? lightOn : darkOn)
                : (current.Light ? lightOff : darkOff);
            // Brushes are frozen so they can be shared and cannot be changed later; each change of
            // tone or surface writes a new brush.
            r[name] = Frozen(new SolidColorBrush(Argb(argb)));
        }
        // Fechar, com vidro ou não — vermelho liso e firme.
        r["CloseHover"] = Frozen(new SolidColorBrush(Color.FromRgb(196, 43, 28)));
    }

    /// <summary>
    /// The value packs alpha in the top byte, so 0x5C101012 gives alpha 0x5C (92 of 255) over RGB
    /// 10,10,12.
    /// </summary>
    private static Color Argb(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    private static SolidColorBrush Frozen(SolidColorBrush b) { b.Freeze(); return b; }

    // Cromos, com vidro (Glass.On) e opaco, cada um em par escuro/claro.
    private static readonly (string Key, uint DarkOn, uint LightOn, uint DarkOff, uint LightOff)[] Surfaces = [
        ("WindowGround", 0x5C101012u, 0x5CF7F7F9u, 0xFF1C1C1Eu, 0xFFEDEDF0u),
        ("ChromeDeep", 0x38000000u, 0x0C000000u, 0xFF161618u, 0xFFE4E4E8u),
        ("EditorGround", 0xFF141416u, 0xFFFBFBFCu, 0xFF141416u, 0xFFFBFBFCu),
        ("EditorEdge", 0x1AFFFFFFu, 0x17000000u, 0x14FFFFFFu, 0x14000000u),
        ("Field", 0x1AFFFFFFu, 0x8CFFFFFFu, 0x12FFFFFFu, 0xCCFFFFFFu),
        ("FieldHover", 0x26FFFFFFu, 0xCCFFFFFFu, 0x1CFFFFFFu, 0xFFFFFFFFu),
        ("FieldEdge", 0x1FFFFFFFu, 0x1A000000u, 0x1AFFFFFFu, 0x1A000000u),
        ("PopupGround", 0xFF232326u, 0xFFFCFCFDu, 0xFF232326u, 0xFFFCFCFDu),
        ("Pill", 0x1FFFFFFFu, 0x14000000u, 0x1FFFFFFFu, 0x14000000u),
        ("Pressed", 0x14FFFFFFu, 0x0F000000u, 0x14FFFFFFu, 0x0F000000u),
    ];
}
