using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Estaleiro.Core.Accounts;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Claude;
using Estaleiro.Core.Sessions;
using Estaleiro.Core.State;
using Estaleiro.Core.Terminal;
using Estaleiro.Core.Usage;
using Estaleiro.Terminal;

namespace Estaleiro.Sessions;

/// A session tab. The tab lives as long as the session; the Claude process inside it can die and
/// come back (account switch), and the history underneath never flinches.
public sealed class SessionTab : INotifyPropertyChanged, IDisposable
{
    private string _title;
    private bool _alive;
    private UsageSnapshot _usage;
    // The sessions this tab has been: the one it opened, then one more for each account switch.
    // The transcripts live per account — a switch starts a new session there — so the history has
    // to follow the tab. A list rather than a set: switching back is switching away again.
    private readonly List<Guid> _sessions;
    private ChatFeed _feed;
    private ChatStore _store;
    private string _transcripts;
    // One pass at a time: file events during a reading coalesce into one more pass, not several.
    private bool _reading, _readAgain, _loaded;
    // What the session is doing, as reported by the session events.
    private readonly SessionState _state = new();
    private SessionView _mode;
    private bool? _light;
    // The wallpaper drawn on the chat (and on every terminal mirror) — painted in code behind the
    // messages, so choosing one repaints nothing.
    private TerminalWallpaper _wallpaper;
    // The question on screen and how to hand the answers back. The question arrives on the live
    // events channel; the tool result that ends it is the transcript's. ReleaseAsk is the one
    // place both paths come together — answer, interrupt or the process dying.
    private IReadOnlyList<AskQuestion> _askQuestions;
    private TaskCompletionSource<IReadOnlyDictionary<string, string>> _ask;
    private int _askId;
    // The prompts land in a queue of their own: not the terminal's stdin, so Claude can't steal
    // them. They leave it one at a time, as turns in the chat, once there's something to answer
    // them — readiness for the first, an idle stop for each one after it.
    public ChatQueue Queue { get; } = new();
    private DispatcherTimer _queueCheck;
    // The interface behind the input box, installed by the session. Kept here so the mirrors that
    // open later get it too.
    private Func<IReadOnlyList<SlashCommand>> _commands;
    private ChatReplay _replay = new();
    // Ready to take a prompt: a hook has fired since it opened. Until then a prompt is a queue,
    // not a message.
    private bool _ready;
    // The full-screen startup dialogs between the window and the prompt. Watched for while the
    // session is opening up, read in reverse — the dialog ends with its question.
    private StartupWatch _watch;
    private StartupPrompt _startup;
    private DateTime _startupAt;
    private bool _started;
    // The session has sub-agents, so the header and the chat say who is speaking.
    private bool _delegated;
    // The work seen changed. What it means can't be said here — the variety rule isn't this
    // cell's to know — so the session carries it.
    private int _seenVersion;

    /// When the session may be tried again after a limit; MinValue when nothing is waiting.
    public DateTimeOffset RetryAt { get; set; } = DateTimeOffset.MinValue;

    /// Holds what's typed while an account swap is being decided.
    public SwapGuard Guard { get; } = new();

    /// The terminal the Claude process draws in.
    public TerminalView View { get; } = new();

    /// The session's own chat.
    public ChatView Chat { get; } = new(false);

    /// Who is at work in the session, as the header lists them.
    public IReadOnlyList<ActorRow> Actors { get; private set; } = Array.Empty<ActorRow>();

    public SessionTab(Guid sessionId, string projectDir, Account account,
        string title, string customTitle, string agent = null, bool persona = false,
        IReadOnlyList<Guid> sessions = null)
    {
        SessionId = sessionId;
        // The tab's history is its sessions, oldest first. One without the others is one too — a
        // session that was never switched has at least its own.
        _sessions = sessions is { Count: > 0 } ? [.. sessions] : [sessionId];
        Agent = agent;
        // A persona carries its seed as the system prompt, so the chat shows it as the designer's
        // envelope; the session that seeds itself with no system prompt has nothing to show.
        IsPersona = persona && agent != null;
        ProjectDir = projectDir;
        Work = new SessionWork(projectDir);
        Account = account.Nome;
        ConfigDir = account.Pasta;
        CustomTitle = customTitle;
        _title = customTitle ?? title;
        // Every message typed while the guard is being asked goes behind the swap, whichever
        // surface it was typed in; an interrupt that gets past it cancels the question.
        View.UserInput += text =>
        {
            Guard.Input(text, DateTimeOffset.Now);
            if (text == "\u001b") WatchInterrupt();
        };
    }

