using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Claude;

/// Alternativa de um AskUserQuestion — rótulo e descrição, o que o hook entrega 1:1.
public sealed record AskOption(string Label, string Description);

/// Pergunta do AskUserQuestion como o hook a entrega (tool_input.questions[]).
public sealed record AskQuestion(string Question, string Header, bool MultiSelect,
	IReadOnlyList<AskOption> Options);

/// O AskUserQuestion no hook PreToolUse: lê as perguntas e devolve as respostas
/// como updatedInput.
public static class AskQuestions
{
	/// As perguntas de tool_input.questions; nulo se faltar alguma, se uma vier sem texto
	/// ou se houver texto repetido.
	public static IReadOnlyList<AskQuestion>? Parse(JsonElement hook)
	{
		// Any shape mismatch returns null rather than a partial list.
		if (hook.ValueKind != JsonValueKind.Object
			|| !hook.TryGetProperty("tool_input", out var input) || input.ValueKind != JsonValueKind.Object
			|| !input.TryGetProperty("questions", out var qs) || qs.ValueKind != JsonValueKind.Array)
			return null;
		var list = new List<AskQuestion>();
		foreach (var q in qs.EnumerateArray())
		{
			// One question without text invalidates the whole set.
			if (Str(q, "question") is not { Length: > 0 } text)
				return null;
			var options = new List<AskOption>();
			if (q.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
			{
				foreach (var o in opts.EnumerateArray())
				{
					// Options without a label are dropped, so a question can end up with no
					// options at all.
					if (Str(o, "label") is { Length: > 0 } label)
						options.Add(new AskOption(label, Str(o, "description")));
				}
			}
			bool multi = q.TryGetProperty("multiSelect", out var m) && m.ValueKind == JsonValueKind.True;
			list.Add(new AskQuestion(text, Str(q, "header"), multi, options));
		}
		// Answers are keyed by question text, so two equal texts could not be told apart. An empty
		// array is also rejected.
		if (list.Count == 0 || list.Select(x => x.Question).Distinct().Count() != list.Count)
			return null;
		return list;
	}

	/// A resposta do hook: permissão "allow" com o input original acrescido de `answers`,
	/// pergunta → resposta.
	public static string? Reply(JsonElement hook, IReadOnlyList<AskQuestion> questions,
		IReadOnlyDictionary<string, string> answers)
	{
		// Resposta de todas as perguntas ou NENHUMA.
		var picked = new JsonObject();
		foreach (var q in questions)
		{
			// Answers are trimmed, and a blank answer counts as missing.
			if (!answers.TryGetValue(q.Question, out var ans) || ans.Trim() is not { Length: > 0 } trimmed)
				return null;
			picked[q.Question] = trimmed;
		}
		// O input ORIGINAL — não o round-trip do record. updatedInput SUBSTITUI o input
		// que a tool roda: reserializar perderia campos fora do nosso modelo.
		var updated = JsonNode.Parse(hook.GetProperty("tool_input").GetRawText()) as JsonObject;
		if (updated is null) return null;
		updated["answers"] = picked;
		return new JsonObject
		{
			["hookSpecificOutput"] = new JsonObject
			{
				["hookEventName"] = "PreToolUse",
				["permissionDecision"] = "allow",
				["updatedInput"] = updated,
			},
		}.ToJsonString();
	}

	private static string? Str(JsonElement e, string key) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
			? v.GetString() : null;
}
