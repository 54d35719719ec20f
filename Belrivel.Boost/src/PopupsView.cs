using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>Pop-up blocking: the switch, and the apps whose notifications Belrivel keeps off.</summary>
internal sealed class PopupsView : UserControl
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _summary = Ui.Text("", "Belrivel.Muted");

    public PopupsView()
    {
        var explain = Ui.Text("Tick the apps whose notifications you never want. Belrivel turns them off in Windows, and again whenever an app " +
            "switches them back on. To let an app through again, untick it, then turn its notifications on in Windows or undo the change in Settings > System changes.", "Belrivel.Muted");
        explain.TextWrapping = TextWrapping.Wrap;
        _summary.TextWrapping = TextWrapping.Wrap;
        var on = Ui.Check("Block pop-ups from the ticked apps", PopupGuard.Enabled, v => { PopupGuard.Enabled = v; Render(); }, "Belrivel.Body");
        Content = Ui.Stack(
            Ui.Card(Ui.Stack(Ui.Text("Pop-up blocking", "Belrivel.CardTitle"), Ui.Margin(explain, 0, 4, 0, 8), on,
                Ui.Margin(_summary, 0, 6, 0, 0))),
            Ui.Card(_list));
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        _list.Children.Clear();
        var blocked = new HashSet<string>(PopupGuard.BlockedApps, StringComparer.OrdinalIgnoreCase);
        var apps = PopupGuard.NotificationApps();
        _summary.Text = (PopupGuard.Enabled ? $"On · {Fmt.Plural(PopupGuard.BlockedCount, "pop-up")} blocked · " : "Off · ")
            + $"{Fmt.Plural(apps.Count(a => a.CanNotify), "app")} can show notifications.";
        if (apps.Count == 0) _list.Children.Add(Ui.Text("No apps have asked to show notifications.", "Belrivel.Muted"));
        foreach (var (id, name, canNotify) in apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var check = Ui.Check(name, blocked.Contains(id), v => PopupGuard.SetBlocked(id, v), "Belrivel.Body");
            check.ToolTip = id;
            _list.Children.Add(Ui.Row(check, Ui.Chip(canNotify ? "Notifications on" : "Notifications off",
                canNotify ? Severity.Notice : Severity.Good)));
        }
    }
}
