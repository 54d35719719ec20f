/*
 * Builds a card with three side-by-side cells for memory, processor and system drive use, each
 * showing a label, a large value, a bar and a detail line. A two-second DispatcherTimer calls
 * Update only while the control is loaded. Each Update takes one status snapshot and rewrites
 * every value, detail line and bar together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Belrivel.Boost;

/// <summary>
/// Memory, processor and drive use, side by side.
/// </summary>
/// <remarks>
/// Deliberately three numbers and a bar each, and nothing more.
/// </remarks>
internal sealed class StatusStrip : UserControl
{
    private readonly TextBlock _ram, _cpu, _disk;
    private readonly TextBlock _ramSub, _cpuSub, _diskSub;
    private readonly ContentControl _ramBar, _cpuBar, _diskBar;
    private readonly DispatcherTimer _timer;

    public StatusStrip()
    {
        _ram = Ui.Text("", "Belrivel.CardTitle");
        _cpu = Ui.Text("", "Belrivel.CardTitle");
        _disk = Ui.Text("", "Belrivel.CardTitle");
        _ramSub = Ui.Text("", "Belrivel.Muted");
        _cpuSub = Ui.Text("", "Belrivel.Muted");
        _diskSub = Ui.Text("", "Belrivel.Muted");
        _ramBar = new ContentControl { Focusable = false };
        _cpuBar = new ContentControl { Focusable = false };
        _diskBar = new ContentControl { Focusable = false };

        // Reads from Windows every two seconds while shown; unloading stops the reads.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => { Update(); };
        // CpuPercent is a difference between two readings, so this first call records the starting
        // counters and Update then gets a real difference.
        Loaded += (_, _) => { SystemStatus.CpuPercent(); Update(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();

        // Three equal cells of the card's width.
        var row = Ui.Columns("*", "12", "*", "12", "*");
        row.Children.Add((Ui.At(Cell("Memory", _ram, _ramSub, _ramBar))));
        row.Children.Add((Ui.At(Cell("Processor", _cpu, _cpuSub, _cpuBar), 2)));
        row.Children.Add((Ui.At(Cell("Drive", _disk, _diskSub, _diskBar), 4)));
        Content = Ui.Card(row);
    }

    /// <summary>
    /// Sets the font sizes on the caller's own TextBlocks and then stacks the label, value, bar and
    /// detail line in that order.
    /// </summary>
    private static FrameworkElement Cell(string label, TextBlock value, TextBlock sub, ContentControl bar)
    {
        value.FontSize = 18;
        sub.FontSize = 11.5;

        return new StackPanel
        {
            Children =
            {
                Ui.Text(label, "Belrivel.Muted"),
                value,
                Ui.Margin(bar, 0, 4, 0, 2),
                sub,
            },
        };
    }

    public void Update()
    {
        var s = SystemStatus.Take();

        _ram.Text = s.RamPercent + "%";
        _ramSub.Text = Fmt.Bytes(s.RamUsed) + " of " + Fmt.Bytes(s.RamTotal) + " in use";
        // The percentage becomes the fraction the bar takes, for example 42 gives 0.42.
        _ramBar.Content = Ui.UsageBar(s.RamPercent / 100d, 6);

        _cpu.Text = s.CpuPercent + "%";
        _cpuSub.Text = Environment.ProcessorCount + " logical processors";
        _cpuBar.Content = Ui.UsageBar(s.CpuPercent / 100d, 6);

        // DiskTotal is 0 when the drive could not be read, and this guard keeps that case from
        // dividing by zero; 100 GB free of 400 GB gives 1 - 0.25 = 0.75.
        double diskUsed = s.DiskTotal > 0 ? 1 - (double)s.DiskFree / s.DiskTotal : 0;
        _disk.Text = Fmt.Bytes(s.DiskFree) + " free";
        _diskSub.Text = s.DiskName + " · " + Fmt.Bytes(s.DiskTotal) + " total";
        _diskBar.Content = Ui.UsageBar(diskUsed, 6);
    }
}
