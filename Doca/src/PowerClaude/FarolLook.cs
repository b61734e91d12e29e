namespace PowerClaude;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using D = System.Drawing;
using D2 = System.Drawing.Drawing2D;

// Duas coisas compartilhadas entre o Farol e o Doca. A primeira é o look: o monitor lê a
// mesma config.json do Farol e obedece ao mesmo interruptor de tema. O segundo é a
// engenharia de layout de uma janela que não pode ter nem um milissegundo de frame torto.

internal static class FarolLook
{
    // Mesmos nomes de pincel nos dois temas: o XAML referencia as chaves, os tons é que se
    // recolorem por código. Cada trio é (nome, dark, light).
    private static readonly (string Key, uint Dark, uint Light)[] Brushes =
    [
        ("Ground",      0xFF141416, 0xFFF2F2F4),
        ("TabGround",   0xE0161618, 0xE8F5F5F7),
        ("Lit",         0xFFECECEF, 0xFF1C1C1E),
        ("Rest",        0xFF8E8E93, 0xFF6E6E73),
        ("TabEdge",     0x24FFFFFF, 0x1F000000),
        ("Divider",     0xFF2A2A2E, 0xFFD1D1D6),
        ("PanelGround", 0xFF1C1C1E, 0xFFF2F2F7),
        ("Veil",        0xFF161618, 0xFFF5F5F7),
        ("PanelEdge",   0x26FFFFFF, 0x1A000000),
        ("Text",        0xFFF5F5F7, 0xFF1D1D1F),
        ("Text2",       0xFFE5E5EA, 0xFF3A3A3C),
        ("Muted",       0xFF8E8E93, 0xFF6E6E73),
        ("Faint",       0xFF636366, 0xFFAEAEB2),
        ("Track",       0x24FFFFFF, 0x1A000000),
        ("Hairline",    0x14FFFFFF, 0x14000000),
        ("CardFill",    0x14FFFFFF, 0x99FFFFFF),
    ];

    // Tons de estado e fundos interativos: ficam como Color cru, não como pincel.
    private static readonly (string Key, uint Dark, uint Light)[] Colors =
    [
        ("ToneWork", 0xFF0A84FF, 0xFF007AFF),
        ("ToneWait", 0xFFFF9F0A, 0xFFFF9500),
        ("ToneDone", 0xFF30D158, 0xFF34C759),
        ("ToneAlert", 0xFFFF453A, 0xFFFF3B30),
        ("ToneIdle", 0xFF98989D, 0xFF8E8E93),
        ("Hover",   0x2EFFFFFF, 0x14000000),
        ("Card",    0x14FFFFFF, 0x99FFFFFF),
        ("CardHover", 0x1CFFFFFF, 0xCCFFFFFF),
        ("Btn",      0x1AFFFFFF, 0x0F000000),
        ("BtnHover", 0x38FFFFFF, 0x1F000000),
    ];

    // A config do Farol, que o Doca lê só para seguir o interruptor de tema.
    private static readonly string FarolConfig = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Farol", "config.json");

    // Último tema aplicado; evita reescrever os recursos quando nada mudou.
    private static bool? _applied;

