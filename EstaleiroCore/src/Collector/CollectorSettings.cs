using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Collector;

/// Os hooks e o statusLine que levam ao CollectorServer o que cada sessão faz: cada um é um
/// curl que posta o JSON do stdin, com a chave e a aba, e cujo stdout é a resposta do servidor.
public static class CollectorSettings
{
	/// Os eventos que o Estaleiro lê (Sessions, SessionWork).
	static readonly string[] Events =
		["SessionStart", "UserPromptSubmit", "PreToolUse", "PostToolUse", "Notification",
		 "Stop", "StopFailure", "SubagentStop", "SessionEnd"];

	/// <summary>Indented, with accents and quotes left raw, so the settings files stay readable.</summary>
	public static readonly JsonSerializerOptions Output = new()
	{
		WriteIndented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	/// <summary>The settings object with the collector hooks and statusLine. The CLI runs the
	/// commands through bash, so $ESTALEIRO_TAB and $CLAUDE_PID are expanded inside the
	/// double-quoted URL.</summary>
	public static JsonObject Node(int port, string key, string curlExe)
	{
		var post = $"\"{curlExe}\" -s --data-binary @- -H \"Authorization: Bearer {key}\" \"http://127.0.0.1:{port}/";
		var hooks = new JsonObject();
		foreach (var e in Events)
		{
			var hook = new JsonObject { ["type"] = "command", ["command"] = post + "hook/" + e + "?tab=$ESTALEIRO_TAB\"" };
			// PreToolUse holds AskUserQuestion until the person answers, so it gets a day.
			if (e == "PreToolUse") hook["timeout"] = 86400;
			var entry = new JsonObject();
			// Tool events match every tool.
			if (e is "PreToolUse" or "PostToolUse") entry["matcher"] = "*";
			entry["hooks"] = new JsonArray(hook);
			hooks[e] = new JsonArray(entry);
		}
		return new JsonObject
		{
			["hooks"] = hooks,
			["statusLine"] = new JsonObject
			{
				["type"] = "command",
				["command"] = post + "statusline?tab=$ESTALEIRO_TAB&pid=$CLAUDE_PID\"",
			},
		};
	}
}