    /// The id the session's latest segment was given.
    public Guid SessionId { get; }

    /// Every transcript this tab is made of, oldest first.
    public IReadOnlyList<Guid> Sessions => _sessions;

    /// The transcript the session is writing now — the one its hooks carry.
    public Guid ClaudeSession => _sessions[^1];
    /// The sub-agent running here, when the project assigned one at launch.
    public string Agent { get; private set; }

    /// True when the session opened in the agent's own seed — the one that carries the agent as
    /// its system prompt. A session that dropped its agent only knows its name; the agent's
    /// prompt was never around for it.
    public bool IsPersona { get; private set; }

    /// "Name · " before the body of a message, mirroring what the terminal transcript shows;
    /// null when the session is not carrying an agent.
    public string AgentLabel => Agent == null ? null : $"{Agent} · ";

    /// The agent wears another name now — said from its own header.
    public void RenameAgent(string name)
    {
        Agent = name;
        Changed(nameof(Agent));
        Changed(nameof(AgentLabel));
        RefreshActors(force: true);
    }

    /// True for the session opened to take a login. It runs UI-less and never becomes a session;
    /// signing in gives it a tab of its own.
    public bool IsLogin { get; init; }
    /// Created to take a sent message, never shown. Forgotten when it finishes or the app closes.
    public bool Background { get; set; }

    /// The session became a term again: the sub-agent left it named, so it renders as one. Its
    /// transcript keeps the subagent frames; the chat stops rendering them.
    public void DropAgent()
    {
        Agent = null;
        IsPersona = false;
        Changed(nameof(Agent));
        Changed(nameof(AgentLabel));
        RefreshActors(force: true);
    }
    /// The path the terminal opens at — and the project the session reports to. A Claude's file
    /// tools resolve relative paths against its working directory, so the agent's label has to
    /// point at the same place here too.
    public string ProjectDir { get; }

    /// The project's name — last segment of its path. The header shows it separately from the
    /// session name, because the tab already is the project in most cases.
    public string ProjectName
    {
        get
        {
            var name = Path.GetFileName(ProjectDir);
            return string.IsNullOrEmpty(name) ? ProjectDir : name;
        }
    }
    /// The account in use.
    public string Account { get; private set; }
    /// The conta config folder this session runs in.
    public string ConfigDir { get; private set; }
    /// Whether the limit notice has already been shown for this session.
    public bool LimitNoticeShown { get; set; }
    public bool LimitHit => _state.LimitHit;

    /// The chat is showing on the session's own tab. While it's showing, Send sends — with the
    /// text the chat has in its box rather than with a terminal keystroke.
    public bool ChatShown { get; set; }

    /// A message sent from a tab that wasn't ready: held here, and waiting in the chat, until it
    /// opens. It's the account system's pending message put on a tab, too — the one that was
    /// opening when you sent. What's written here, once, is used; the transcript read later
    /// notices it was delivered.
    public string PendingChat { get; set; }

    public event Action<string, string, int> ChatSend;
    public event Action ChatInterrupt;
    public event Action ChatWantTerminal;
    public event Action<string> ChatOpenLink;

    // The slash commands, and the handler that runs whichever one was picked. Installed when
    // the session opens; before that there are none, and the palette stays shut.
    public Func<IReadOnlyList<SlashCommand>> ChatCommands
    {
        get => _commands;
        set { _commands = value; Chat.Commands = value; foreach (var c in _mirrors) c.Commands = value; }
    }

    // The terminals watching the same chat, once each: a session shows in more than one place
    // at a time, and anything they read must show up in all of them.
    private ChatView[] _mirrors = [];
    // The panes among those mirrors whose item store is on screen — setting items for them is
    // painting, not just storing, and the takeover order keeps more than one tab store-warm.
    private readonly HashSet<ChatView> _mirrorsShown = [];

    /// Someone is watching: the session tab's chat is on, or any terminal mirror is.
    public bool HasVisibleMirror => _mirrorsShown.Count > 0;
    public bool WantsChat => ChatShown || HasVisibleMirror;
    public IReadOnlyList<ChatView> Mirrors => _mirrors;

