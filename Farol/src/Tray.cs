/*
 * Runs a tray panel that shows one session card at a time, built from a server snapshot and from
 * other PCs' session lists. Render is the entry point. It rebuilds the ordered key list _order,
 * creates or updates cards in _cards, drops cards that left, picks a card needing attention, and
 * refreshes the quota rings, tally, dots and older-chats list. Navigation (ShowCard, Step, wheel,
 * drag handlers, dots, Dismiss) shares _active, _order and _cards with Render. RemoveCard clears
 * _active when it removes the active card, and the next Render reselects by _lastIdx. Dismissing
 * takes two clicks within the 3 s confirm window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Farol;

public partial class Tray : GlassPanel
{
    /// <summary>
    /// Compared in Deck_Up against the drag distance, which is the damped value when the drag
    /// pushes past the first or last card.
    /// </summary>
    const int SwipePx = 60;        // arrasto passando disso vira troca de chat
    /// <summary>
    /// One day in ms; Alive keeps done/idle sessions only while their last timestamp is under half
    /// of this, 12 hours.
    /// </summary>
    const double DayMs = 86_400_000;
    /// <summary>
    /// Horizontal tilt-wheel message, caught in WndProc; the MouseWheel handler covers the vertical
    /// wheel.
    /// </summary>
    const int WM_MOUSEHWHEEL = 0x020E;

    /// <summary>
    /// The clipboard sequence number changes on every clipboard write; Snip polls it to notice when
    /// the screen capture has landed.
    /// </summary>
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();

    private readonly Ring _q5 = new(42, 5, 11);
    private readonly Ring _q7 = new(42, 5, 11);
    /// <summary>
    /// Keyed by entry key: the bare session id for local sessions, "pc/id" for sessions of other
    /// PCs.
    /// </summary>
    private readonly Dictionary<string, Card> _cards = new();
    /// <summary>
    /// State key each card had at the previous Render, used to spot transitions into waiting or
    /// done.
    /// </summary>
    private readonly Dictionary<string, string> _prev = new();
    /// <summary>
    /// Dismissed session id mapped to the TickCount at dismissal; Render skips these ids for 5000
    /// ms so a snapshot that still lists them does not bring the card back.
    /// </summary>
    private readonly Dictionary<string, int> _gone = new();
    /// <summary>
    /// Window for the second dismiss click; on tick every armed card is disarmed.
    /// </summary>
    private readonly DispatcherTimer _confirm = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly SolidColorBrush _othersBg = new(Ui.Color("Btn"));
    /// <summary>
    /// Card in view, or null; when null, Render shows the card at _lastIdx, clamped to the current
    /// count.
    /// </summary>
    private string? _active;
    private int _lastIdx;
    /// <summary>
    /// False until the first snapshot is processed, so the initial batch of states is recorded
    /// without being treated as transitions that grab attention.
    /// </summary>
    private bool _primed;
    private bool _showOthers;
    private List<string> _order = [];
    /// <summary>
    /// At is pointer X minus the card's offset at press time, so grabbing a card mid-animation does
    /// not make it jump.
    /// </summary>
    private (double At, double Drag)? _drag;        // dedo na mão: origem e já andado
    private int _wheelAt;
    /// <summary>
    /// Signature of the older-chats list last built; RenderOthers rebuilds its rows only when this
    /// changes.
    /// </summary>
    private string? _othersShown = "";
    private string _othersLabel = "";

    public int Count => _order.Count;
    public int Waiting { get; private set; }
    public bool Online { get; private set; }
    public string Tone { get; private set; } = "idle";

    public Tray()
    {
        InitializeComponent();
        Q5Host.Children.Add(_q5);
        Q7Host.Children.Add(_q7);
        QuotaCard.Background = new SolidColorBrush(Ui.Color("Card"));
        InitGlass(false);
        _confirm.Tick += (_, _) => ResetConfirm();
        // The message hook needs the window handle, which exists only once SourceInitialized
        // fires.
        SourceInitialized += (_, _) =>
        {
            var src = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            src.AddHook(WndProc);
        };

        Deck.MouseLeftButtonDown += Deck_Down;
        Deck.MouseMove += Deck_Move;
        Deck.MouseLeftButtonUp += Deck_Up;
        // Delta is negated so turning the wheel down (negative Delta) steps to the next card; the
        // wheel is ignored while the older-chats list is open.
        MouseWheel += (_, e) => { if (!_showOthers) StepWheel(-e.Delta); };

        OthersToggle.Background = _othersBg;
        OthersToggle.MouseEnter += (_, _) => Ui.Tint(_othersBg, Ui.Color("BtnHover"));
        OthersToggle.MouseLeave += (_, _) => Ui.Tint(_othersBg, Ui.Color("Btn"));
        OthersToggle.MouseLeftButtonUp += (_, _) => ShowOthers(!_showOthers);

        var historyBg = new SolidColorBrush(Ui.Color("Btn"));
        History.Background = historyBg;
        HistoryText.Foreground = Ui.Brush("Text");
        History.MouseEnter += (_, _) => Ui.Tint(historyBg, Ui.Color("BtnHover"));
        History.MouseLeave += (_, _) => Ui.Tint(historyBg, Ui.Color("Btn"));
        History.MouseLeftButtonUp += (_, _) => OpenHistory();
    }

    /// <summary>
    /// Picks a working folder for the history view: the active card's Cwd, else the first card in
    /// dictionary order that has one, else the user profile folder.
    /// </summary>
    void OpenHistory()
    {
        var cwd = _active != null && _cards.TryGetValue(_active, out var ac) ? ac.Cwd : null;
        if (cwd == null)
            foreach (var c in _cards.Values)
                if (c.Cwd != null) { cwd = c.Cwd; break; }
        cwd ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        HidePanel(false);
        Claudash.Continue(cwd, null, "claude · histórico");
    }

    /// <summary>
    /// For a horizontal wheel message, the high word of wParam is the signed tilt amount; the short
    /// cast keeps its sign, so tilting right steps forward. The message is marked handled only when
    /// it is used.
    /// </summary>
    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_MOUSEHWHEEL && IsOpen && !_showOthers)
        {
            StepWheel((short)((wParam.ToInt64() >> 16) & 0xFFFF));
            handled = true;
        }
        return nint.Zero;
    }

    /// <summary>
    /// working and waiting always count as alive. done and idle count only if the first present of
    /// last_signal_ts, status_ts or atualizada is under 12 h old; with none present, 0 makes the
    /// age huge. Example: done 13 h ago gives 46,800,000 ms, which is not under 43,200,000, so
    /// false. Any other status is false.
    /// </summary>
    static bool Alive(Session s, long now)
    {
        return s.Str(["status"]) switch
        {
            "working" or "waiting" => true,
            "done" or "idle" => now - (s.Num(["last_signal_ts"]) ?? s.Num(["status_ts"]) ?? s.Num(["atualizada"]) ?? 0) < DayMs / 2,
            _ => false,
        };
    }

    /// <summary>
    /// Returns the key of a card that just became waiting or done, for the caller to act on, or
    /// null.
    /// </summary>
    internal string? Render(Claudash.Snapshot? snap, List<Claudash.Pc>? pcs = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Online = snap != null;
        // With no snapshot, every card is dropped and the panel switches to its offline texts and
        // "idle" tone.
        if (snap == null)
        {
            foreach (var key in _cards.Keys.ToList()) RemoveCard(key);
            _order = [];
            UpdateDots();
            Empty.Text = "O servidor do Claudash não responde em localhost:7333.";
            Empty.Visibility = Visibility.Visible;
            Tally.Text = "Sem sinal do servidor";
            Today.Text = "—";
            Tone = "idle";
            Waiting = 0;
            OthersToggle.Visibility = Visibility.Collapsed;
            ShowOthers(false);
            return null;
        }

        // Uses int subtraction on TickCount, so the elapsed time stays right across rollover in
        // the default unchecked context.
        var tick = Environment.TickCount;
        foreach (var key in _gone.Where(g => tick - g.Value > 5000).Select(g => g.Key).ToList())
            _gone.Remove(key);

        var here = pcs?.FirstOrDefault(p => p.Here)?.Name;
        var entries = snap.Sessions
            .Where(s => !_gone.ContainsKey(s.Id))
            .Select(s => new Entry(s.Id, s, null, false, null))
            .ToList();
        var others = new List<(Claudash.Pc Pc, List<Session> Sessions)>();
        foreach (var pc in pcs?.Where(p => !p.Here) ?? Array.Empty<Claudash.Pc>())
        {
            // When this PC's name is known, sessions whose levada/para field equals it are left
            // out; with no name, all are kept.
            var theirs = pc.Sessions.Where(s => here == null || s.Str(["levada", "para"]) != here).ToList();
            // Alive remote sessions join the deck under "pc/id" keys, so they cannot collide with
            // local ids. The rest go to the older-chats list. Local sessions are not filtered by
            // Alive.
            entries.AddRange(theirs.Where(s => Alive(s, now))
                .Select(s => new Entry(pc.Name + "/" + s.Id, s, pc.Name, pc.Offline, pc.LastCopy)));
            others.Add((pc, theirs.Where(s => !Alive(s, now)).ToList()));
        }
        // Deck order: local sessions in snapshot order, then each other PC's alive sessions in
        // turn.
        _order = entries.Select(x => x.Key).ToList();

        // Quotas come from whichever session, local or remote, has the newest metrics_ts; with
        // none, both rings get null and show "sem dados".
        var latest = entries.Select(x => x.S)
            .Where(s => s.Num(["metrics_ts"]) != null)
            .OrderBy(s => s.Num(["metrics_ts"]) ?? 0)
            .LastOrDefault();
        SetQuota(_q5, Q5Sub, latest, "quota_5h", now);
        SetQuota(_q7, Q7Sub, latest, "quota_7d", now);
        Today.Text = Claudash.Money(snap.Today);

        string? attention = null;
        foreach (var entry in entries)
        {
            if (!_cards.TryGetValue(entry.Key, out var card))
            {
                // New cards start transparent and not clickable; ShowCard is what fades one in and
                // enables it.
                card = new Card(entry.S.Id, entry.Pc) { Opacity = 0, IsHitTestVisible = false };
                card.DismissClicked += Dismiss;
                card.PullClicked += (c, chatOnly) => _ = Pull(c.Pc, c.Id, c.ProjectName, chatOnly, c.Busy);
                card.SnipClicked += c => { if (c.Pid is int pid) _ = Snip(pid); };
                _cards[entry.Key] = card;
                Deck.Children.Add(card);
            }
            card.Update(entry.S, now, entry.Offline, entry.LastCopy);
            // was stays null for a card first seen in this pass.
            _prev.TryGetValue(entry.Key, out var was);
            // A waiting transition always overwrites, so the last waiting card in order wins. A
            // done after working or stale is taken only if nothing is chosen yet. Example: order
            // [a done-from-working, b waiting] picks b.
            if (_primed && card.Key != was)
            {
                if (card.Key == "waiting")
                    attention = entry.Key;
                else if (card.Key == "done" && (was == "working" || was == "stale") && attention == null)
                    attention = entry.Key;
            }
            _prev[entry.Key] = card.Key;
        }
        // Cards whose key left _order are removed; this includes sessions filtered out by _gone.
        foreach (var stale in _cards.Keys.Where(k => !_order.Contains(k)).ToList())
            RemoveCard(stale);
        _primed = true;

        // After the active card vanished, the card at the old position takes its place; with 2
        // cards left and _lastIdx 3, index 1 is shown.
        if (_active == null && _order.Count > 0)
            ShowCard(_order[Math.Min(_lastIdx, _order.Count - 1)], 1);
        // An attention card pulls the view back from the older-chats list. ShowCard does nothing
        // if that card is already active.
        if (attention != null)
        {
            ShowOthers(false);
            ShowCard(attention);
        }
        UpdateDots();

        var local = entries.Count(x => x.Pc == null);
        var remote = entries.Count - local;
        Waiting = _cards.Values.Count(c => c.Key == "waiting");
        // pcs is not null whenever remote > 0, because remote entries only come from pcs. Example:
        // 2 local, 1 remote, 1 waiting gives "2 sessões abertas · 1 em outro PC · 1 aguarda você".
        Tally.Text = $"{local} {(local == 1 ? "sessão aberta" : "sessões abertas")}"
            + (remote > 0 ? $" · {remote} em {(pcs!.Count(p => !p.Here) == 1 ? "outro PC" : "outros PCs")}" : "")
            + (Waiting > 0 ? $" · {Waiting} {(Waiting == 1 ? "aguarda" : "aguardam")} você" : "");
        Empty.Text = "Nenhuma sessão aberta.";
        // The empty message stays hidden while the older-chats list is open, even with no
        // sessions.
        Empty.Visibility = entries.Count > 0 || _showOthers ? Visibility.Collapsed : Visibility.Visible;
        RenderOthers(others, now);

        // Tone priority is waiting, then stale, then working, then done, else idle.
        var keys = _cards.Values.Select(c => c.Key).ToHashSet();
        Tone = keys.Contains("waiting") ? "wait"
            : keys.Contains("stale") ? "alert"
            : keys.Contains("working") ? "work"
            : keys.Contains("done") ? "done"
            : "idle";
        return attention;
    }

    /// <summary>
    /// The subtitle reads "sem dados" when there is no session or no used_pct, "reinicia em …" when
    /// resets_at is a number, and is blank otherwise.
    /// </summary>
    static void SetQuota(Ring ring, TextBlock sub, Session? s, string key, long now)
    {
        ring.Set(s?.Num([key, "used_pct"]));
        sub.Text = s?.Num([key, "used_pct"]) == null ? "sem dados"
            : s.Num([key, "resets_at"]) is double at ? "reinicia em " + Claudash.Until(at, now)
            : "";
    }

    /// <summary>
    /// busy(true) locks the caller's buttons. On success it unlocks, hides the panel and continues
    /// in the pulled folder. Only BalsaException is caught, and its message is passed back through
    /// busy.
    /// </summary>
    async Task Pull(string pc, string id, string project, bool chatOnly, Action<bool, string?> busy)
    {
        busy(true, null);
        try
        {
            var pulled = await Claudash.Pull(pc, id, chatOnly);
            busy(false, null);
            HidePanel(false);
            Claudash.Continue(pulled.Folder, id, project + " · claude");
        }
        catch (BalsaException ex)
        {
            busy(false, ex.Message);
        }
    }

    /// <summary>
    /// Hides the panel, notes the clipboard sequence number and opens the screen-clip tool. It then
    /// polls every 250 ms, 240 times (60 s). On the first change it waits 100 ms, saves the image
    /// and types its path into the terminal of pid. A path with spaces is quoted, and a trailing
    /// space is added. If no change comes within 60 s, it gives up without a message.
    /// </summary>
    async Task Snip(int pid)
    {
        HidePanel(true);
        var seq = GetClipboardSequenceNumber();
        Apps.Uri("ms-screenclip:");
        for (int i = 0; i < 240; i++)
        {
            await Task.Delay(250);
            if (GetClipboardSequenceNumber() != seq)
            {
                await Task.Delay(100);
                var path = SaveClipboardImage();
                if (path != null)
                    Terminal.Type(pid, (path.Contains(' ') ? "\"" + path + "\"" : path) + " ");
                return;
            }
        }
    }

    /// <summary>
    /// Prefers raw bytes from a "PNG" clipboard format and falls back to re-encoding the clipboard
    /// bitmap. Names have one-second resolution, so two captures in the same second write the same
    /// file. COM and IO errors return null.
    /// </summary>
    static string? SaveClipboardImage()
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "Farol");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"captura-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            if (Clipboard.GetData("PNG") is MemoryStream png)
            {
                File.WriteAllBytes(path, png.ToArray());
                return path;
            }
            var image = Clipboard.GetImage();
            if (image == null) return null;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var file = File.Create(path);
            encoder.Save(file);
            return path;
        }
        catch (Exception ex) when (ex is COMException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Swaps the deck and the older-chats list. Dots use Hidden rather than Collapsed, so they keep
    /// their layout space.
    /// </summary>
    void ShowOthers(bool on)
    {
        _showOthers = on;
        OthersScroll.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Deck.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        Dots.Visibility = on || _order.Count <= 1 ? Visibility.Hidden : Visibility.Visible;
        Empty.Visibility = !on && _order.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OthersToggleText.Text = on ? "Voltar às sessões" : _othersLabel;
    }

    /// <summary>
    /// The toggle stays visible while the list is open, even if its count drops to 0, so the user
    /// can always go back.
    /// </summary>
    void RenderOthers(List<(Claudash.Pc Pc, List<Session> Sessions)> others, long now)
    {
        var count = others.Sum(o => o.Sessions.Count);
        OthersToggle.Visibility = count > 0 || _showOthers ? Visibility.Visible : Visibility.Collapsed;
        _othersLabel = count == 1 ? "1 chat mais antigo de outro PC" : $"{count} chats mais antigos de outros PCs";
        if (!_showOthers) OthersToggleText.Text = _othersLabel;

        // The signature covers each PC's name, offline flag, and every session id with its
        // atualizada; any change there rebuilds the whole list.
        var shown = string.Join("|", others.Select(o =>
            o.Pc.Name + o.Pc.Offline + string.Join(",", o.Sessions.Select(x => x.Id + x.Num(["atualizada"])))));
        if (shown == _othersShown) return;
        _othersShown = shown;

        Others.Children.Clear();
        // PCs with no older sessions get no header. Each PC lists at most its 30 newest sessions.
        foreach (var (pc, sessions) in others.Where(o => o.Sessions.Count > 0))
        {
            Others.Children.Add(new TextBlock
            {
                Text = pc.Offline
                    ? pc.Name + " · fora do ar" + (pc.LastCopy == null ? "" : ", cópia " + Claudash.Ago(pc.LastCopy, now))
                    : pc.Name,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("Muted"),
                Margin = new Thickness(2, 6, 0, 4),
            });
            foreach (var session in sessions.OrderByDescending(x => x.Num(["atualizada"]) ?? 0).Take(30))
                Others.Children.Add(Row(pc.Name, session, now));
        }
    }

    /// <summary>
    /// Builds one older-chat row. Its local Busy closes over this row's info text and buttons, so
    /// each Pull reports progress and errors in its own row.
    /// </summary>
    FrameworkElement Row(string pc, Session s, long now)
    {
        var project = s.Str(["project"]) ?? "sem projeto";
        var what = s.Str(["task"]) ?? s.Str(["titulo"]) ?? "sem prompt";
        var info = new TextBlock
        {
            FontSize = 11.5,
            Foreground = Ui.Brush("Muted"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        };
        info.Text = Claudash.Ago(s.Num(["atualizada"]), now) + " · " + what;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = project,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("Text"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(info);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Shows "Puxando…" while busy, "Não deu: …" in the alert tone on failure, and the age plus
        // prompt text otherwise.
        void Busy(bool busy, string? problem)
        {
            buttons.IsEnabled = !busy;
            buttons.Opacity = busy ? 0.5 : 1;
            info.Foreground = problem == null ? Ui.Brush("Muted") : new SolidColorBrush(Ui.Tone("alert"));
            info.Text = busy ? "Puxando…"
                : problem == null ? Claudash.Ago(s.Num(["atualizada"]), now) + " · " + what
                : "Não deu: " + problem;
        }
        buttons.Children.Add(SmallButton("Só o chat", () => _ = Pull(pc, s.Id, project, true, Busy)));
        buttons.Children.Add(SmallButton("Puxar", () => _ = Pull(pc, s.Id, project, false, Busy)));

        var row = new DockPanel();
        // The right-docked buttons are added first, so the text panel, added last, fills the
        // remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(text);
        return new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Background = new SolidColorBrush(Ui.Color("Card")),
            BorderBrush = Ui.Brush("Hairline"),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// The click handler marks the event handled, so the click does not bubble to the enclosing
    /// elements.
    /// </summary>
    static Border SmallButton(string label, Action click)
    {
        var bg = new SolidColorBrush(Ui.Color("Btn"));
        var button = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 2, 9, 3),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("Text"),
            },
        };
        button.MouseEnter += (_, _) => Ui.Tint(bg, Ui.Color("BtnHover"));
        button.MouseLeave += (_, _) => Ui.Tint(bg, Ui.Color("Btn"));
        button.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return button;
    }

    /// <summary>
    /// Does nothing for an unknown or already active key. With no direction given, a target before
    /// the current card enters from the left (-1); otherwise it enters from the right (+1).
    /// </summary>
    void ShowCard(string key, int dir = 0)
    {
        if (!_cards.TryGetValue(key, out var next) || key == _active) return;
        var prev = _active != null && _cards.TryGetValue(_active, out var p) ? p : null;
        var idx = _order.IndexOf(key);
        if (dir == 0)
            dir = prev != null && idx < _order.IndexOf(_active!) ? -1 : 1;
        _active = key;
        // IndexOf returns -1 for a key not in _order; clamped so _lastIdx stays a valid start.
        _lastIdx = Math.Max(0, idx);

        // With dir 1, the old card slides to -328 and fades out, and the new one starts at +328
        // and slides to 0.
        const double travel = 328;
        if (prev != null)
        {
            prev.IsHitTestVisible = false;
            Ui.To(prev, UIElement.OpacityProperty, 0, 160);
            Ui.To(prev.Shift, TranslateTransform.XProperty, -dir * travel, 240);
        }
        next.IsHitTestVisible = true;
        // A running animation would override local values, so it is cleared before the start
        // opacity and offset are set.
        next.BeginAnimation(UIElement.OpacityProperty, null);
        next.Opacity = 0;
        next.Shift.BeginAnimation(TranslateTransform.XProperty, null);
        next.Shift.X = dir * travel;
        Ui.To(next, UIElement.OpacityProperty, 1, 200);
        Ui.To(next.Shift, TranslateTransform.XProperty, 0, 240);
        UpdateDots();
    }

    /// <summary>
    /// When nothing is active, IndexOf("") is -1, so Step(1) lands on index 0 and Step(-1) does
    /// nothing. A step past either end is ignored.
    /// </summary>
    void Step(int dir)
    {
        var i = _order.IndexOf(_active ?? "") + dir;
        if (i >= 0 && i < _order.Count) ShowCard(_order[i], dir);
    }

    /// <summary>
    /// Allows at most one step per 380 ms, so one flick of the wheel moves a single card.
    /// </summary>
    void StepWheel(int delta)
    {
        if (delta == 0 || !IsOpen) return;
        var t = Environment.TickCount;
        if (t - _wheelAt < 380) return;
        _wheelAt = t;
        Step(Math.Sign(delta));
    }

    /// <summary>
    /// Freezes the card where any running animation has it, records the grab origin, and captures
    /// the mouse so move and release still arrive outside the deck.
    /// </summary>
    void Deck_Down(object sender, MouseButtonEventArgs e)
    {
        if (_active == null || !_cards.TryGetValue(_active, out var card)) return;
        Hold(card.Shift, TranslateTransform.XProperty);
        Hold(card, UIElement.OpacityProperty);
        _drag = (e.GetPosition(Deck).X - card.Shift.X, 0);
        Deck.CaptureMouse();
    }

    void Deck_Move(object sender, MouseEventArgs e)
    {
        if (_drag is not { } drag || _active == null || !_cards.TryGetValue(_active, out var card)) return;
        var dx = e.GetPosition(Deck).X - drag.At;
        var idx = _order.IndexOf(_active);
        // Dragging right on the first card or left on the last is damped to a third, so the card
        // resists. A 90 px pull moves it 30.
        if (dx > 0 && idx <= 0 || dx < 0 && idx >= _order.Count - 1) dx /= 3;
        _drag = (drag.At, dx);
        card.Shift.X = dx;
        // Opacity falls with distance but not below 0.5: at 108 px it is 0.75, and at 216 px or
        // more it is 0.5.
        card.Opacity = 1 - Math.Min(0.5, Math.Abs(dx) / 432);
    }

    void Deck_Up(object sender, MouseButtonEventArgs e)
    {
        if (_drag is not { } drag) return;
        _drag = null;
        Deck.ReleaseMouseCapture();

        // Moving under 4 px counts as a tap: the card snaps back and focus goes to its terminal,
        // if the card has a process id.
        if (Math.Abs(drag.Drag) < 4 && _active != null && _cards.TryGetValue(_active, out var tapped) && tapped.Pid is int pid)
        {
            tapped.Shift.X = 0;
            tapped.Opacity = 1;
            HidePanel(false);
            Terminal.Focus(pid, tapped.Id);
            return;
        }

        // Dragging left goes to the next card. Example: a drag of -80 gives dir 1, and 80 > 60, so
        // the next card is shown if one exists. Otherwise the card springs back.
        var dir = drag.Drag < 0 ? 1 : -1;
        var to = _order.IndexOf(_active ?? "") + dir;
        if (Math.Abs(drag.Drag) > SwipePx && to >= 0 && to < _order.Count)
        {
            ShowCard(_order[to], dir);
            return;
        }
        if (_active != null && _cards.TryGetValue(_active, out var card))
        {
            Ui.To(card.Shift, TranslateTransform.XProperty, 0, 240);
            Ui.To(card, UIElement.OpacityProperty, 1, 160);
        }
    }

    /// <summary>
    /// Clearing an animation restores the base value, so the current animated value is read first
    /// and written back as the local value.
    /// </summary>
    static void Hold(IAnimatable target, DependencyProperty prop)
    {
        var obj = (DependencyObject)target;
        var value = obj.GetValue(prop);
        target.BeginAnimation(prop, null);
        obj.SetValue(prop, value);
    }

    /// <summary>
    /// Rebuilds the dots only when the key list changes, keeping its signature in Dots.Tag. Every
    /// call recolours each pip by its card's tone, sets its tooltip, and sizes it 20 wide if
    /// active, 6 otherwise.
    /// </summary>
    void UpdateDots()
    {
        var sig = string.Join(",", _order);
        if ((string?)Dots.Tag != sig)
        {
            Dots.Children.Clear();
            foreach (var key in _order)
            {
                var dot = new Border
                {
                    Padding = new Thickness(3, 6, 3, 6),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Tag = key,
                    Child = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3) },
                };
                dot.MouseLeftButtonUp += (s, _) => ShowCard((string)((Border)s!).Tag);
                Dots.Children.Add(dot);
            }
            Dots.Tag = sig;
        }

        foreach (Border dot in Dots.Children)
        {
            var pip = (Border)dot.Child;
            if (_cards.TryGetValue((string)dot.Tag, out var card))
            {
                pip.Background = new SolidColorBrush(Ui.Tone(card.Tone));
                dot.ToolTip = card.ProjectName + (card.Pc == null ? "" : " (" + card.Pc + ")") + ": " + card.StateWord;
            }
            var on = (string)dot.Tag == _active;
            double width = on ? 20 : 6;
            // The target width is kept in pip.Tag, so the width animation starts only when the
            // target changes, not on every Render.
            if (pip.Tag is not double had || had != width)
            {
                pip.Tag = width;
                Ui.To(pip, FrameworkElement.WidthProperty, width, 240);
            }
            pip.Opacity = on ? 1 : 0.45;
        }
        Dots.Visibility = _order.Count > 1 && !_showOthers ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// The first click arms this card and disarms any other. A second click within 3 s dismisses
    /// it, hides it from Render for 5 s, tells the server and shows a neighbour. Example: with
    /// order [a,b,c], dismissing c (idx 2) leaves 2 cards, so b is shown entering with -1.
    /// Dismissing a shows b with +1.
    /// </summary>
    void Dismiss(Card card)
    {
        if (!card.Confirming)
        {
            ResetConfirm();
            card.Confirming = true;
            _confirm.Start();
            return;
        }
        _confirm.Stop();
        _gone[card.Id] = Environment.TickCount;
        Claudash.Dismiss(card.Id);
        var idx = _order.IndexOf(card.Id);
        RemoveCard(card.Id);
        _order.Remove(card.Id);
        if (_order.Count > 0)
        {
            ShowCard(_order[Math.Clamp(idx, 0, _order.Count - 1)], idx >= _order.Count ? -1 : 1);
        }
        else
        {
            Empty.Text = "Nenhuma sessão aberta.";
            Empty.Visibility = Visibility.Visible;
        }
        UpdateDots();
    }

    /// <summary>
    /// Hiding the panel disarms any pending dismiss and returns to the deck view.
    /// </summary>
    protected override void OnHiding()
    {
        ResetConfirm();
        ShowOthers(false);
    }

    void ResetConfirm()
    {
        _confirm.Stop();
        foreach (var card in _cards.Values.Where(c => c.Confirming))
            card.Confirming = false;
    }

    /// <summary>
    /// The card leaves _cards and _prev at once, so lookups stop finding it. It stays in Deck until
    /// its fade-out completes, with hit testing off.
    /// </summary>
    void RemoveCard(string key)
    {
        if (!_cards.Remove(key, out var card)) return;
        _prev.Remove(key);
        if (_active == key) _active = null;
        card.IsHitTestVisible = false;
        Ui.To(card, UIElement.OpacityProperty, 0, 160, 0, Ui.EaseIn, (_, _) => Deck.Children.Remove(card));
    }

    /// <summary>
    /// Pc is null for local sessions; Offline and LastCopy come from the owning PC's record.
    /// </summary>
    private sealed record Entry(string Key, Session S, string? Pc, bool Offline, double? LastCopy);
}
