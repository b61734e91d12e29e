using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Farol;

/// <summary>
/// The "Máquina" panel: what the bar's metrics item sums up, in full — the three rings,
/// each disk's activity, the fixed volumes and the programs holding the most memory.
/// </summary>
public partial class Gauges : GlassPanel
{
    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    readonly Ring _cpu = new(48, 5, 12), _ram = new(48, 5, 12), _gpu = new(48, 5, 12);

    public event Action? TaskManagerClicked;

    public Gauges()
    {
        InitializeComponent();
        InitGlass(false);
        CpuHost.Children.Add(_cpu);
        RamHost.Children.Add(_ram);
        GpuHost.Children.Add(_gpu);
        foreach (var card in new[] { NowCard, DisksCard, VolumesCard, AppsCard })
            card.Background = new SolidColorBrush(Ui.Color("Card"));
        TaskManager.Click += (_, _) => TaskManagerClicked?.Invoke();
    }

    /// <summary>Shows the latest sample; the bar calls it every second while the panel is open.</summary>
    internal void Render(Machine m)
    {
        _cpu.Set(m.Cpu);
        _ram.Set(m.Ram);
        _gpu.Set(m.Gpu);
        GpuBox.Visibility = m.Gpu is null ? Visibility.Collapsed : Visibility.Visible;

        Fill(Disks, m.Disks.Select(d => (d.Root, $"{d.Busy}% ocupado")));
        Fill(Volumes, m.Volumes.Select(v =>
            (v.Label.Length > 0 ? $"{v.Root} {v.Label}" : v.Root, $"{v.UsedPct.ToString("0", PtBr)}% · {Size(v.FreeBytes)} livres")));
        Fill(TopApps, m.TopApps.Select(a => (a.Name, Size(a.Bytes))));
    }

    // One row per entry: the name on the left, the value on the right; "—" when there is none.
    static void Fill(StackPanel list, IEnumerable<(string Name, string Value)> rows)
    {
        list.Children.Clear();
        foreach (var (name, value) in rows)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var right = new TextBlock { Text = value, Margin = new Thickness(12, 0, 0, 0), Style = Detail };
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Ui.Brush("Text") });
            list.Children.Add(row);
        }
        if (list.Children.Count == 0)
            list.Children.Add(new TextBlock { Text = "—", Margin = new Thickness(0, 6, 0, 0), Style = Detail });
    }

    static Style Detail => (Style)Application.Current.FindResource("Detail");

    // Bytes as "512 MB" or "1,5 GB".
    static string Size(long bytes) => bytes >= 1L << 30
        ? (bytes / (double)(1L << 30)).ToString("0.#", PtBr) + " GB"
        : (bytes >> 20).ToString("0", PtBr) + " MB";
}
