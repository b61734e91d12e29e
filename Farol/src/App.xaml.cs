using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Farol;

/// <summary>As preferências da barra, gravadas em um JSON no AppData.</summary>
public sealed class Config
{
    public string Side { get; set; } = "top";      // top | bottom | left | right
    public double Pos { get; set; } = 0.5;         // centro ao longo do lado, 0..1
    public string? Screen { get; set; }            // DeviceName; null = tela do cursor
    public string Theme { get; set; } = "dark";    // dark | light | auto
    public bool Reserve { get; set; } = true;      // reserva faixa (AppBar) ou flutua sobre as janelas
    public bool Widgets { get; set; } = true;
    public bool AutoHide { get; set; }
}

public partial class App : Application
{
    private static readonly string ConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Farol", "config.json");
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively, so the keys are
    /// "side", "pos" and so on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Config Config { get; private set; } = new();

    public static bool Snapshotting { get; private set; }
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only the first process owns the named mutex. Every later process gets dono as false.
        _single = new Mutex(true, @"Farol.SingleInstance", out var dono);
        // Every instance creates or opens this event. The owner waits on it, and a second instance
        // only signals it.
        var mostrar = new EventWaitHandle(false, EventResetMode.AutoReset, @"Farol.Show");

        if (!dono)
        {
            // Deixa a instância que já roda trazer a janela para a frente
            Native.AllowSetForegroundWindow(-1);
            mostrar.Set();
            Shutdown();
            return;
        }

        Config = Load();
        PowerClaude.FarolLook.Apply(this, Config.Theme == "light");

        var barra = new Bar();
        MainWindow = barra;
        ShutdownMode = ShutdownMode.OnMainWindowClose; // fecha com a barra; as outras janelas sobem e descem à vontade
        barra.Show();

        // Segunda instância sinalizou: abrir os ajustes
        ThreadPool.RegisterWaitForSingleObject(mostrar,
            (_, _) => Dispatcher.Invoke(() => OpenSettings()), null, -1, false);

        if (e.Args.Contains("--settings")) OpenSettings();
        StartMenuShortcut();

        // Autostart ligado: regrava o caminho do exe atual
        if (Autostart) Autostart = true;
    }

    private static Config Load()
    {
        // A missing, unreadable or malformed file falls back to defaults. A file holding JSON null
        // does the same.
        try { return JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigFile), Json) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            // Write failures are swallowed. The in-memory Config stays the current value.
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(Config, Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static void OpenSettings() => OpenSettings(null);

    /// <summary>Abre os ajustes (ou traz à frente a janela já aberta), opcionalmente numa página.</summary>
    public static void OpenSettings(string? page)
    {
        // An open Settings window is reused, so at most one exists. The cast requires MainWindow
        // to be the Bar.
        var janela = Current.Windows.OfType<Settings>().FirstOrDefault() ?? new Settings((Bar)Current.MainWindow);
        if (page is not null) janela.Go(page);
        janela.Show();
        // Activate alone does not restore a minimized window.
        if (janela.WindowState == WindowState.Minimized) janela.WindowState = WindowState.Normal;
        janela.Activate();
    }

    /// <summary>Reabre o app já nos ajustes</summary>
    public static void Restart()
    {
        var atual = (App)Current;
        // The mutex is released before the new process starts. That way the new process becomes
        // the owner instead of exiting as a second instance. ReleaseMutex must run on the thread
        // that acquired the mutex, which is the UI thread from OnStartup.
        atual._single?.ReleaseMutex();
        atual._single?.Dispose();
        atual._single = null;
        // The new process opens the settings through the --settings argument handled in OnStartup.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--settings"));
        atual.Shutdown();
    }

    // Atalho no Menu Iniciar apontando para o exe que está rodando
    private static void StartMenuShortcut()
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Farol.lnk"));
            // The shortcut is rewritten on every start, so it keeps pointing at the exe after the
            // exe moves.
            link.TargetPath = Environment.ProcessPath;
            link.Description = "Barra do PowerClaude";
            link.Save();
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException) { }
    }

    public static bool Autostart
    {
        // Only the presence of the value counts, not whether it points at the current exe.
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("Farol") is not null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so a path with spaces is read as a single command. DeleteValue
            // with false does nothing when the value is absent.
            if (value) key.SetValue("Farol", $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue("Farol", false);
        }
    }
}
