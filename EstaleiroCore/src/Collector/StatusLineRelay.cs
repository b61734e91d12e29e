using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Estaleiro.Core.Usage;

namespace Estaleiro.Core.Collector;

/// O statusLine do Claude Code é de um único comando. O Estaleiro o captura e repassa
/// o JSON que veio para o statusLine que o usuário já tinha.
///
/// Se o comando do usuário falhar ou não houver, entra a linha própria do Estaleiro.
public sealed class StatusLineRelay
{
	// A fonte é uma função, não um valor: o comando do usuário pode mudar em runtime
	// (ver UserCommandFrom).
	private readonly Func<string?> _userCommandSource;
	private readonly string? _bashExe;     // null quando não há bash
	private readonly TimeSpan _timeout;

	/// <summary>
	/// userCommandSource is called on every render, so it should stay cheap. The timeout bounds the
	/// whole run of the user's command, from start to final output.
	/// </summary>
	public StatusLineRelay(Func<string?> userCommandSource, string? bashExe, TimeSpan timeout)
	{
		_userCommandSource = userCommandSource;
		_bashExe = bashExe;
		_timeout = timeout;
	}

	// Forma fixa: um comando só, que não muda.
	public StatusLineRelay(string? userCommand, string? bashExe, TimeSpan timeout)
		: this(() => userCommand, bashExe, timeout) { }