    /// <summary>
    /// Reads the companion app's config on every access, so each call reflects the current switch.
    /// A missing file, an unreadable file or malformed JSON counts as dark.
    /// </summary>
    public static bool Light
    {
        get
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(FarolConfig));
                // Only the exact string "light" selects light. A missing "theme" property or any
                // other value means dark, and a non-string value throws InvalidOperationException,
                // which the filter below does not catch.
                return doc.RootElement.TryGetProperty("theme", out var t) && t.GetString() == "light";
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                return false; // sem config do Farol, o look é o próprio do Doca
            }
        }
    }

    /// Reaplica se o interruptor do Farol mudou desde a última vez. Barato: um parse curto.
    public static void Follow(Application app)
    {
        var light = Light;
        if (_applied != light) Apply(app, light);
    }

    public static void Apply(Application app, bool light)
    {
        // Recorded before the resources are written, so a later Follow with the same value skips
        // the work even if this pass throws midway.
        _applied = light;
        app.ThemeMode = light ? ThemeMode.Light : ThemeMode.Dark;
        var r = app.Resources;
        // The keys stay the same in both themes, so XAML bound with DynamicResource repaints when
        // the value under a key is replaced.
        foreach (var (key, dark, lit) in Brushes) r[key] = Brush(light ? lit : dark);
        // Cor bruta (Color com chave, não SolidColorBrush).
        foreach (var (key, dark, lit) in Colors) r[key] = Argb(light ? lit : dark);
        // The lamp brushes are built from the raw colours just written, so they have to come after
        // the Colors loop.
        r["LampGreen"] = new SolidColorBrush((Color)r["ToneDone"]);
        r["LampAmber"] = new SolidColorBrush((Color)r["ToneWait"]);
        r["LampRed"] = new SolidColorBrush((Color)r["ToneAlert"]);
        // Os tokens do tema do framework apontam aos papéis do look em vez de ficarem com os
        // tons do sistema.
        r["TextFillColorPrimaryBrush"] = r["Text"];
        r["TextFillColorSecondaryBrush"] = r["Muted"];
        r["DividerStrokeColorDefaultBrush"] = r["Hairline"];
        r["CardBackgroundFillColorDefaultBrush"] = r["CardFill"];
        r["CardStrokeColorDefaultBrush"] = r["Hairline"];
        r["SystemFillColorSuccessBrush"] = r["LampGreen"];
        r["SystemFillColorCautionBrush"] = r["LampAmber"];
        r["SystemFillColorCriticalBrush"] = r["LampRed"];
        // Seleção de lista usa o mesmo tom do hover.
        var hover = new SolidColorBrush((Color)r["Hover"]);
        foreach (var key in new[] { "ListBoxItemSelectedBackgroundThemeBrush", "ListBoxItemSelectedBackgroundPointerOverThemeBrush", "ListBoxItemBackgroundSelectedPressedThemeBrush" })
            r[key] = hover;
        r["ListBoxItemSelectedForegroundThemeBrush"] = r["Text"];
        // Runs last because it reads Lit, Ground and Faint as they were set above for the current
        // theme.
        Neutralize(r, ((SolidColorBrush)r["Lit"]).Color, ((SolidColorBrush)r["Ground"]).Color, ((SolidColorBrush)r["Faint"]).Color);
    }

    // Troca os recursos de acento (em todos os dicionários mesclados) pelos tons do look:
    // texto sobre acento e Foreground ficam na cor de fundo, Disabled no tom apagado e o
    // resto na cor acesa. No dicionário da aplicação, as cores de acento do sistema também.
    private static void Neutralize(ResourceDictionary dict, Color lit, Color ground, Color dim)
    {
        // Recurses into merged dictionaries first, so accent keys defined by the framework theme
        // are overwritten wherever they live.
        foreach (ResourceDictionary m in dict.MergedDictionaries) Neutralize(m, lit, ground, dim);
        // The key list is copied before the loop because assigning into the dictionary while
        // enumerating Keys would invalidate the enumeration.
        var keys = dict.Keys.OfType<string>().Where(k => k.Contains("Accent")).ToList();
        foreach (var k in keys)
        {
            // Order matters: a key holding both "Foreground" and "Disabled" gets the ground
            // colour, because the foreground test is checked first.
            var c = k.Contains("TextOnAccent") || k.Contains("Foreground") ? ground
                : k.Contains("Disabled") ? dim : lit;
            var old = dict[k];
            // Values keep their original type. A Color stays a Color and a brush stays a brush,
            // and any other value is left alone.
            if (old is Color) dict[k] = c;
            else if (old is SolidColorBrush) dict[k] = new SolidColorBrush(c);
        }
        // The system accent keys are only overridden at the application level, once per Apply, not
        // in every merged dictionary.
        if (dict != Application.Current.Resources) return;
        foreach (ResourceKey k in new[] { SystemColors.AccentColorKey, SystemColors.AccentColorLight1Key, SystemColors.AccentColorLight2Key, SystemColors.AccentColorLight3Key,
                                          SystemColors.AccentColorDark1Key, SystemColors.AccentColorDark2Key, SystemColors.AccentColorDark3Key }) dict[k] = lit;
        foreach (ResourceKey k in new[] { SystemColors.AccentColorBrushKey, SystemColors.AccentColorLight1BrushKey, SystemColors.AccentColorLight2BrushKey, SystemColors.AccentColorLight3BrushKey,
                                          SystemColors.AccentColorDark1BrushKey, SystemColors.AccentColorDark2BrushKey, SystemColors.AccentColorDark3BrushKey })
            dict[k] = new SolidColorBrush(lit);
    }

    /// <summary>
    /// Unpacks 0xAARRGGBB. For 0xE0161618 this gives A=0xE0, R=0x16, G=0x16, B=0x18.
    /// </summary>
    private static Color Argb(uint v) => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);

    private static SolidColorBrush Brush(uint v)
    {
        var b = new SolidColorBrush(Argb(v));
        b.Freeze(); // pincel frozen pode ser compartilhado entre dicionários sem custo
        return b;
    }

    /// <summary>
    /// A frozen easing can be shared across animations on any thread without copies.
    /// </summary>
    private static IEasingFunction Frozen(EasingFunctionBase e)
    {
        e.Freeze();
        return e;
    }

    // Curva comum das animações.
    public static readonly IEasingFunction Glide = Frozen(new CubicEase { EasingMode = EasingMode.EaseIn });

    // ---------------------------------------------------------------------------------
    // Disponível ao primeiro quadro, não ao primeiro show

    /// Espera dois quadros renderizados antes de chamar.
    public static void AfterFirstFrame(Action start)
    {
        var frames = 0;
        EventHandler? tick = null;
        tick = (_, _) =>
        {
            // The first Rendering tick happens before the first frame is on screen. Waiting for
            // the second one means at least one frame has been composed.
            if (++frames < 2) return;
            // Unsubscribes before calling start, so a start that triggers rendering cannot run
            // twice.
            CompositionTarget.Rendering -= tick;
            start();
        };
        CompositionTarget.Rendering += tick;
    }

    /// O show é caro da primeira vez. Fazê-lo invisível e sem ativar, e esconder de volta,
    /// torna o show real indistinguível do warm-up.
    public static void Warm(Window w) => w.Dispatcher.BeginInvoke(() =>
    {
        if (w.IsVisible) return; // o usuário foi mais rápido: nada a aquecer
        var opacity = w.Opacity;
        var activated = w.ShowActivated;
        w.Opacity = 0;
        w.ShowActivated = false;
        w.Show();
        AfterFirstFrame(() =>
        {
            // If a real show restored the opacity in between, the window is no longer hidden for
            // warm-up and must stay visible.
            if (w.Opacity != 0) return; // mostrada de verdade no meio: ela que fique
            // Restores the caller's Opacity and ShowActivated only after hiding, so the next real
            // show uses the original values.
            w.Hide(); w.Opacity = opacity; w.ShowActivated = activated;
        });
    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    // Sombra em camadas: 14 bordas concêntricas de alfa decrescente, deslocadas para baixo.
    public static void Shadow(Grid stack)
    {
        // Alpha falls from 15 at i=1 to 2 at i=14. Each ring grows by i on every side, with the
        // top pulled in by 5 and the bottom pushed out by 7, so the shadow sits lower than the
        // panel.
        for (var i = 1; i <= 14; i++)
            stack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(18 + i),
                Margin = new Thickness(-i, -i + 5, -i, -i - 7),
                Background = new SolidColorBrush(Color.FromArgb((byte)(16 - i), 0, 0, 0)),
            });
    }

    /// Captura o retângulo de tela onde o painel vai ficar, reduzido e ampliado de volta.
    public static ImageBrush? Backdrop(Rect panel, double scale)
    {
        int px = (int)(panel.X * scale), py = (int)(panel.Y * scale);
        // Never below 16 device pixels, so the division by 16 below still gives at least one
        // pixel.
        int w = Math.Max(16, (int)(panel.Width * scale)), h = Math.Max(16, (int)(panel.Height * scale));
        try
        {
            using var full = new D.Bitmap(w, h);
            using (var g = D.Graphics.FromImage(full)) g.CopyFromScreen(px, py, 0, 0, full.Size);
            // Shrinking by 16 and growing back by 4 acts as a blur. A 320×480 capture becomes
            // 20×30, then 80×120, which Stretch.Fill stretches over the panel.
            using var small = new D.Bitmap(Math.Max(1, w / 16), Math.Max(1, h / 16));
            using (var g = D.Graphics.FromImage(small))
            { g.InterpolationMode = D2.InterpolationMode.HighQualityBilinear; g.DrawImage(full, 0, 0, small.Width, small.Height); }
            using var big = new D.Bitmap(small.Width * 4, small.Height * 4);
            using (var g = D.Graphics.FromImage(big))
            { g.InterpolationMode = D2.InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = D2.PixelOffsetMode.HighQuality; g.DrawImage(small, 0, 0, big.Width, big.Height); }
            using var ms = new MemoryStream();
            big.Save(ms, D.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad; // lê tudo já: o stream é descartado logo
            img.StreamSource = ms;
            img.EndInit();
            // Frozen so the brush can be used outside the thread that built it.
            img.Freeze();
            var brush = new ImageBrush(img) { Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.Fant);
            return brush;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or System.Runtime.InteropServices.ExternalException)
        {
            return null; // captura de tela indisponível
        }
    }
}
