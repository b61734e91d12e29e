/*
 * Shows one session as a card with its state chip, project, task, remark, context ring and cost,
 * and raises events when its dismiss, pull or snip buttons are clicked. The constructor binds the
 * card's own brushes to the elements once. After that, colours change by passing those same
 * brushes to Ui.Tint. The owner calls Update on each refresh. It also drives Busy and Confirming.
 * A problem passed to Busy holds the remark line, and Update leaves it alone until Busy is called
 * again with no problem.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Farol
{
    public partial class Card : UserControl
    {
        /// <summary>
        /// _remark holds the last "label|text" shown, so ShowRemark rebuilds the inlines only when
        /// it changes.
        /// </summary>
        private string _remark, _problem;
        private bool _confirming, _busy;

        public string Id { get; }
        /// <summary>
        /// A null Pc means a local session: only then do Pid, Cwd, snip and dismiss apply. A
        /// non-null Pc shows the pull buttons and adds " · no Pc" to the project line.
        /// </summary>
        public string Pc { get; }
        public int? Pid { get; private set; }
        public string Cwd { get; private set; }
        /// <summary>
        /// Key starts empty, so the first Update always differs from it and paints the status.
        /// </summary>
        public string Key { get; private set; } = "";
        public string Tone { get; private set; } = "idle";
        public string StateWord => State.Text;
        public string ProjectName { get; private set; } = "";

        public event Action<Card> DismissClicked;
        public event Action<Card, bool> PullClicked;
        public event Action<Card> SnipClicked;

        /// <summary>
        /// Throws InvalidCastException if RenderTransform is not a TranslateTransform.
        /// </summary>
        public TranslateTransform Shift => (TranslateTransform)RenderTransform;

        /// <summary>
        /// Each card gets its own unfrozen brushes, so tinting one card never recolours another
        /// card or a shared resource. _dismissFg copies the Muted colour for the same reason.
        /// </summary>
        private readonly SolidColorBrush _tone = new SolidColorBrush(Ui.Tone("idle"));
        private readonly SolidColorBrush _chip = new SolidColorBrush(Ui.Soft(Ui.Tone("idle")));
        private readonly SolidColorBrush _bg = new SolidColorBrush(Ui.Color("Card"));
        private readonly SolidColorBrush _dismissBg = new SolidColorBrush(Ui.Color("Btn"));
        private readonly SolidColorBrush _dismissFg = new SolidColorBrush(((SolidColorBrush)Ui.Brush("Muted")).Color);
        private readonly Ring _ring = new Ring(40, 4.5, 10.5);

        internal Card(string id, string pc = null)
        {
            InitializeComponent();
            Id = id; Pc = pc;

            Root.Background = _bg;
            Dot.Fill = _tone;
            State.Foreground = _tone;
            Chip.Background = _chip;
            RingHost.Children.Add(_ring);
            Dismiss.Background = _dismissBg;
            DismissText.Foreground = _dismissFg;
            PullButtons.Visibility = pc == null ? Visibility.Collapsed : Visibility.Visible;

            Root.MouseEnter += (_, _) => Ui.Tint(_bg, Ui.Color("CardHover"));
            Root.MouseLeave += (_, _) => Ui.Tint(_bg, Ui.Color("Card"));

            // Hover is ignored while confirming, so the alert tint set by Confirming isn't
            // overwritten by the hover colours.
            Button(Dismiss, () => DismissClicked?.Invoke(this), () => !_confirming);
            // A busy card takes no second pull: it would resume the same session twice.
            Button(Pull, () => { if (!_busy) PullClicked?.Invoke(this, false); }, () => !_busy);
            Button(ChatOnly, () => { if (!_busy) PullClicked?.Invoke(this, true); }, () => !_busy);
            Button(Snip, () => SnipClicked?.Invoke(this), () => true);

            // These buttons get fresh unfrozen brushes: Button's hover skips frozen brushes, and
            // Busy casts Pull.Background to SolidColorBrush.
            Snip.Background = new SolidColorBrush(Ui.Color("Btn"));
            SnipText.Foreground = Ui.Brush("Text");

            Pull.Background = new SolidColorBrush(Ui.Color("Btn"));
            ChatOnly.Background = new SolidColorBrush(Ui.Color("Btn"));
            PullText.Foreground = Ui.Brush("Text");
            ChatOnlyText.Foreground = Ui.Brush("Text2");
        }

        /// <summary>
        /// Makes a Border act as a button. Marking the press and release handled stops them from
        /// bubbling to parents such as Root. Hover tints apply only while the predicate holds and
        /// the background is an unfrozen SolidColorBrush.
        /// </summary>
        private static void Button(Border b, Action click, Func<bool> hover)
        {
            b.MouseLeftButtonDown += (_, e) => e.Handled = true;
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
            b.MouseEnter += (_, _) => { if (hover() && b.Background is SolidColorBrush bg && !bg.IsFrozen) Ui.Tint(bg, Ui.Color("BtnHover")); };
            b.MouseLeave += (_, _) => { if (hover() && b.Background is SolidColorBrush bg && !bg.IsFrozen) Ui.Tint(bg, Ui.Color("Btn")); };
        }

        /// <summary>
        /// When true, the dismiss button shows "Confirmar?" in alert colours. When false, it
        /// returns to "Descartar" with the normal button and muted text colours.
        /// </summary>
        public bool Confirming
        {
            get => _confirming;
            set
            {
                _confirming = value;
                DismissText.Text = value ? "Confirmar?" : "Descartar";
                Ui.Tint(_dismissBg, value ? Ui.Soft(Ui.Tone("alert")) : Ui.Color("Btn"));
                Ui.Tint(_dismissFg, value ? Ui.Tone("alert") : ((SolidColorBrush)Ui.Brush("Muted")).Color);
            }
        }

        /// <summary>
        /// Busy marks a pull as running. It dims both pull buttons and shows "Puxando…" on them. A
        /// non-null problem is shown as an alert remark.
        /// </summary>
        public void Busy(bool busy, string problem = null)
        {
            _busy = busy;
            // Busy buttons take no hover, and MouseLeave skips them while busy, so the hover tint
            // of the click that made them busy is cleared here.
            if (busy) { Ui.Tint((SolidColorBrush)Pull.Background, Ui.Color("Btn")); Ui.Tint((SolidColorBrush)ChatOnly.Background, Ui.Color("Btn")); }
            PullText.Text = busy ? "Puxando…" : "Puxar";
            Pull.Opacity = ChatOnly.Opacity = busy ? 0.6 : 1;
            // Clearing _remark forces the next ShowRemark to rebuild. A null problem lets the next
            // Update bring back the session's own remark.
            _problem = problem; _remark = null;
            if (problem != null) ShowRemark("Não deu", problem, Ui.Tone("alert"));
        }

        /// <summary>
        /// The "is … or …" pattern binds tighter than &amp;&amp;. So this means a local card whose
        /// Key is one of the four finished states; a local "working" card gives false.
        /// </summary>
        public bool CanDismiss => Pc == null && Key is "done" or "idle" or "ended" or "stale";

        internal void Update(Session s, long now, bool offline = false, double? lastCopy = null)
        {
            // Pid is set only for local sessions with a positive pid; a missing or zero pid gives
            // null, which drops the hand cursor and hides Snip. A fractional value is truncated by
            // the cast.
            Pid = Pc == null && s.Num("pid") is { } pid && pid > 0 ? (int)pid : null;
            Cwd = Pc == null ? s.Str("cwd") : null;
            Root.Cursor = Pid.HasValue ? Cursors.Hand : null;
            Snip.Visibility = Pid.HasValue ? Visibility.Visible : Visibility.Collapsed;

            var status = Claudash.StateOf(s);
            // Tone and pulse are repainted only when the key changes, so Pulse isn't restarted on
            // every refresh.
            if (Key != status.Key)
            {
                Key = status.Key; Tone = status.Tone; State.Text = status.Word;
                Ui.Tint(_tone, Ui.Tone(status.Tone));
                Ui.Tint(_chip, Ui.Soft(Ui.Tone(status.Tone)));
                Ui.Pulse(Dot, status.Key is "waiting" or "working");
                Dismiss.Visibility = CanDismiss ? Visibility.Visible : Visibility.Collapsed;
                // Leaving a dismissable state cancels a pending confirmation.
                if (!CanDismiss && _confirming) Confirming = false;
            }
            // Pulling is blocked while the session is working. This runs on every Update, whether
            // or not the key changed.
            Pull.IsEnabled = ChatOnly.IsEnabled = status.Key != "working";
            PullButtons.Opacity = status.Key == "working" ? 0.4 : 1;

            var why = Claudash.Why(s, now);
            // Offline replaces the reason entirely, and the "levada" note is added only when
            // online.
            if (offline)
                why = lastCopy == null ? "fora do ar" : "fora do ar · cópia " + Claudash.Ago(lastCopy, now);
            else if (s.Str("levada", "para") is { } levada) why += " · levada para " + levada;
            Why.Text = why;

            ProjectName = s.Str("project") ?? "sem projeto";
            Project.Text = Pc == null ? ProjectName : ProjectName + " · no " + Pc;
            Project.ToolTip = s.Str("cwd_short") ?? s.Str("cwd");

            // Falls back to "titulo" when there is no "task". Whitespace is collapsed so the task
            // shows on one line.
            if ((s.Str("task") ?? s.Str("titulo")) is { } t)
            {
                Task.Text = Squash(t);
                Task.Foreground = Ui.Brush("Text2");
            }
            else { Task.Text = "Nenhum prompt ainda."; Task.Foreground = Ui.Brush("Faint"); }

            // A problem set by Busy keeps the remark slot until Busy clears it.
            if (_problem == null)
            {
                if (Claudash.Remark(s) is (var label, var text)) ShowRemark(label, Squash(text), null);
                else Remark.Visibility = Visibility.Hidden;
            }

            Meta.Text = Claudash.Meta(s);
            CtxVal.Text = s.Num("context", "used_tokens") is { } u
                ? "Contexto · " + Claudash.Tokens(u) + " de " + Claudash.Tokens(s.Num("context", "size"))
                : "Contexto · sem dados";
            _ring.Set(s.Num("context", "used_pct"));
            Cost.Text = s.Num("cost", "usd") is { } usd ? Claudash.Money(usd) : "—";
            CostSub.Text = s.Num("cost", "duration_ms") is { } d ? "Duração · " + Claudash.Dur(d) : "sem dados";
        }

        /// <summary>
        /// A null colour uses the Text2 brush for the label. Visibility is set on every call
        /// because Update may have hidden the remark.
        /// </summary>
        private void ShowRemark(string label, string text, Color? color)
        {
            if (_remark != label + "|" + text)
            {
                _remark = label + "|" + text;
                Remark.Inlines.Clear();
                Remark.Inlines.Add(new Run(label + " ")
                    { FontWeight = FontWeights.SemiBold, Foreground = color is { } c ? new SolidColorBrush(c) : Ui.Brush("Text2") });
                Remark.Inlines.Add(new Run(text));
            }
            Remark.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapses each whitespace run to one space and trims the ends, e.g. "a\n  b " becomes "a
        /// b".
        /// </summary>
        private static string Squash(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
    }
}