	/// O JSON do Claude vai por stdin ao comando do usuário, cujo stdout vira a barra,
	/// com o PID do Claude em CLAUDE_PID.
	///
	/// Sem comando, sem bash, ou se o comando falhar: a linha própria.
	public async Task<string> RenderAsync(string? statusJson, string? claudePid,
		UsageSnapshot usage, string cwd)
	{
		// This is read on each call, so a changed command takes effect on the next render without
		// rebuilding the relay.
		var cmd = _userCommandSource();
		if (string.IsNullOrWhiteSpace(cmd) || _bashExe is null)
			return OwnLine(usage, cwd);
		try
		{
			var psi = new ProcessStartInfo(_bashExe)
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Directory.Exists(cwd) ? cwd : null,
				StandardInputEncoding = new UTF8Encoding(false),
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8,
			};
			// O comando vai como argumento separado de -c; ArgumentList quota cada um certo,
			// inclusive com espaço (Program Files) ou aspas no caminho.
			psi.ArgumentList.Add("-c");
			psi.ArgumentList.Add(cmd);
			if (!string.IsNullOrEmpty(claudePid))
				psi.Environment["CLAUDE_PID"] = claudePid;

			// One token covers the exit wait, stdout and stderr. When the timeout fires, they all
			// stop together and the process tree is killed.
			using var cts = new CancellationTokenSource(_timeout);
			using var p = Process.Start(psi)!;
			var stdout = p.StandardOutput.ReadToEndAsync(cts.Token);
			// stderr drenado à parte: se encher o pipe sem ninguém lendo, o processo trava.
			_ = p.StandardError.ReadToEndAsync(cts.Token);

			// This is not awaited. A large JSON written before the command starts reading could
			// block, so stdin is filled while stdout is being drained.
			_ = WriteInput(p, statusJson);

			try
			{
				await Task.WhenAll(p.WaitForExitAsync(cts.Token), stdout).WaitAsync(cts.Token);
			}
			catch (OperationCanceledException)
			{
				// The whole tree is killed because bash -c may have started children that would
				// keep running after bash is gone.
				try { p.Kill(entireProcessTree: true); }
				catch (Exception ex) when (ex is InvalidOperationException or AggregateException
					or System.ComponentModel.Win32Exception) { /* já saiu */ }
				return OwnLine(usage, cwd);
			}
			// Only trailing line breaks are removed. Inner lines and leading spaces the command
			// printed stay as they are.
			var line = (await stdout).TrimEnd('\r', '\n');
			// Só vale a saída com exit 0 e texto; fora disso, a linha própria.
			return p.ExitCode == 0 && line.Length > 0 ? line : OwnLine(usage, cwd);
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
			or IOException or InvalidOperationException)
		{
			return OwnLine(usage, cwd);
		}
	}

	private static async Task WriteInput(Process p, string? json)
	{
		try
		{
			await p.StandardInput.WriteAsync(json);
			p.StandardInput.Close();
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException
			or InvalidOperationException)
		{
			// O processo fechou o stdin antes de a gente terminar. Segue normalmente (o timeout
			// segura o tempo de parede); a linha própria entra se a saída não vier.
		}
	}

	/// A linha do Estaleiro quando o comando do usuário não responde: a pasta, o modelo
	/// da sessão e o uso.
	public static string OwnLine(UsageSnapshot usage, string cwd)
	{
		// A pasta, não o caminho inteiro: o caminho do worktree é longo.
		string folder = Path.GetFileName(cwd.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : cwd;
		// Math.Round rounds half to even, so 42.5 gives 42% and 43.5 gives 44%.
		static string Pct(double x) => $"{Math.Round(x):0}%";

		var parts = new List<string> { folder };
		if (usage.Model is { Length: > 0 } model) parts.Add(model);
		if (usage.ContextPct is { } ctx) parts.Add($"ctx {Pct(ctx)}");
		if (usage.FiveHour is { } fh) parts.Add($"5h {Pct(fh.UsedPct)}");
		if (usage.Week is { } wk) parts.Add($"sem {Pct(wk.UsedPct)}");
		// For cwd C:\w\repo\ with every field set, this gives "repo │ {model} │ ctx 43% │ 5h 10% │
		// sem 2%". Absent fields are left out, not shown empty.
		return string.Join(" │ ", parts);
	}

	/// Fonte do comando do usuário lida do settings.json, com cache por mtime: relê o
	/// arquivo só quando a data de escrita muda; sem troca, o cache. Se o arquivo não
	/// puder ser consultado, vale o último valor lido.
	public static Func<string?> UserCommandFrom(string claudeSettingsFile)
	{
		DateTime? seen = null;
		string? cached = null;
		var gate = new object();
		return () =>
		{
			DateTime ts;
			try { ts = File.GetLastWriteTimeUtc(claudeSettingsFile); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{ return cached; }
			// Concurrent renders may call this function. The lock keeps seen and cached updated
			// together.
			lock (gate)
			{
				// Any timestamp change, forward or back, triggers a re-read. A file that fails to
				// parse caches null until it is written again.
				if (seen != ts) { cached = UserCommand(claudeSettingsFile); seen = ts; }
				return cached;
			}
		};
	}

	/// O comando de `statusLine.command` no settings.json; nulo se o arquivo não existe,
	/// não tem esse comando ou é inválido.
	public static string? UserCommand(string claudeSettingsFile)
	{
		try
		{
			using var doc = JsonDocument.Parse(File.ReadAllText(claudeSettingsFile));
			var root = doc.RootElement;
			return root.TryGetProperty("statusLine", out var s)
				&& s.ValueKind == JsonValueKind.Object
				&& s.TryGetProperty("command", out var c)
				&& c.ValueKind == JsonValueKind.String
					? c.GetString() : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return null;
		}
	}

	/// Localiza o bash.exe que roda o comando do usuário; nulo se não houver.
	public static string? LocateBash()
	{
		// A variável do harness vem primeiro; a instalação padrão do Git for Windows,
		// depois; e só então o PATH — sem System32, onde o bash.exe é outro.
		var bash = Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH");
		if (!string.IsNullOrEmpty(bash) && File.Exists(bash)) return bash;
		var instalada = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
			"Git", "bin", "bash.exe");
		if (File.Exists(instalada)) return instalada;
		var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
		foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			string candidate;
			// PATH entries may be quoted, so the quotes are stripped before combining.
			try { candidate = Path.Combine(dir.Trim('"'), "bash.exe"); }
			catch (ArgumentException) { continue; }
			if (File.Exists(candidate) && !candidate.StartsWith(system, StringComparison.OrdinalIgnoreCase))
				return candidate;
		}
		return null;
	}
}
