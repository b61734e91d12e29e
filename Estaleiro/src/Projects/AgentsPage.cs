/*
 * Hosts a WebView2 page that shows agent cards grouped into sections and lets the page read and
 * save each agent's body. Show turns the sections into one JSON state, keeps it in _state and
 * posts it after the theme. The page talks back through web messages that OnMessage routes by
 * their "t" field. Posting is held back until the page reports "ready", and then the theme and the
 * cached state are replayed. _known maps file paths to agents; Reload refreshes an entry after a
 * save, and file stamps detect edits made outside the app. Fit sizes the control to the visible
 * area of the nearest enclosing ScrollViewer.
 */
using System.IO;
using System.Text.Json;

using System.Windows;

using System.Windows.Controls;
using System.Windows.Media;

using Estaleiro.Core.Agents;
using Estaleiro.Terminal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Color = System.Drawing.Color;

namespace Estaleiro.Projects;
public sealed partial class AgentsPage : UserControl
    {
      /// <summary>
      /// A transparent default background means the control paints no solid color of its own behind
      /// the page.
      /// </summary>
      private readonly WebView2 _web = new WebView2 { DefaultBackgroundColor = Color.Transparent };
      /// <summary>
      /// Keyed by agent file path, ignoring case. Show fills it and Reload refreshes entries;
      /// messages whose path is not here are ignored.
      /// </summary>
      private readonly Dictionary<string, OverviewAgent> _known = new(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// Holding the task means initialization starts only once, even though Loaded can fire many
      /// times.
      /// </summary>
      private Task? _init;
      /// <summary>
      /// Set only when the page posts "ready"; until then Post drops every message.
      /// </summary>
      private bool _ready;
      /// <summary>
      /// The last serialized state, replayed on "ready" so that a Show called before the page
      /// loaded is not lost.
      /// </summary>
      private string? _state;
      private ScrollViewer? _scroller;

      public AgentsPage()
        {
          MinHeight = 320;
          Content = _web;
          Loaded += (_, _) =>
                    {
                      // The ??= starts InitializeAsync only on the first Loaded; later Loaded
                      // events reuse the same task.
                      _init ??= InitializeAsync();
                      // The scroller is looked up again on each Loaded because Unloaded clears it
                      // and the page may now sit under a different parent.
                      _scroller = FindScroller();
                      if (_scroller != null)
                      {
                        _scroller.SizeChanged += OnScrollerSize;
                      }
            // Fit is called once now and again at ContextIdle, after layout has settled; the first
            // call returns early while ViewportHeight is still 0.
            Fit();
            Dispatcher.BeginInvoke(new Action(Fit), System.Windows.Threading.DispatcherPriority.ContextIdle);
          };
          Unloaded += (_, _) =>
                      {
                        if (_scroller != null)
                        {
                          // Unsubscribing stops a detached page from resizing when the old
                          // scroller changes size.
                          _scroller.SizeChanged -= OnScrollerSize;
                        }
                        _scroller = null;
          };
        }

      public void Shutdown()
        {
          try
          {
            // Disposal errors of these two kinds are swallowed so shutdown carries on.
            _web.Dispose();
          }
          catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        }

      /// <summary>Atalho da equipe (projeto comum): monta as seções por papel, a dos agentes do projeto e o aviso de compartilhamento.</summary>
      public void Show(ProjectOverviewInfo info, int? teamProjects)
        {
          var sections = new List<AgentsSection>();
      // This array fixes the section order on the page; a kind with no agents produces no section.
      AgentKind[] order = { AgentKind.Orquestrador, AgentKind.Executor, AgentKind.Dominio, AgentKind.Outro };
          foreach (var kind in order)
          {
            // Within a section, agents are sorted by name without regard to case.
            var list = info.TeamAgents.Where(a => AgentRole.Of(a.Def) == kind)
                          .OrderBy(a => a.Def.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count > 0)
            {
              sections.Add(new AgentsSection(KindTitle(kind), null, list));
            }
          }
          if (info.ProjectAgents.Count > 0)
          {
            sections.Add(new AgentsSection("Agentes do projeto", null,
              info.ProjectAgents.OrderBy(a => a.Def.Name, StringComparer.OrdinalIgnoreCase).ToList()));
          }
          string? aviso = null;
          // A null or zero teamProjects fails `is > 0`, so the note appears only when there is a
          // team folder and at least one project; for example 1 gives "projeto" and 3 gives
          // "projetos".
          if (info.TeamDir != null && teamProjects is > 0)
          {
            aviso = $"Mudar a equipe vale para {teamProjects} {(teamProjects == 1 ? "projeto" : "projetos")}.";
          }
          Show(sections, aviso);
        }

        public void Show(IReadOnlyList<AgentsSection> sections, string? aviso)
        {
          // The map is rebuilt from the given sections, so only agents shown last can be targeted;
          // a path listed in two sections keeps the later entry.
          _known.Clear();
          var outSections = new List<object>();
          foreach (var section in sections)
          {
            foreach (var a in section.Agents)
            {
              _known[a.Path] = a;
            }
            // Card is called without text here, so it reads each agent's file from disk.
            outSections.Add(new { title = section.Title, note = section.Note, agents = section.Agents.Select(a => Card(a)).ToList() });
          }
          // The "v" field tags the message kind for the page; the theme, body and result messages
          // use the same field.
          var state = new
                      {
                        v = "agents",
                        warning = "As mudanças valem para as próximas sessões do claude; as abertas continuam como estão.",
                        aviso,
                        models = AgentOptions.Models.Select(o => new { value = o.Value, label = o.Label }),
                        efforts = AgentOptions.Efforts.Select(o => new { value = o.Value, label = o.Label }),
                        sections = outSections
                      };
          // The theme is posted before the state. Before "ready" both are dropped, and OnMessage
          // sends them again.
          _state = JsonSerializer.Serialize(state);
          Post(ThemeJson());
          Post(_state);
        }

        private static string KindTitle(AgentKind k) => k switch
      {
        AgentKind.Orquestrador => "Orquestrador",
        AgentKind.Executor => "Executor",
        AgentKind.Dominio => "Domínio",
        _ => "Outros"
      };

      /// <summary>Primeira linha não vazia da description, sem espaços nas pontas.</summary>
      private static string FirstLine(string text)
      {
            // Splits only on '\n'; Trim removes the '\r' left over from CRLF lines. Empty or blank
            // text gives "".
            return text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
          }

      /// <summary>Valor cru da chave no cabeçalho do texto (null sem texto), em vez de model/effort normalizados.</summary>
      private static string? Raw(string? text, string key)
      {
            return text == null ? null : AgentFrontmatter.Get(text, key);
      }

      /// <summary>A ficha do agente. Com o texto dele passa o avatar salvo e os valores crus do cabeçalho, para o cartão mostrar o que está lá de verdade.</summary>
      private static object Card(OverviewAgent a, string? text = null)
      {
            // If reading fails, text stays null. The model then falls back to the parsed
            // Def.Model, and effort and avatar become null because Raw returns null.
            if (text == null)
            {
              try
              {
                text = File.ReadAllText(a.Path);
              }
              catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // When there is text, the model is the raw header value, null if the key is missing,
            // and not the parsed definition's value.
            var model = text == null ? a.Def.Model : Raw(text, "model");
            var effort = Raw(text, "effort");
            var savedAvatar = Raw(text, "avatar");
            // A blank avatar counts as none, so AgentAvatar.For receives null.
            if (string.IsNullOrWhiteSpace(savedAvatar))
            {
              savedAvatar = null;
            }
            var av = AgentAvatar.For(a.Def.Name, savedAvatar);
            return new
                   {
                     path = a.Path,
                     name = a.Def.Name,
                     kind = KindTitle(AgentRole.Of(a.Def)),
                     desc = FirstLine(a.Def.Description),
                     model,
                     effort,
                     modelPos = AgentOptions.ModelPosition(model),
                     effortPos = AgentOptions.EffortPosition(effort),
                     avatar = savedAvatar,
                     auto = new { h = av.Hue, shape = av.Shape, eyes = av.Eyes, mouth = av.Mouth, acc = av.Accessory }
                   };
          }

        // ---------------------------------------------------------------- WebView2

        private async Task InitializeAsync()
        {
          try
          {
            // Awaits the environment exposed by TerminalView.SharedEnvironment before creating the
            // core.
            await _web.EnsureCoreWebView2Async(await TerminalView.SharedEnvironment());
            var core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Serves the "web" folder next to the application binary under the estaleiro.local
            // host name, with CORS access denied.
            core.SetVirtualHostNameToFolderMapping("estaleiro.local", Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
            // Marking every new-window request as handled stops the page from opening popups.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // Errors of the listed kinds are logged instead of escaping the event handler; for
            // example, a message without "t" throws KeyNotFoundException.
            core.WebMessageReceived += (_, e) =>
                                       {
                                         try
                                         {
                                           OnMessage(e.WebMessageAsJson);
                                         }
                                         catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
                    {
                      Errors.Log("agentes (página)", ex);
                    }
                  };
                  // Navigation only starts the load; _ready stays false until the page posts
                  // "ready".
                  core.Navigate("https://estaleiro.local/agentes.html");
          }
          catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or IOException)
          {
            // The failure is logged and the task completes normally; since _init is already set,
            // later Loaded events do not retry.
            Errors.Log("agentes (WebView2)", ex);
          }
        }

      private void OnMessage(string json)
      {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Message kinds other than the four below are ignored.
            var t = root.GetProperty("t").GetString();
            if (t == "ready")
            {
              _ready = true;
              Post(ThemeJson());
              if (_state != null)
              {
                Post(_state);
              }
              return;
            }
            if (t == "set")
            {
              // The value is passed only when it is a JSON string; an absent, null or number value
              // becomes null.
              OnSet(root.GetProperty("path").GetString(), root.GetProperty("key").GetString(), root.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null);
              return;
            }
            if (t == "body")
            {
              OnBody(root.GetProperty("path").GetString());
              return;
            }
            if (t == "saveBody")
            {
              // A missing "body" throws; a JSON null body becomes an empty string.
              OnSaveBody(root.GetProperty("path").GetString(), root.GetProperty("body").GetString() ?? "");
            }
      }

      /// <summary>Corpo do agente para editar no painel: o que está em disco hoje, já sem o cabeçalho, para não trazer os valores antigos de volta.</summary>
      private void OnBody(string? path)
      {
            // Unknown or null paths are ignored without any reply.
            if (path == null || !_known.TryGetValue(path, out var a))
            {
              return;
            }
            try
              {
                var text = File.ReadAllText(a.Path);
                // The stamp is compared with the one stored at load. The body is sent even when
                // the file has drifted, and the card is then reloaded with a warning.
                var drifted = AgentFrontmatter.StampOf(a.Path) != a.Stamp;
                // Parse separates the header, so only the body reaches the editor.
                Send(new { v = "body", path = a.Path, body = AgentDefinition.Parse(text, Path.GetFileNameWithoutExtension(a.Path)).Body });
                if (drifted)
                {
                  a = Reload(a);
                  Result("body", a, true, "aviso", "o arquivo mudou por fora; recarreguei");
                }
              }
              catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
              {
                // The card sent here is the one held before the failure.
                Result("body", a, false, "error", "Não deu para ler o arquivo: " + ex.Message);
              }
          }

      /// <summary>Salva o corpo do agente deixando o cabeçalho do arquivo do jeito que estava, e devolve a ficha do agente já atualizada.</summary>
      private void OnSaveBody(string? path, string body)
      {
            if (path == null || !_known.TryGetValue(path, out var a))
            {
              return;
            }
            string? warning = null;
            try
              {
                var fallback = Path.GetFileNameWithoutExtension(a.Path);
                // Save receives a transform plus the stamp read at load. The transform swaps only
                // the body, and CheckSave compares the old and new definitions. A check error is
                // thrown as InvalidOperationException, which aborts the save and reaches the catch
                // below.
                AgentFrontmatter.Save(a.Path, text =>
                                              {
                                                var candidate = AgentFrontmatter.ReplaceBody(text, body);
                                                var check = AgentRole.CheckSave(AgentDefinition.Parse(text, fallback), AgentDefinition.Parse(candidate, fallback));
                                                if (check.Error is { } error)
                                                {
                                                  throw new InvalidOperationException(error);
                                                }
                                                // The warning is captured from inside the transform
                                                // so it can be reported after the save succeeds.
                                                warning = check.Warning;
                                                return candidate;
                                              }, a.Stamp);
                // Reloading after the save gives _known and the card the new stamp and contents.
                a = Reload(a);
                if (warning == null)
                {
                  Result("saveBody", a, true, "ok", "salvo");
                }
                else
                {
                  Result("saveBody", a, true, "aviso", "salvo. " + warning);
                }
              }
              catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
              {
                // Failed decides whether this is an outside change or a plain error.
                Failed("saveBody", a, ex);
              }
          }

      /// <summary>Falha ao gravar: se o arquivo mudou por fora, recarrega e pede para conferir antes de repetir; senão relata o erro.</summary>
      private void Failed(string op, OverviewAgent a, Exception e)
      {
            try
            {
              // A changed stamp means another writer touched the file, so the reply carries the
              // reloaded card, ok false and an "aviso" status.
              if (AgentFrontmatter.StampOf(a.Path) != a.Stamp)
              {
                Result(op, Reload(a), false, "aviso", "o arquivo mudou por fora; recarreguei. Confira e tente de novo.");
                return;
              }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
          // Reached when the stamp matches or the check itself fails; reports the original message
          // with the card held before the failure.
          Result(op, a, false, "error", e.Message);
      }

      private OverviewAgent Reload(OverviewAgent a)
      {
            // The stamp is read before the file contents, and the fresh entry replaces the one in
            // _known.
            var stamp = AgentFrontmatter.StampOf(a.Path);
            var fresh = new OverviewAgent(AgentDefinition.Parse(File.ReadAllText(a.Path), Path.GetFileNameWithoutExtension(a.Path)), a.Path, stamp);
            _known[a.Path] = fresh;
            return fresh;
      }

      private void Result(string op, OverviewAgent a, bool ok, string kind, string text)
      {
            // Card(a) reads the file from disk again, so the card shows the current header values.
            Send(new { v = "result", op, path = a.Path, ok, card = Card(a), status = new { kind, text } });
      }

      private static string ThemeJson()
      {
            return JsonSerializer.Serialize(new { v = "theme", light = PowerClaude.FarolLook.Light });
      }

      private void Send(object message)
      {
            Post(JsonSerializer.Serialize(message));
      }

      private void Post(string json)
      {
            // Messages sent before "ready" or before the core exists are dropped. Only the state
            // is replayed later, so body and result replies sent in that window are lost.
            if (!_ready || _web.CoreWebView2 == null)
            {
              return;
            }
            _web.CoreWebView2.PostWebMessageAsJson(json);
        }

        /// <summary>Primeiro ScrollViewer acima desta página na árvore visual.</summary>
        private ScrollViewer? FindScroller()
        {
          // Walks parents upward and returns the nearest ScrollViewer, or null when there is none.
          for (DependencyObject? d = VisualTreeHelper.GetParent(this); d != null; d = VisualTreeHelper.GetParent(d))
          {
            if (d is ScrollViewer sv)
            {
              return sv;
            }
          }
          return null;
        }

      /// <summary>Reajusta a altura quando a área visível muda de tamanho.</summary>
      private void OnScrollerSize(object sender, SizeChangedEventArgs e)
      {
            Fit();
      }

      /// <summary>Altura igual à da área visível (sem rolar só para achar o fim do painel); fica como estava se ainda não mediu o scroller ou a transformação falhar.</summary>
      private void Fit()
      {
            var sv = _scroller;
            // ViewportHeight is 0 until the scroller has been measured.
            if (sv == null || sv.ViewportHeight <= 0)
            {
              return;
            }
            // top is the page's position inside the scrolled content. For example, a viewport of
            // 800 with the page at 150 and no offset gives Height = max(320, 800 - 150 - 28) =
            // 622, while top = 600 gives 172, raised to 320. If the scroller is not an ancestor,
            // TransformToAncestor throws and the height is left unchanged.
            try
              {
                var top = TransformToAncestor(sv).Transform(new Point(0, 0)).Y + sv.VerticalOffset;
                Height = Math.Max(MinHeight, sv.ViewportHeight - top - 28);
              }
              catch (InvalidOperationException) { }
          }
  }
