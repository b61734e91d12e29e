/*
 * Keeps every session tab of the app: it opens, resumes, restores and closes tabs, starts a claude
 * process for each through AccountRuntime, and saves the tab list to a JSON state store. Hook
 * events and status lines arrive from a CollectorServer and are moved to the UI dispatcher, where
 * OnHook and OnStatusLine update the tab, mark it ready, send held chat text and swap accounts
 * when a limit is hit. Chat input reaches the terminal through SendFromChat and Type, which paste
 * the text and then press Enter. Three dispatcher timers refresh titles, retry swaps on idle tabs
 * and poll chats, and DisposeAll stops them before ending the tabs.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Estaleiro.Accounts;
using Estaleiro.Browser;
using Estaleiro.Core.Accounts;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Browser;
using Estaleiro.Core.Claude;
using Estaleiro.Core.Collector;
using Estaleiro.Core.Maps;
using Estaleiro.Core.Printers;
using Estaleiro.Core.Projects;
using Estaleiro.Core.Secrets;
using Estaleiro.Core.Sessions;
using Estaleiro.Core.State;
using Estaleiro.Core.Usage;
using Estaleiro.Core.WhatsApp;
using Estaleiro.Maps;
using Estaleiro.Settings;
using Estaleiro.WhatsApp;
using PowerClaude;

namespace Estaleiro.Sessions;

/// Every open tab, the one that is shown and what is saved between runs. Rotation and limits
/// live in AccountRuntime; this class owns terminals and hooks.
public sealed class SessionManager
{
	/// <summary>
	/// Looks up transcript titles on a pool thread, then applies them back on the UI thread. The
	/// 5-second timer can fire again before Task.Run returns, so _refreshing drops any tick that
	/// lands while a lookup is still awaited.
	/// </summary>
	public async void RefreshTitles()
	{
		if (_refreshing)
			return;
		_refreshing = true;
		try
		{
			// Tab, id and folder are copied here on the UI thread, so the pool thread never reads
			// the ObservableCollection.
			var tabs = Tabs.Where(t => t.CustomTitle == null).Select(t => (t, t.SessionId, t.ProjectDir)).ToList();
			var titles = await Task.Run(() => tabs.Select(x => (x.t, Title: Transcripts.TitleOf(x.SessionId, x.ProjectDir))).ToList());
			// A tab closed during the lookup is skipped, and an Untitled result leaves the current
			// title in place.
			foreach (var (tab, title) in titles)
				if (title != TranscriptIndex.Untitled && Tabs.Contains(tab))
					tab.SetTranscriptTitle(title);
		}
		finally { _refreshing = false; }
	}
	readonly JsonStore<AppState> _state;
	readonly DispatcherTimer _titles;
	readonly DispatcherTimer _idleSwaps;
	readonly DispatcherTimer _chatPoll;
	readonly Dispatcher _ui;
	readonly CollectorServer _collector;
	readonly StatusLineRelay _relay;
	readonly JsonStore<AppSettings> _settings;
	readonly CdpProxy _browserProxy;
	/// <summary>
	/// Project folder per tab id. Open fills it and Close removes it. Login tabs never get an
	/// entry. SessionStartReply reads it, and the collector calls that callback directly, without
	/// the dispatcher hop that Hook gets.
	/// </summary>
	readonly ConcurrentDictionary<Guid, string> _tabProjects = new();
	/// <summary>
	/// Built once in the constructor with the proxy endpoint and the plugin folder. ExtrasFor
	/// copies it for each launch and adds the secrets.
	/// </summary>
	readonly LaunchExtras _browserExtras;
	/// <summary>
	/// True while RestoreAll reopens saved tabs. Save and Select then return early, so the snapshot
	/// being restored is not overwritten.
	/// </summary>
	bool _restoring;
	bool _refreshing;

	/// <summary>
	/// Must be constructed on the UI thread: Dispatcher.CurrentDispatcher becomes _ui, and every
	/// later BeginInvoke, InvokeAsync and timer targets it.
	/// </summary>
	public SessionManager(TranscriptIndex transcripts, string? claudeExe, JsonStore<AppSettings> settings)
	{
		_state = new JsonStore<AppState>(AppPaths.State);
		_ui = Dispatcher.CurrentDispatcher;
		Secrets = new SecretStore(Path.Combine(AppPaths.Root, "segredos.dat"));
		WhatsApp = new WhatsAppContacts(Path.Combine(AppPaths.Root, "whatsapp", "contatos.json"));
		WhatsAppPage = new WhatsAppHost(Dispatcher.CurrentDispatcher);
		Printers = new BambuMonitor();
		Tabs = [];
		Live = [];
		Personas = new PersonaStore(AppPaths.Personas);
		Transcripts = transcripts;
		ClaudeExe = claudeExe;
		_settings = settings;
		_collector = new CollectorServer(OnStatusLine);
		// Hook events are posted to the dispatcher, so OnHook only runs on the UI thread and may
		// touch Tabs freely.
		_collector.Hook += (tab, ev) => _ui.BeginInvoke(() => OnHook(tab, ev));
		_collector.Start(7340);
		Browser = new BrowserHost(_ui);
		_browserProxy = new CdpProxy(Browser);
		_browserProxy.Failed += (where, e) => Errors.Log(where, e);
		_browserProxy.Start(9229);
		WhatsAppPage.MessageTitle = () => _settings.Read().WhatsAppTitulo;
		var prompt = new SecretsPrompt(_ui, id => id is { } i ? Find(i)?.Title : null);
		// Secrets, messaging, printer and central tools are nested into one handler, which the
		// collector calls for MCP requests.
		var secretsMcp = new SecretsMcp(Secrets, prompt, new McpToolSet(new WhatsAppMcp(WhatsApp,
			(to, text, ct) => WhatsAppPage.SendAsync(to, text, ct), prompt,
			() => _settings.Read().WhatsAppTitulo), new McpToolSet(
			new PrintersMcp(() => [.. _settings.Read().Impressoras.Select(p => (p, Printers.StateOf(p.Id)))]),
			new CentralMcp(ProjectRoots, DeliverAsync, CreateProjectAsync))));
		_collector.Mcp = secretsMcp.HandleAsync;
		Printers.Failed += (where, e) => Errors.Log(where, e);
		Printers.Event += (printer, e) => _ = NotifyPrintAsync(printer, e);
		Printers.Configure(_settings.Read().Impressoras);
		Maps = new MapService(_ui, () => _settings.Read().MapaDosProjetos);
		// Unlike Hook, these two callbacks are not posted to the dispatcher; they run on the
		// collector's side.
		_collector.HookReply = SessionStartReply;
		_collector.Question = AskInChat;
		// The plugin copy gets its tokens replaced with the proxy endpoint, the collector URL and
		// key, and the data root with forward slashes. If PluginDir fails, the plugin folder here
		// is null.
		_browserExtras = new LaunchExtras(_browserProxy.Endpoint, PluginDir(new Dictionary<string, string>
		{
			[BrowserPlugin.Token] = _browserProxy.Endpoint,
			["{{COLETOR}}"] = $"http://127.0.0.1:{_collector.Port}",
			["{{CHAVE}}"] = _collector.Key,
			[BrowserPlugin.DataToken] = AppPaths.Root.Replace('\\', '/'),
		}), null);
		_ = Task.Run(StartDevBrowserDaemon); // Warm it up, so the first Claude call does not wait for Chrome to boot.
		Accounts = new AccountRuntime(settings, _state, _collector.Port, _collector.Key);
		Accounts.Changed += () => UsageChanged?.Invoke();
		string userSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
		_relay = new StatusLineRelay(StatusLineRelay.UserCommandFrom(userSettings), StatusLineRelay.LocateBash(), TimeSpan.FromMilliseconds(1500));
		// Three Background-priority timers on _ui: titles every 5 s, idle swaps every 2 s and chat
		// polling every 700 ms.
		_titles = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) => RefreshTitles(), _ui);
		_titles.Start();
		_idleSwaps = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => SwapIdleTab(), _ui);
		_idleSwaps.Start();
		_chatPoll = new DispatcherTimer(TimeSpan.FromMilliseconds(700), DispatcherPriority.Background, (_, _) =>
		{
			foreach (var t in Tabs) if (t.WantsChat) t.RefreshChat();
		}, _ui);
		_chatPoll.Start();
		// The drag-and-drop folder; a file would have to be removed while Claude reads it, so the date is the rule instead.
		_ = Task.Run(() => Attachments.Prune(Estaleiro.Terminal.ChatView.AttachDir, DateTimeOffset.Now, TimeSpan.FromDays(30)));
	}
	public event Action<string, string>? FileTouched;

	/// <summary>
	/// Answers only SessionStart, and only for tabs in _tabProjects; every other case returns null.
	/// Project-map context comes first, and only when MapaDosProjetos is on and a summary exists.
	/// The chat log context is always added, and the parts are joined by a blank line. Example: map
	/// on with a summary gives two parts separated by "\n\n"; map off gives the chat log part
	/// alone.
	/// </summary>
	string SessionStartReply(Guid tabId, HookEvent ev)
	{
		if (ev.Name != "SessionStart" || !_tabProjects.TryGetValue(tabId, out var dir))
			return null!;
		var parts = new List<string>();
		if (_settings.Read().MapaDosProjetos)
		{
			var summary = ProjectMap.ReadSummary(dir);
			if (summary != null)
				parts.Add(ProjectMap.SessionContext(dir, summary, DateTime.UtcNow));
		}
		parts.Add(ChatLog.SessionContext(ChatLog.PathFor(AppPaths.Conversas, tabId)));
		return ProjectMap.SessionStartReply(string.Join("\n\n", parts));
	}

	/// <summary>
	/// Parses the hook's questions, asks them in the tab's chat on the UI thread, then awaits the
	/// answers. An unparsable hook, a closed tab or no answers each yield null. Any exception
	/// except out-of-memory is logged and also yields null.
	/// </summary>
	async Task<string?> AskInChat(Guid tabId, JsonElement hook, CancellationToken gone)
	{
		try
		{
			if (AskQuestions.Parse(hook) is not { } questions)
				return null;
			// InvokeAsync hands back the task that Ask returned, so the answers need a second
			// await.
			var pending = await _ui.InvokeAsync(() => Find(tabId)?.Ask(questions, gone));
			var answers = pending == null ? null : await pending;
			return answers == null ? null : AskQuestions.Reply(hook, questions, answers);
		}
		catch (Exception e) when (e is not OutOfMemoryException) { Errors.Log("pergunta na conversa", e); return null; }
	}

	public BrowserHost Browser { get; }
	public MapService Maps { get; }
	/// <summary>The one settings store, shared with the main, central and settings windows.</summary>
	public JsonStore<AppSettings> Settings => _settings;

	/// <summary>
	/// Locates the browser CLI on every call from PATH and the roaming AppData folder.
	/// </summary>
	public BrowserInfo BrowserInfo() => new(_browserProxy.Endpoint,
		DevBrowser.Locate(Environment.GetEnvironmentVariable("PATH"), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
		BrowserHost.DataDir);

	public SecretStore Secrets { get; }
	public WhatsAppContacts WhatsApp { get; }
	public WhatsAppHost WhatsAppPage { get; }
	public BambuMonitor Printers { get; }

	/// <summary>
	/// Failure events are dropped when the printer's AvisarFalha is off; other outcomes are always
	/// sent. Contacts load once per event. Each name in Avisar is used only when it matches exactly
	/// one contact, so zero or several matches are skipped. Sends run one after another, and a send
	/// not reported as sent is logged while the loop goes on.
	/// </summary>
	async Task NotifyPrintAsync(Impressora printer, PrintEvent e)
	{
		if (e.Resultado == PrintOutcome.Falhou && !printer.AvisarFalha)
			return;
		IReadOnlyList<WhatsAppContact> recipients;
		try { recipients = WhatsApp.Load(); }
		catch (Exception x) when (x is IOException or UnauthorizedAccessException or JsonException) { Errors.Log("impressoras (aviso)", x); return; }
		var text = PrinterWatch.Notice(printer.Nome, e);
		foreach (var name in printer.Avisar)
		{
			var matches = WhatsAppMcp.Find(recipients, name);
			if (matches is not { Count: 1 })
				continue;
			var to = matches[0];
			var r = await WhatsAppPage.SendAsync(to, text);
			if (!WhatsAppSend.Describe(r).Sent)
				Errors.Log("impressoras (aviso)", new InvalidOperationException($"{printer.Nome} → {to.Nome}: {r}"));
		}
	}

	/// <summary>
	/// If the secrets cannot be read or decrypted, the tab shows a notice and launches with the
	/// shared extras, without secrets.
	/// </summary>
	LaunchExtras ExtrasFor(SessionTab tab)
	{
		try
		{
			return _browserExtras with { Secrets = Secrets.All() };
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
		{
			Errors.Log("segredos", e);
			tab.View.WriteNotice("Não consegui ler os segredos do Estaleiro; a sessão abre sem eles.");
			return _browserExtras;
		}
	}

	/// <summary>
	/// Copies the plugin folder from the app directory into the data root, replacing the tokens. IO
	/// and access errors are logged and give null.
	/// </summary>
	static string? PluginDir(IReadOnlyDictionary<string, string> tokens)
	{
		try
		{
			return BrowserPlugin.Prepare(Path.Combine(AppContext.BaseDirectory, "plugin"), Path.Combine(AppPaths.Root, "plugin"), tokens);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Errors.Log("plugin do Estaleiro", e);
			return null;
		}
	}

	/// <summary>
	/// Runs the CLI's status command with no window and waits at most 30 s. If the CLI is not
	/// found, nothing happens. Start and exit errors are only logged.
	/// </summary>
	static void StartDevBrowserDaemon()
	{
		var cli = DevBrowser.Locate(Environment.GetEnvironmentVariable("PATH"), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
		if (cli == null)
			return;
		try
		{
			var (file, args) = DevBrowser.StatusCommand(cli);
			using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true });
			process?.WaitForExit(30000);
		}
		catch (Exception e) when (e is Win32Exception or InvalidOperationException)
		{
			Errors.Log("dev-browser", e);
		}
	}

	public TranscriptIndex Transcripts { get; }
	public string? ClaudeExe { get; }
	public AccountRuntime Accounts { get; }
	public ObservableCollection<SessionTab> Tabs { get; }
	public ObservableCollection<SessionTab> Live { get; }
	public event Action? Changed;
	public static string GlobalAgentsDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "agents");
	public event Action? ActorsChanged;
	public event Action? UsageChanged;

	/// <summary>
	/// Matches only a tab's own id. FindSession also searches the ids the tab has followed since.
	/// </summary>
	SessionTab? Find(Guid id) => Tabs.FirstOrDefault(t => t.SessionId == id);
	/// <summary>The tab by its own id or by any Claude session it has been (what Farol sends with --focus).</summary>
	public SessionTab? FindSession(Guid id) => Find(id) ?? Tabs.FirstOrDefault(t => t.Sessions.Contains(id));

	/// <summary>
	/// Rotate may return null, and then the active account is used. The tab starts untitled, and an
	/// agent with Persona scope marks it as a persona tab.
	/// </summary>
	public SessionTab New(string projectDir, AgentEntry? agent = null, bool background = false)
	{
		var account = Accounts.Rotate() ?? Accounts.Active;
		var tab = new SessionTab(Guid.NewGuid(), projectDir, account, TranscriptIndex.Untitled, null, agent?.Def.Name,
			agent?.Scope == AgentScope.Persona) { Background = background };
		return Open(tab, false);
	}
	/// <summary>
	/// Returns the dock roots followed by the extra locations, deduplicated without regard to case;
	/// the first spelling is kept. Example: "C:\A" and "c:\a" leave only "C:\A".
	/// </summary>
	public IReadOnlyList<string> ProjectRoots()
	{
		return DocaRoots.Read(DocaRoots.DefaultPath)
			.Concat(_settings.Read().LocaisExtras).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
	}

	public event Action? ProjectsChanged;

	/// <summary>
	/// There is at most one Central tab; an existing one is returned as is. The new one starts in
	/// the common parent of the roots, else the first root, else the user profile.
	/// </summary>
	public SessionTab OpenCentral(bool background = false)
	{
		var tab = Tabs.FirstOrDefault(t => CentralPersona.Is(t.Agent, t.IsPersona));
		if (tab != null)
			return tab;
		var roots = ProjectRoots();
		var start = Teams.CommonParent(roots) ?? roots.FirstOrDefault() ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var entry = new AgentEntry(CentralPersona.Ensure(Personas), AgentScope.Persona, Personas.FileOf(CentralPersona.Name));
		return New(start, entry, background);
	}

	/// <summary>
	/// Runs on the UI thread and only accepts agents of Projeto scope, matched by name without
	/// regard to case. The request is queued and held in a background tab, and Ready types it once
	/// the process is up. It returns a label such as "tester · app", and exceptions reach the
	/// caller through the Task.
	/// </summary>
	Task<string> DeliverAsync(string teamDir, string agent, string request) => _ui.InvokeAsync(() =>
	{
		if (ClaudeExe == null)
			throw new InvalidOperationException("O claude não foi encontrado neste PC; não dá para abrir a equipe.");
		var entry = AgentsFor(teamDir).FirstOrDefault(a => a.Scope == AgentScope.Projeto && string.Equals(a.Def.Name, agent, StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException($"O agente {agent} não existe na equipe de {teamDir}.");
		var tab = New(teamDir, entry, background: true);
		tab.Enqueue(request, 0, QueueReason.Spera);
		tab.HoldChat(request);
		return agent + " · " + Path.GetFileName(teamDir);
	}).Task;

	/// Creates a project for the agent. The folder is trusted so Claude does not ask, then the project tree changes.
	async Task<string> CreateProjectAsync(string parent, string name)
	{
		// InvokeAsync with an async lambda yields a task of a task, hence the double await.
		return await await _ui.InvokeAsync(async () =>
		{
			// A missing parent is made only as a new folder beside the existing roots; it then becomes a root itself.
			if (!Directory.Exists(parent) && Teams.CommonParent(ProjectRoots()) is { } root
				&& string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(parent)), root, StringComparison.OrdinalIgnoreCase))
			{
				Directory.CreateDirectory(parent);
				_settings.Update(s =>
				{
					if (!s.LocaisExtras.Contains(parent, StringComparer.OrdinalIgnoreCase))
						s.LocaisExtras.Add(parent);
				});
			}
			// The project is created off the UI thread. An error or a null path throws with the
			// error text.
			var result = await Task.Run(() => NewProject.Create(parent, name, null));
			if (result.Error != null || result.Path == null)
				throw new InvalidOperationException(result.Error);
			var created = result.Path;
			// The new folder is trusted in the default account's claude JSON before the project
			// tree is told to refresh.
			await Task.Run(() => ClaudeJson.Trust(ClaudeJson.PathFor(Account.Default()), created));
			ProjectsChanged?.Invoke();
			// The marker is appended when the git step did not succeed.
			return result.GitOk ? created : created + CentralMcp.NoGitMarker;
		});
	}

	public PersonaStore Personas { get; }

	public IReadOnlyList<AgentEntry> AgentsFor(string projectDir) =>
		AgentCatalog.For(projectDir, GlobalAgentsDir, Personas, _settings.Read().Personas);

	/// User rules for which persona attends which project.
	public void UpdateLinks(Action<Dictionary<string, List<string>>> change) => _settings.Update(s =>
	{
		// The links are copied with a case-insensitive comparer, so the change sees keys without
		// regard to case, and the copy replaces the whole map.
		var links = new Dictionary<string, List<string>>(s.Personas, StringComparer.OrdinalIgnoreCase);
		change(links);
		s.Personas = links;
	});

	/// <summary>
	/// Matching is case-insensitive and only touches persona tabs. Save follows because the agent
	/// name is stored per tab.
	/// </summary>
	public void RenamePersona(string from, string to)
	{
		foreach (var tab in Tabs.Where(t => t.IsPersona && string.Equals(t.Agent, from, StringComparison.OrdinalIgnoreCase)))
			tab.RenameAgent(to);
		Save();
	}

	/// <summary>
	/// No agent gives null; a subagent gets subagent args; a persona that still exists gets its
	/// args and folder. A deleted persona is dropped from the tab and saved, and null lets the
	/// launch go on without it.
	/// </summary>
	AgentArgs? AgentArgsFor(SessionTab tab)
	{
		var name = tab.Agent;
		if (name == null)
			return null;
		if (!tab.IsPersona)
			return AgentArgs.Subagent(name);
		if (Personas.Find(name) is { } persona)
			return AgentArgs.Persona(persona, Personas.Dir(name));
		tab.View.WriteNotice($"A persona {name} não existe mais; a sessão segue sem ela.");
		tab.DropAgent();
		Save();
		return null;
	}

	/// <summary>
	/// An already open tab with this id is returned as is. Otherwise the tab opens in resume mode
	/// with its transcript title.
	/// </summary>
	public SessionTab Resume(Guid id, string projectDir, string? customTitle = null)
	{
		var existing = Find(id);
		if (existing != null)
			return existing;
		var account = Accounts.Rotate() ?? Accounts.Active;
		return Open(new SessionTab(id, projectDir, account, Transcripts.TitleOf(id, projectDir), customTitle), true);
	}

	/// `claude /login` in a normal tab without sending a message. Login tabs are not saved.
	public SessionTab OpenLogin(Account account)
	{
		var title = "Entrar na conta " + account.Nome;
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var tab = Open(new SessionTab(Guid.NewGuid(), home, account, title, title) { IsLogin = true }, false);
		tab.View.WriteNotice($"Digite /login e entre com a conta {account.Nome}. Depois feche esta aba.");
		return tab;
	}

	/// <summary>
	/// Wires the chat events, registers the tab and starts it in the background. It returns right
	/// away, before WebView initialisation or launch has finished.
	/// </summary>
	SessionTab Open(SessionTab tab, bool resume)
	{
		tab.ConnectChat(Path.Combine(Transcripts.ProjectsDir, TranscriptIndex.EncodeDir(tab.ProjectDir)),
			tab.IsLogin ? SessionView.Terminal : _settings.Read().AbrirEm);
		tab.ChatSend += (message, text, files) => SendFromChat(tab, message, text, files);
		// Interrupt sends a single ESC byte to the process.
		tab.ChatInterrupt += () => tab.Pty?.Write(new[] { (byte)0x1b });
		tab.ChatWantTerminal += () => tab.SetMode(SessionView.Terminal);
		tab.ChatOpenLink += OpenLink;
		tab.ChatCommands = () => SlashCommands.For(tab.ProjectDir, tab.ConfigDir,
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"), _browserExtras.PluginDir);
		Tabs.Add(tab);
		if (!tab.IsLogin)
			_tabProjects[tab.SessionId] = tab.ProjectDir;
		if (!tab.IsLogin && !CentralPersona.Is(tab.Agent, tab.IsPersona)) // Not the Central, which serves many folders.
			Maps.Ensure(tab.ProjectDir, false);
		// Title, account and session changes are persisted; alive and status changes rebuild Live;
		// actor changes are only forwarded.
		tab.PropertyChanged += (_, e) =>
		{
			switch (e.PropertyName)
			{
				case nameof(SessionTab.Title):
				case nameof(SessionTab.Account):
				case nameof(SessionTab.Sessions):
					Save();
					break;
				case nameof(SessionTab.Alive):
				case nameof(SessionTab.Status):
					RefreshLive();
					break;
				case nameof(SessionTab.Actors):
					ActorsChanged?.Invoke();
					break;
			}
		};
		// With no process running, a line containing Enter relaunches in resume mode after
		// cancelling any pending continue.
		tab.View.InputWithoutProcess += text =>
		{
			if (text.Contains('\r') && ClaudeExe != null)
			{
				tab.Guard.CancelContinue();
				Launch(tab, true);
			}
		};
		tab.ProcessExited += t => t.View.WriteNotice("Sessão encerrada. Enter reabre.");
		_ = StartAsync(tab, resume);
		if (resume) // Tab still opens before the file is read.
			_ = LoadHistoryAsync(tab);
		// Saves right away so the new tab survives a restart; this is skipped during RestoreAll.
		Save();
		return tab;
	}

	/// <summary>
	/// The transcript is read on a pool thread. The result is dropped if the tab was closed
	/// meanwhile, and every error is logged.
	/// </summary>
	async Task LoadHistoryAsync(SessionTab tab)
	{
		try
		{
			var dir = Transcripts.ProjectsDir;
			var work = await Task.Run(() => TranscriptWork.Read(dir, tab.SessionId, tab.ProjectDir));
			if (Tabs.Contains(tab))
				tab.MergeHistory(work);
		}
		catch (Exception e) { Errors.Log("Histórico da sessão", e); }
	}

	/// <summary>
	/// A WebView failure is logged and the tab stays without a process. A tab closed during
	/// initialisation stops here, and a missing claude only shows a notice.
	/// </summary>
	async Task StartAsync(SessionTab tab, bool resume)
	{
		try { await tab.View.InitializeAsync(); }
		catch (Exception e) { Errors.Log("WebView2", e); return; }
		if (!Tabs.Contains(tab))
			return;
		tab.View.SetTheme(FarolLook.Light);
		tab.View.SetWallpaper(_settings.Read().PapelDeParede);
		tab.Chat.SetTheme(FarolLook.Light);
		tab.Chat.SetWallpaper(_settings.Read().PapelDeParede);
		if (ClaudeExe == null)
		{
			tab.View.WriteNotice("Não achei o claude. Instale o Claude Code ou confira o PATH.");
			return;
		}
		Launch(tab, resume);
	}

	/// <summary>
	/// Whether any other alive tab runs on the same account, compared without regard to case. The
	/// tab being launched is excluded.
	/// </summary>
	bool HasLiveProcess(string account, SessionTab? except = null)
		=> Tabs.Any(t => !ReferenceEquals(t, except) && t.Alive
			&& string.Equals(t.Account, account, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Resume is kept only if the transcript still exists; otherwise a fresh session starts. Login
	/// tabs need their own account to still exist. Other tabs may be resolved to a different
	/// account, and the tab is then rebound to it. Any launch exception becomes a notice in the
	/// tab.
	/// </summary>
	void Launch(SessionTab tab, bool resume)
	{
		resume = resume && Transcripts.Exists(tab.ClaudeSession, tab.ProjectDir);
		try
		{
			Account account;
			if (tab.IsLogin)
			{
				if (Rotation.ForLogin(Accounts.Accounts, tab.Account) is not { } loginAccount)
				{
					tab.View.WriteNotice($"A conta {tab.Account} não existe mais. Feche esta aba.");
					return;
				}
				account = loginAccount;
			}
			else
			{
				account = Accounts.ResolveForTab(tab.Account);
			}

			if (!string.Equals(account.Nome, tab.Account, StringComparison.OrdinalIgnoreCase))
				tab.Rebind(account);
			// PrepareForLaunch is told whether another process already runs on this account.
			var settingsFile = Accounts.PrepareForLaunch(account, HasLiveProcess(account.Nome, tab));
			tab.Start(ClaudeExe!, resume, settingsFile, AgentArgsFor(tab), ExtrasFor(tab));
		}
		catch (Exception e)
		{
			tab.View.WriteNotice($"Não consegui abrir o claude: {e.Message}");
		}
	}
	/// <summary>
	/// The order matters. The event is applied first, then the session id is followed, chat and map
	/// refreshed and files reported. SessionStart marks the tab ready before the continue guard and
	/// submit tracking run. Account swaps come last.
	/// </summary>
	void OnHook(Guid tabId, HookEvent ev)
	{
		var tab = Find(tabId);
		if (tab == null)
			return;
		tab.Apply(ev);
		if (ev.Name == "SessionStart" && ev.SessionId is { } sid)
			tab.FollowSession(sid); // -continue attached and minted a new id.
		if (tab.WantsChat || ev.Name is "Stop" or "SessionStart" or "SessionEnd") // Conversation follows every turn.
			tab.RefreshChat();
		if (ev.Name == "Stop" && !tab.IsLogin && !CentralPersona.Is(tab.Agent, tab.IsPersona))
			Maps.UpdateSoon(tab.ProjectDir);
		if (ev.Name == "PreToolUse" && ev.FilePath is { Length: > 0 } fp)
			FileTouched?.Invoke(tab.ProjectDir, fp);
		if (ev.Name == "SessionStart")
			Ready(tab);
		// The guard decides from the event name and the time whether a deferred "continue" is due.
		if (tab.Guard.TakeContinue(ev.Name, DateTimeOffset.Now))
			SendContinue(tab);
		if (ev.Name == "UserPromptSubmit") // Submit, distinguished from the pane's transient Enter echoes.
			tab.Guard.Submitted();
		// The limit can land mid-turn: the trigger fires as StopFailure and the turn dies,
		// so the normal Stop path never runs and the queued task would sit there forever.
		if (ev.Name == "StopFailure" && tab.LimitHit)
		{
			Accounts.LimitHit(tab.Account);
			TrySwap(tab, midTurn: true);
			return;
		}
		// After a normal Stop, a swap happens only when the status allows it and the account is
		// exhausted.
		if (ev.Name == "Stop" && SwapGuard.ShouldSwapAfterStop(tab.Status) && Accounts.IsExhausted(tab.Account))
			TrySwap(tab, midTurn: false);
	}
	/// Both the SessionStart hook and the status line call this; it also sends what chat typed before the process existed.
	void Ready(SessionTab tab)
	{
		// MarkReady returning false means the tab was already ready, so the second caller does
		// nothing.
		if (!tab.MarkReady())
			return;
		if (tab.PendingChat is not { } pending)
			return;
		tab.PendingChat = null;
		tab.QueueTyped();
		var pty = tab.Pty;
		// The pty is captured, so text held before launch is typed 2 s later only into the same
		// process.
		After(TimeSpan.FromSeconds(2), () => { if (ReferenceEquals(tab.Pty, pty) && pty != null) Type(tab, pending); });
	}

	/// <summary>
	/// Three paths. With no process, the text is held as pending, queued, and the tab relaunches in
	/// resume mode. With a process that is not ready yet, it is queued and held. With a busy tab,
	/// it is queued for the turn and still typed. The Guard sees every input first.
	/// </summary>
	public void SendFromChat(SessionTab tab, string text, string typed, int files)
	{
		tab.Guard.Input(text, DateTimeOffset.Now);
		if (tab.Pty == null)
		{
			if (ClaudeExe == null)
				return;
			tab.PendingChat = text;
			tab.Enqueue(typed, files, QueueReason.Spera);
			tab.Guard.CancelContinue();
			Launch(tab, true);
			return;
		}
		if (!tab.Ready)
		{
			tab.Enqueue(typed, files, QueueReason.Spera);
			tab.HoldChat(text);
			return;
		}
		if (tab.Status == SessionStatus.Trabalhando)
			tab.Enqueue(typed, files, QueueReason.Turno);
		Type(tab, text);
	}
	/// Bracketed paste is how multi-line text enters an editor without each newline behaving
	/// like a submit key. The separate Enter follows shortly after, once the editor has
	/// received the pasted block.
	void Type(SessionTab tab, string text)
	{
		var pty = tab.Pty;
		if (pty == null)
			return;
		// CRLF is turned into LF inside the paste markers, so each line break stays one newline.
		pty.Write(Encoding.UTF8.GetBytes("\x1b[200~" + text.Replace("\r\n", "\n") + "\x1b[201~"));
		// Enter goes 120 ms later, and only if the same process is still attached.
		After(TimeSpan.FromMilliseconds(120), () => { if (ReferenceEquals(tab.Pty, pty)) pty.Write("\r"u8.ToArray()); });
	}

	/// <summary>
	/// One-shot timer on the UI thread. It stops itself before running, so the action runs once.
	/// </summary>
	void After(TimeSpan delay, Action run)
	{
		var timer = new DispatcherTimer(DispatcherPriority.Normal, _ui) { Interval = delay };
		timer.Tick += (_, _) => { timer.Stop(); run(); };
		timer.Start();
	}

	/// <summary>
	/// Only absolute http and https links open, in the app's browser. Failures are logged from a
	/// continuation.
	/// </summary>
	public void OpenLink(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
			return;
		Browser.CreatePageAsync(uri.ToString()).ContinueWith(
			t => { if (t.Exception != null) Errors.Log("conversa (link)", t.Exception); },
			TaskScheduler.Default);
	}

	void SendContinue(SessionTab tab)
	{
		var pty = tab.Pty; // Captured, so a restart in the meantime is left alone.
		After(TimeSpan.FromSeconds(2), () => { if (ReferenceEquals(tab.Pty, pty) && pty != null) Type(tab, "continue"); });
	}
	/// <summary>
	/// Login tabs never swap. When the guard blocks the swap, only a mid-turn swap shows a notice.
	/// When no other account exists, the tab is parked with RetryAt instead of swapping.
	/// </summary>
	void TrySwap(SessionTab tab, bool midTurn)
	{
		if (tab.IsLogin)
			return; // A login terminal is deliberately account-specific.
		if (ClaudeExe == null || !tab.Guard.CanSwap(DateTimeOffset.Now))
		{
			if (midTurn) tab.View.WriteNotice($"A conta {tab.Account} bateu o limite de novo. Espere um pouco antes de continuar.");
			return;
		}
		var next = Accounts.Rotate();
		if (next == null || string.Equals(next.Nome, tab.Account, StringComparison.OrdinalIgnoreCase))
		{
			// No other account is available. Keep the tab parked instead of rotating back; after the
			// next reset the idle sweep starts a fresh session on the account that recovered.
			var now = DateTimeOffset.Now;
			// The retry comes in 5 minutes, or 5 s after the first reset if that is sooner.
			// Example: at 10:00 with a reset at 10:03 the retry is 10:03:05; with a reset at 10:20
			// it stays 10:05.
			var retry = now + TimeSpan.FromMinutes(5);
			if (Accounts.FirstReset() is { } reset && reset > now && reset < retry)
				retry = reset + TimeSpan.FromSeconds(5);
			tab.RetryAt = retry;
			// The all-accounts notice is shown once per tab.
			if (!tab.LimitNoticeShown)
			{
				var when = Accounts.FirstReset() is { } r ? $" A primeira volta às {r.ToLocalTime():HH:mm}." : "";
				tab.View.WriteNotice($"Todas as contas no limite.{when}");
				tab.LimitNoticeShown = true;
			}
			return;
		}
		try
		{
			// A failed swap is logged and reported in the tab; the tab keeps its current account.
			var settingsFile = Accounts.PrepareForLaunch(next, HasLiveProcess(next.Nome, tab));
			tab.SwitchAccount(next, ClaudeExe!, settingsFile,
				Transcripts.Exists(tab.ClaudeSession, tab.ProjectDir), midTurn, AgentArgsFor(tab), ExtrasFor(tab));
		}
		catch (Exception e)
		{
			Errors.Log("troca de conta", e);
			tab.View.WriteNotice($"Não consegui trocar para a conta {next.Nome}: {e.Message}");
		}
	}
	/// <summary>
	/// Takes only the first matching tab, so at most one swap starts per 2-second tick. LimitHit
	/// tells TrySwap whether the swap is mid-turn.
	/// </summary>
	void SwapIdleTab()
	{
		var now = DateTimeOffset.Now;
		var tab = Tabs.FirstOrDefault(t => !t.IsLogin && t.Alive && now >= t.RetryAt
			&& t.Status is SessionStatus.Pronta or SessionStatus.Concluida or SessionStatus.Encerrada
			&& Accounts.IsExhausted(t.Account) && t.Guard.CanSwap(now) && t.Guard.IdleReady(now));
		if (tab != null)
			TrySwap(tab, tab.LimitHit);
	}

	/// <summary>
	/// Usage is parsed on the caller's thread. Tab updates are posted to the UI without waiting,
	/// and the relay renders the user's status line from the raw JSON. The cwd is empty when
	/// missing or not a string.
	/// </summary>
	async Task<string?> OnStatusLine(Guid tabId, string? claudePid, JsonElement json)
	{
		var usage = UsageSnapshot.Parse(json, DateTimeOffset.Now);
		_ui.BeginInvoke(() =>
		{
			var tab = Find(tabId);
			if (tab == null)
				return;
			Ready(tab);
			tab.SetUsage(usage);
			Accounts.Record(tab.Account, usage);
		});
		var cwd = json.TryGetProperty("cwd", out var cwdEl) && cwdEl.ValueKind == JsonValueKind.String ? cwdEl.GetString() : "";
		return await _relay.RenderAsync(json.GetRawText(), claudePid, usage, cwd!);
	}

	void RefreshLive()
	{
		// Waiting tabs come before working ones. OrderBy is stable, so each group keeps its order
		// in Tabs.
		var live = Tabs.Where(t => t.Alive && t.Status is SessionStatus.Trabalhando or SessionStatus.Aguardando)
			.OrderBy(t => t.Status == SessionStatus.Aguardando ? 0 : 1).ToList();
		// An unchanged list raises no event.
		if (live.SequenceEqual(Live))
			return;
		Live.Clear();
		foreach (var tab in live)
			Live.Add(tab);
		Changed?.Invoke();
	}

	public void Close(SessionTab tab)
	{
		// The project mapping is removed first, so a late SessionStart hook for this tab gets null
		// from SessionStartReply.
		_tabProjects.TryRemove(tab.SessionId, out _);
		tab.Dispose();
		Tabs.Remove(tab);
		RefreshLive();
		Save();
	}

	/// <summary>
	/// Restorable keeps only tabs whose folder still exists. The account is found from the stored
	/// config directory, and the title falls back to the transcript when no custom title was saved.
	/// The tabs are saved once at the end.
	/// </summary>
	public void RestoreAll()
	{
		_restoring = true;
		try
		{
			foreach (var prev in Restore.Restorable(_state.Read(), Directory.Exists))
			{
				Open(new SessionTab(prev.SessionId, prev.ProjectDir,
					Accounts.ForConfigDir(prev.ConfigDir), prev.Title ?? Transcripts.TitleOf(prev.SessionId, prev.ProjectDir), prev.Title,
					prev.Agente, prev.Persona, prev.Sessoes), true);
			}
		}
		finally { _restoring = false; }
		Save();
	}

	public Guid? SavedSelection => _state.Read().Selected;

	public void Select(SessionTab? tab)
	{
		if (_restoring) return;
		// Selection changes caused by the restore itself are ignored.
		_state.Update(s => s.Selected = tab?.SessionId);
	}

	public void Save()
	{
		// While restoring, each reopened tab would save a partial list over the snapshot
		// being restored. Login tabs are never saved.
		if (_restoring)
			return;
		// The followed sessions are stored only when there is more than one.
		var tabs = Tabs.Where(t => !t.IsLogin).Select(t => new OpenTab(t.SessionId, t.ProjectDir, t.ConfigDir, t.CustomTitle,
			t.Agent, t.IsPersona, t.Sessions.Count > 1 ? [.. t.Sessions] : null)).ToList();
		_state.Update(s => s.Tabs = tabs);
		Changed?.Invoke();
	}
	public int BusyCount() => Tabs.Count(t => t.Alive && t.Status == SessionStatus.Trabalhando);

	/// <summary>
	/// The timers stop first, so no tick touches tabs that are ending. Tabs end in parallel with 3
	/// s each and a 4 s overall wait. Then the servers are disposed, and account data is saved
	/// last.
	/// </summary>
	public void DisposeAll()
	{
		_titles.Stop();
		_idleSwaps.Stop();
		_chatPoll.Stop();
		Task.WaitAll([.. Tabs.Select(t => t.End(TimeSpan.FromSeconds(3)))], TimeSpan.FromSeconds(4));
		_collector.Dispose();
		_browserProxy.Dispose();
		Printers.Dispose();
		Browser.Dispose();
		Accounts.Save(true);
	}
}
