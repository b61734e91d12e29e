namespace Estaleiro.Core.Claude;

/// One launch of a session: where it runs, which session it is, and what it is
/// started with.
public sealed record SessionLaunch(
    string WorkingDir,
    Guid SessionId,
    bool Resume,
    string ConfigDir,
    string? SettingsFile = null,
    Agents.AgentArgs? Agent = null,
    LaunchExtras? Extras = null,
    /// The workspace tab the session belongs to, or null when there is none.
    Guid? Tab = null);

/// Things a launch needs that are not in the tab. The caller resolves them and
/// hands the result over.
public sealed record LaunchExtras(
    /// The browser endpoint for this launch.
    string BrowserEndpoint,
    /// The plugin directory to load this launch, or null for none.
    string? PluginDir,
    /// Secret values for this launch, or null for none.
    IReadOnlyDictionary<string, string>? Secrets = null);