    public void AttachMirror(ChatView view)
    {
        // The tab's own chat and an already attached pane are refused, so no view is hooked twice
        // and emits each event twice.
        if (view == Chat || _mirrors.Contains(view)) return;
        view.Commands = _commands;
        Hook(view);
        _mirrors = [.. _mirrors, view];
        if (_light is { } light) view.SetTheme(light);
        // The wallpaper too — a terminal opened mid-session wears it already.
        if (_wallpaper is not null) view.SetWallpaper(_wallpaper);
        // A new pane catches up from the replay, then the queue, state, open question and startup
        // dialog, so it looks like the others straight away.
        view.Items(_replay.Snapshot(), reset: true);
        view.Queue(Queue.Items);
        var (state, reason, reading, agent) = StateArgs();
        view.State(state, reason, reading, agent);
        if (_ask != null && _askQuestions != null) view.Ask(_askId, _askQuestions);
        if (_startup is not null) view.Startup(_startup);
    }

    /// The pane closed: it stops following the session.
    public void DetachMirror(ChatView view)
    {
        if (!_mirrors.Contains(view)) return;
        Unhook(view);
        // A new array instead of removing in place, so an Each already walking the old one isn't
        // disturbed.
        _mirrors = [.. _mirrors.Where(m => m != view)];
        _mirrorsShown.Remove(view);
    }

    /// Marks a mirror's store as in use — or not. Only a pane that is about to show the chat
    /// ever has its items rendered, so a split whose panes sit on Settings stays a text setting
    /// instead of feeding thousands of messages to stores no screen owns. A session that comes to
    /// be watched refreshes its stores before the switch is drawn.
    public void SetMirrorShown(ChatView view, bool shown)
    {
        if (!_mirrors.Contains(view)) return;
        if (shown)
        {
            _mirrorsShown.Add(view);
            // A pane coming on screen gets a read pass, so what was written while nobody watched
            // shows up.
            RefreshChat();
        }
        else _mirrorsShown.Remove(view);
    }

    // Whatever the chat emits, the terminal mirrors emit too, from the one place that knows
    // what should happen — so a message sent or stopped from either looks the same.
    private void Hook(ChatView view)
    {
        view.Send += OnChatSend;
        view.Interrupt += OnChatInterrupt;
        view.WantTerminal += OnChatWantTerminal;
        view.OpenLink += OnChatOpenLink;
        view.Answer += Answer;
        view.StartupAnswer += AnswerStartup;
    }

    private void Unhook(ChatView view)
    {
        view.Send -= OnChatSend;
        view.Interrupt -= OnChatInterrupt;
        view.WantTerminal -= OnChatWantTerminal;
        view.OpenLink -= OnChatOpenLink;
        view.Answer -= Answer;
        view.StartupAnswer -= AnswerStartup;
    }

    private void OnChatSend(string message, string text, int files) => ChatSend?.Invoke(message, text, files);
    private void OnChatInterrupt() { Guard.Input("\u001b", DateTimeOffset.Now); WatchInterrupt(); ChatInterrupt?.Invoke(); }
    private void OnChatWantTerminal() => ChatWantTerminal?.Invoke();
    private void OnChatOpenLink(string url) => ChatOpenLink?.Invoke(url);

    // Both follow the same pair of rules as the chat's own: store it first, paint only when
    // someone can look.
    private void MirrorTheme(bool light)
    {
        _light = light;
        foreach (var view in _mirrors) view.SetTheme(light);
    }

    private void MirrorWallpaper(TerminalWallpaper wallpaper)
    {
        _wallpaper = wallpaper;
        foreach (var view in _mirrors) view.SetWallpaper(wallpaper);
    }
    private void Each(Action<ChatView> send)
    {
        send(Chat);
        foreach (var view in _mirrors) send(view);
    }

    private void PushItems(IReadOnlyList<ChatItem> items)
    {
        // Nothing is recorded or raised for an empty read, which is most passes after a file
        // event.
        if (items.Count == 0) return;
        _replay.Add(items);
        // Each view's is its own business — one still on Settings only remembers the delta to
        // feed when it comes back, and feeds nothing while it's off screen.
        Each(v => v.Items(items, reset: false));
        ItemsPushed?.Invoke(items);
    }

