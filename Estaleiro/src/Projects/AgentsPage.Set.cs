using System.IO;
using Estaleiro.Core.Agents;

namespace Estaleiro.Projects;

public sealed partial class AgentsPage
{
      /// <summary>Grava um campo do cabeçalho escolhido no cartão (modelo, esforço ou avatar); vazio tira a chave, e o agente herda.</summary>
      private void OnSet(string? path, string? key, string? value)
      {
            if (path == null || !_known.TryGetValue(path, out var a) || key is not ("model" or "effort" or "avatar"))
            {
              return;
            }
            var v = string.IsNullOrWhiteSpace(value) ? null : value;
            try
            {
              AgentFrontmatter.Save(a.Path, text => AgentFrontmatter.Set(text, new Dictionary<string, string?> { [key] = v }), a.Stamp);
              a = Reload(a);
              Result("set", a, true, "ok", "salvo");
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
              Failed("set", a, ex);
            }
      }
}