    /// The items pushed, for the session to keep off to the side — a tab is only written
    /// while it's on screen, and the resume transcript is what the session is when it isn't.
    public event Action<IReadOnlyList<ChatItem>> ItemsPushed;

    /// Everything the chat has read — what a takeover draws from to flip instantly.
    public IReadOnlyList<ChatItem> ReplaySnapshot() => _replay.Snapshot();
    private void PushQueue() => Each(v => v.Queue(Queue.Items));

    /// Which panel the chat shows, and what the footer does with send/stop.
    public SessionView Mode => _mode;
    /// Only affects how the footer reads and where clicks land; the process doesn't know.
    public void SetMode(SessionView mode)
    {
        if (_mode == mode) return;
        // The terminal has its own prompt for the question, so leaving the chat hands it back
        // there and the waiter gets null.
        if (mode == SessionView.Terminal) ReleaseAsk();
        _mode = mode;
        Changed(nameof(Mode));
    }

    /// Shows the question and waits for the answers: null when the tab goes away with it open,
    /// or when there is nowhere to show it (signing in, not on the chat — the terminal prompt is
    /// still there underneath, and answering it by keyboard is still one keypress).
    public Task<IReadOnlyDictionary<string, string>> Ask(IReadOnlyList<AskQuestion> questions, CancellationToken gone)
    {
        // A claude that isn't there is gone whatever its last flag says — the answer would go
        // nowhere, and the empty screen would stop reading back as gone.
        if (IsLogin || _mode != SessionView.Conversa || Pty == null) return Task.FromResult<IReadOnlyDictionary<string, string>>(null);
        ReleaseAsk();
        // Continuations run asynchronously so that whoever awaits the answers never resumes inside
        // ReleaseAsk, while the views are still being cleared.
        var ask = new TaskCompletionSource<IReadOnlyDictionary<string, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ask = ask;
        // The id goes to every view with the question; an answer carrying an older id is ignored,
        // so a stale click from a pane that still showed the previous question lands nowhere.
        var id = ++_askId;
        // The cancellation callback can fire on any thread, so it hops to the dispatcher; the
        // identity check keeps a late cancel from releasing a newer question that replaced this
        // one.
        var reg = gone.Register(() => View.Dispatcher.BeginInvoke(() => { if (_ask == ask) ReleaseAsk(); }));
        // The registration is disposed once the question ends by any path, so a finished ask
        // doesn't keep a callback on a token that may live much longer.
        ask.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);
        _askQuestions = questions;
        // One prompt per session: every surface built for it shows the same one, so whichever
        // window the session is looked at in owns it.
        Each(v => v.Ask(id, questions));
        return ask.Task;
    }

    private void Answer(int id, IReadOnlyDictionary<string, string> answers)
    {
        if (id == _askId) ReleaseAsk(answers);
    }

    /// <summary>
    /// The one way out of a question: it clears the field before setting the result, so a second
    /// call (answer and exit racing) finds nothing and returns. With no answers given the waiter
    /// gets null.
    /// </summary>
    private void ReleaseAsk(IReadOnlyDictionary<string, string> answers = null)
    {
        var ask = _ask;
        if (ask == null) return;
        _ask = null;
        _askQuestions = null;
        Each(v => v.Ask(null, null));
        ask.TrySetResult(answers);
    }

    /// Ready to take a prompt: a hook has fired since it opened.
    public bool Ready => _ready;

    /// Holds a prompt in the queue until the session can take it.
    public void Enqueue(string typed, int files, QueueReason reason)
    {
        Queue.Add(typed, files, reason, DateTimeOffset.Now);
        PushQueue();
    }

    /// What the terminal's queue last delivered, as a bubble.
    public void QueueTyped()
    {
        if (Queue.Promote()) PushQueue();
    }

    /// Whatever was still queued is gone with the session — it had its answer.
    private void ClearQueue()
    {
        _queueCheck?.Stop();
        if (Queue.Clear()) PushQueue();
    }

    private void CheckQueueLater()
    {
        // Only prompts already typed and waiting for a turn (Turno) are checked, and never while Claude is working.
        if (Status == SessionStatus.Trabalhando || !Queue.Items.Any(q => q.Reason == QueueReason.Turno)) return;
        _queueCheck?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Eight seconds after a state change, a ready session that is neither working nor idle
            // (done, or back to ready) has no turn left to take the queued prompts, so they are
            // dropped.
            if (Status is not (SessionStatus.Trabalhando or SessionStatus.Aguardando) && _ready) ClearQueue();
        };
        _queueCheck = timer;
        timer.Start();
    }

    public bool MarkReady()
    {
        // Only the first hook after a launch counts; a tab with no process can't become ready.
        // Launch resets the flag for every new process.
        if (_ready || Pty == null) return false;
        _ready = true;
        // Once ready, startup dialogs are no longer looked for and any on screen is withdrawn.
        _watch = null;
        ClearStartup();
        PushState();
        return true;
    }

    /// Holds a chat message for when the tab opens — from another tab, or a retry. One message
    /// at a time: a second one is appended, so a quick resend doesn't lose the first.
    public void HoldChat(string text)
    {
        // Two holds before the tab opens become "first\n\nsecond", sent as one message.
        PendingChat = PendingChat is null ? text : PendingChat + "\n\n" + text;
        PushState();
    }

    private void ShowStartup(PseudoConsole pty, StartupPrompt prompt)
    {
        if (Pty != pty || _ready) return;
        _startup = prompt;
        _startupAt = DateTime.UtcNow;
        Each(v => v.Startup(prompt));
    }

    private void ClearStartup()
    {
        if (_startup == null) return;
        _startup = null;
        Each(v => v.Startup(null));
    }

    private async void AnswerStartup(bool yes)
    {
        if (_startup == null || Pty is not { } pty) return;
        // Not before the screen is up: Return on a dialog that hasn't drawn its default is a coin flip.
        var settle = TimeSpan.FromSeconds(1.5) - (DateTime.UtcNow - _startupAt);
        ClearStartup();
        if (settle > TimeSpan.Zero) await Task.Delay(settle);
        // The delay may outlive the process, or a switch may have started another; keys go only to
        // the console the dialog came from.
        if (Pty != pty) return;
        if (yes)
        {
            pty.Write(Encoding.ASCII.GetBytes(StartupPrompt.Yes));
            // A short gap between the yes keystrokes and Return, re-checked afterwards for the
            // same reason.
            await Task.Delay(300);
            if (Pty != pty) return;
        }
        pty.Write(Encoding.ASCII.GetBytes(StartupPrompt.Confirm));
    }

    // The chat's side of the conta: the transcript this account's session writes, and where
    // its own record lives beyond it. A login session gets none — its transcript holds nothing
    // the conta shows, and it makes no tab to record.
    public void ConnectChat(string transcripts, SessionView mode)
    {
        _transcripts = transcripts;
        _store = IsLogin ? null : new ChatStore(AppPaths.Conversas, SessionId);
        Hook(Chat);
        Chat.ThemeApplied += MirrorTheme;
        Chat.WallpaperApplied += MirrorWallpaper;
        _mode = mode;
        PushState();
    }

    /// Where the session's transcript is written down, once a connection has given it one — the
    /// session's own id this way or that — and only for a record that goes on being one.
    public string ChatFile => _store?.TextFile;

    /// Where the chat points: the transcript one session wrote in. Called only when the next
    /// file's beginning was read and said the same — reading the tail of a conversation that
    /// was compacted in two days ago belongs to the day before, and an empty chat is the right
    /// answer until the session writes something new.
    public void FollowSession(string sessionId)
    {
        // Only one this tab doesn't know yet: the tab's own file reaches the chat by another
        // way, and replaying it from the top would double everything written into the record.
        if (!Guid.TryParse(sessionId, out var next) || next == ClaudeSession) return;
        // Switching accounts comes back to one already seen: the visible history is the union,
        // and the chat stays where it was rather than leaping to the top.
        _sessions.Remove(next);
        _sessions.Add(next);
        Changed(nameof(Sessions));
        // Before the first load the new session is already in the list the load queues, so it is
        // only queued here once loading has happened.
        if (_loaded && Feed(next) is { } feed) _pendingFeeds.Enqueue(feed);
    }

    /// The transcript one session wrote into, when this session has one at all.
    private ChatFeed Feed(Guid session) => _transcripts is null ? null :
        new ChatFeed(Path.Combine(_transcripts, $"{session}.jsonl"));
    private readonly Queue<ChatFeed> _pendingFeeds = new();
    public async void RefreshChat()
    {
        if (_transcripts == null) return;
        // A second call while a pass runs only marks that another is wanted; the running loop
        // picks it up, so file events never start passes in parallel.
        if (_reading) { _readAgain = true; return; }
        _reading = true;
        try
        {
            try
            {
                if (!_loaded)
                {
                    // Set before the first await, so a pass coming back in during loading doesn't
                    // load the store twice.
                    _loaded = true;
                    if (_store is { } store && await Task.Run(store.Load) && store.Items.Count > 0)
                        PushItems(store.Items);
                    // Every file this tab carried reads before any event of history: each was
                    // Claude, writing its own answers at a time of its own, and only the reading
                    // puts them in order.
                    foreach (var s in _sessions) if (Feed(s) is { } feed) _pendingFeeds.Enqueue(feed);
                    // Sessions always holds at least one id, but with no transcripts folder Feed
                    // gives nothing, which RefreshChat has already returned on, so the queue isn't
                    // empty here.
                    _feed = _pendingFeeds.Dequeue();
                }
                do
                {
                    _readAgain = false;
                    // Taken into locals before the background read, since the fields may change on
                    // the dispatcher while Task.Run is working.
                    var feed = _feed;
                    var store = _store;
                    var title = Title;
                    var project = ProjectDir;
                    // What the transcript is called in search's results — the record's saved
                    // name never surfaces there, so the transcript itself has to say who
                    // asked. Same answer either way: the feed's own, or a persona's its seed.
                    var who = Agent ?? "Claude";
                    // A reset (the file shrank and was read from the start) replaces what the views
                    // show: the tab's whole record with a store, the fresh read without one.
                    var (items, all) = await Task.Run(() =>
                    {
                        var (read, reset) = feed.Read();
                        var fresh = store is null ? read : store.Merge(read);
                        store?.WriteText(title, project, who);
                        return (fresh, reset ? (store is null ? read : (IReadOnlyList<ChatItem>)[.. store.Items]) : null);
                    });
                    if (all is not null) { _replay = new ChatReplay(); _replay.Add(all); Each(v => v.Items(all, reset: true)); }
                    PushItems(items);
                    if (items.Count > 0) PushState();
                    // What the transcript says about delivery is the only proof a queued message
                    // went through: the hook can say nothing about a tool that isn't exclusive.
                    var changed = false;
                    foreach (var item in items)
                        if (item.Kind == ChatKind.User)
                            changed |= Queue.Delivered(item.Text, item.Files?.Count ?? 0);
                    if (changed) PushQueue();
                    // Past the process's: the dropped one never writes in again — and a session
                    // that drops before its file exists leaves the cursor where it is.
                    if (_pendingFeeds.Count > 0 && _feed == feed)
                    {
                        _feed = _pendingFeeds.Dequeue();
                        _readAgain = true;
                    }
                } while (_readAgain);
            }
            catch (Exception e) { Errors.Log("conversa", e); }
        }
        finally { _reading = false; }
    }


    // Latest observed state, for clients that connect late — otherwise an open chat would stay
    // on "Starting" until the next event. Also held for panes that open mid-session: their chat
    // is a blank wallpaper until a state reaches them.
    private void PushState()
    {
        var (state, reason, reading, agent) = StateArgs();
        Each(v => v.State(state, reason, reading, agent));
    }

    private (string state, string reason, string reading, string agent) StateArgs()
    {
        // Why the interface isn't letting the session write: held until it's ready, asking,
        // dead. Claude's own wait — a question, a plan to approve — is a session ANSWERING,
        // and says so; the terminal is still there, over the chat or under the hold.
        var state = !Alive && Pty == null && _started ? "encerrada"
            : Alive && !_ready && PendingChat != null ? "abrindo"
            : Status switch { SessionStatus.Trabalhando => "trabalhando", SessionStatus.Aguardando => "aguardando", SessionStatus.Concluida => "concluida", _ => "pronta" };
        // No reading text during a pass, so panes aren't shown a half-merged last answer.
        var reading = _reading ? null
            : _feed?.Items.LastOrDefault(i => i.Kind == ChatKind.Assistant && i.Status is null)?.Text;
        // Which agent speaks here: "Claude" when none was picked, so the chat never has to guess.
        return (state, Status == SessionStatus.Aguardando ? Reason.ToString() : null, reading, Agent ?? "Claude");
    }


    /// The Claude process, null while the session is down (right after a switch, until the new
    /// one is staged). Kept here so queued settings imports have somewhere to land.
    public PseudoConsole Pty { get; private set; }
    /// The preferred name, or null when the session still follows its transcript.
    public string CustomTitle { get; private set; }
    public string Title
    {
        get => _title;
        private set { if (_title != value) { _title = value; Changed(nameof(Title)); } }
    }
    public bool Alive
    {
        get => _alive;
        private set { if (_alive != value) { _alive = value; Changed(nameof(Alive)); } }
    }
    // What the session is waiting on, and why.
    public SessionStatus Status => _state.Status;
    public WaitReason Reason => _state.Reason;
    /// The sentence for the badge and the ⊞ buttons; null while the session is working.
    public string ReasonText => Status != SessionStatus.Aguardando ? null : Reason switch
    {
        WaitReason.Permissao => "pede permissão", WaitReason.Pergunta => "fez uma pergunta",
        WaitReason.Plano => "plano para aprovar", WaitReason.Informacao => "pede uma informação",
        _ => "aguarda você",
    };
    public UsageSnapshot Usage
    {
        get => _usage;
        private set { _usage = value; Changed(nameof(Usage)); }
    }
    /// What the session has done and what it's handed over, from sub-agentd's rulebook. The
    /// chat's header reads it, and the takeover hands the work on to the new account.
    public SessionWork Work { get; }
    public event Action WorkChanged;

    /// The name the header gives the session: the agent assigned at launch, "Claude" once the
    /// session delegates, and null when there's no one to name.
    public string HeaderName => Agent ?? (Work.Delegated ? "Claude" : null);

    /// Whether the header lists who is at work.
    public bool ShowsActors => Agent != null || Work.Delegated;

    // Rows that change tell the pane to draw them again; what doesn't change is not pushed.
    private void RefreshActors(bool force = false)
    {
        IReadOnlyList<Actor> actors = ShowsActors ? Work.Actors(Status) : Array.Empty<Actor>();
        var rows = actors
            .Select(a => new ActorRow(a.Name ?? HeaderName ?? "Claude", a.Task, a.Acting, a.Name != null))
            .ToList();
        // Rows are records compared by value; unchanged rows raise nothing unless a rename or drop
        // forces the header to redraw.
        if (force || !rows.SequenceEqual(Actors))
        {
            Actors = rows;
            Changed(nameof(Actors));
        }
        if (force)
        {
            Changed(nameof(HeaderName));
            Changed(nameof(ShowsActors));
        }
    }

    private void WorkUpdated()
    {
        var delegated = Work.Delegated;
        // Crossing into or out of delegation changes the header name, so that crossing forces the
        // refresh.
        RefreshActors(force: delegated != _delegated);
        _delegated = delegated;
        // WorkChanged fires only when Work's version moved, not on every hook.
        if (Work.Version == _seenVersion) return;
        _seenVersion = Work.Version;
        WorkChanged?.Invoke();
    }

    /// Prepends what an older session did, so a takeover carries the work before it.
    public void MergeHistory(SessionWork older)
    {
        Work.MergeHistory(older);
        WorkUpdated();
    }

    public event Action<SessionTab> ProcessExited;

    // An Escape while Claude works or waits: if no event follows within a moment, the turn was
    // interrupted and the state says so.
    private void WatchInterrupt()
    {
        if (Status is not (SessionStatus.Trabalhando or SessionStatus.Aguardando)) return;
        // The event count at the Escape; any event within two seconds proves the turn went on and
        // the interrupt is ignored.
        var seen = _state.EventCount;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_state.EventCount != seen) return;
            var before = (Status, Reason);
            _state.Interrupted(DateTime.UtcNow);
            Work.Interrupted();
            if ((Status, Reason) != before) StateChanged();
            WorkUpdated();
        };
        timer.Start();
    }

    private void StateChanged()
    {
        Changed(nameof(Status));
        Changed(nameof(Reason));
        Changed(nameof(ReasonText));
        PushState();
        CheckQueueLater();
        if (WantsChat) RefreshChat();
    }

    /// A hook event for this session.
    public void Apply(HookEvent e)
    {
        var before = (Status, Reason);
        _state.Apply(e, DateTime.UtcNow);
        Work.Apply(e);
        if ((Status, Reason) != before) StateChanged();
        WorkUpdated();
    }

    public void SetUsage(UsageSnapshot u) => Usage = u;

    /// A blank name goes back to following the transcript.
    public void Rename(string custom)
    {
        // Blank or whitespace clears the custom name; the title keeps its last value until the
        // transcript sets one again.
        CustomTitle = string.IsNullOrWhiteSpace(custom) ? null : custom.Trim();
        if (CustomTitle != null) Title = CustomTitle;
    }

    public void SetTranscriptTitle(string title)
    {
        if (CustomTitle == null) Title = title;
    }

    /// Carries on in another account: the same session, a new process.
    public void SwitchAccount(Account account, string claudeExe, string settingsFile, bool resume,
        bool midTurn, AgentArgs agent, LaunchExtras extras)
    {
        // Built with the tab's latest ClaudeSession and the new account's folder, before the
        // fields change.
        var spec = ClaudeCommand.Build(new SessionLaunch(ProjectDir, ClaudeSession, resume, account.Pasta,
            settingsFile, agent, extras, SessionId), claudeExe);
        View.WriteNotice("— continuando na conta " + account.Nome + " —");
        Account = account.Nome;
        ConfigDir = account.Pasta;
        LimitNoticeShown = false;
        Usage = null;
        Guard.Swapped(DateTimeOffset.Now, midTurn);
        Launch(spec);
        Changed(nameof(Account));
    }

    /// The account the session was saved with is gone; another one takes its place.
    public void Rebind(Account account)
    {
        View.WriteNotice($"— a conta {Account} não está disponível; usando {account.Nome} —");
        Account = account.Nome;
        ConfigDir = account.Pasta;
        Usage = null;
        Changed(nameof(Account));
    }

    public void Start(string claudeExe, bool resume, string settingsFile, AgentArgs agent, LaunchExtras extras) =>
        Launch(ClaudeCommand.Build(new SessionLaunch(ProjectDir, ClaudeSession, resume, ConfigDir,
            settingsFile, agent, extras, SessionId), claudeExe));

    private void Launch(ProcessSpec spec)
    {
        // A switch starts the new process before the old one has exited; disposing first means the
        // old exit handler finds Pty changed and does nothing.
        Pty?.Dispose();
        var (cols, rows) = View.Size;
        var pty = PseudoConsole.Start(spec, ProjectDir, cols, rows);
        View.Attach(pty);
        _ready = false;
        ClearStartup();
        var watch = new StartupWatch(ProjectDir);
        _watch = watch;
        pty.Output += data =>
        {
            // A watch that was replaced or dropped reads nothing more.
            if (Volatile.Read(ref _watch) != watch) return;
            StartupPrompt found;
            // Output chunks can overlap across threads; the lock keeps one Feed at a time on the
            // watch's buffer.
            lock (watch) found = watch.Feed(Encoding.UTF8.GetString(data));
            // The prompt is shown on the dispatcher with the console it came from, and ShowStartup
            // drops it if that console has since been replaced or the session became ready.
            if (found is not null) View.Dispatcher.BeginInvoke(() => ShowStartup(pty, found));
        };
        pty.Exited += _ => View.Dispatcher.BeginInvoke(() =>
        {
            // An exit from a console that a switch already replaced must not tear down the new
            // process.
            if (Pty != pty) return;
            View.Detach();
            pty.Dispose();
            Pty = null;
            Alive = false;
            ReleaseAsk();
            _watch = null;
            ClearStartup();
            ClearQueue();
            PushState();
            Work.Ended();
            WorkUpdated();
            ProcessExited?.Invoke(this);
        });
        Pty = pty;
        Alive = true;
        _started = true;
        PushState();
    }

    public void Dispose() => End();

    /// Closes the tab's views and ends the process, waiting up to the timeout (ten seconds by default).
    public Task End(TimeSpan? timeout = null)
    {
        // Question, startup watch and queue timer stop first, so nothing reacts to the views
        // closing; Pty is cleared before ending so the exit handler sees a different console and
        // skips its teardown.
        ReleaseAsk();
        _watch = null;
        _queueCheck?.Stop();
        View.Close();
        Chat.Close();
        var pty = Pty;
        Pty = null;
        Alive = false;
        // With no process the returned task is already complete.
        return pty?.EndAsync(timeout ?? TimeSpan.FromSeconds(10)) ?? Task.CompletedTask;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Changed([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
