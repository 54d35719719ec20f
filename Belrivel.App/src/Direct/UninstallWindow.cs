using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Belrivel.App.Direct;

public sealed class UninstallWindow : SetupWindowBase
{
    private bool _removed;
    private bool _removeData;

    public UninstallWindow()
        : base("Uninstall Belrivel PC Security", "Remove Belrivel PC Security?",
            $"Version {Core.AppInfo.Version} in {DirectInstall.InstallDir}")
    {
        AfterClose = () => { if (_removed) DirectInstall.ScheduleFileRemoval(_removeData); };

        // Warn up front if Belrivel protection is still switched on: Web Shield's
        // block list lives in Windows' hosts file and Safe DNS changes the
        // network adapter, both outside this folder, and Remove undoes them
        // automatically.
        var (webShieldOn, safeDnsOn) = SystemChanges();
        if (webShieldOn || safeDnsOn)
        {
            var what = webShieldOn && safeDnsOn ? "Web Shield and Safe DNS are"
                     : webShieldOn              ? "Web Shield is"
                                                : "Safe DNS is";
            var note = new StackPanel();
            note.Children.Add(new TextBlock
            {
                Text = "⚠️ " + what + " still on",
                Style = Res("Belrivel.CardTitle"),
                Margin = new Thickness(0, 0, 0, 4)
            });
            note.Children.Add(Text(
                (webShieldOn ? "Web Shield's block list is in the Windows hosts file. " : "") +
                (safeDnsOn   ? "Safe DNS changed your network's DNS servers. " : "") +
                "Remove turns " + (webShieldOn && safeDnsOn ? "them" : "it") +
                " off first - Windows asks for your OK once - so nothing of Belrivel stays in Windows.",
                "Belrivel.Body", 0));
            var warning = new Border { Style = Res("Belrivel.Card") };
            warning.Child = note;
            warning.SetResourceReference(Border.BackgroundProperty, "Belrivel.WarningSoft");
            warning.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Warning");
            Body.Children.Add(warning);
        }

        // Removal only: with the box off, alerts, settings and history
        // survive a reinstall.
        var deleteData = Check("Also delete my Belrivel data on this PC", false);
        var dataNote = Text($"Settings, alerts, scan history and your Vault (passwords, photos, videos, files and notes) in {Core.AppPaths.Root}. Leave this off to keep them for a later reinstall: the Vault stays encrypted and only your Windows account can open it. Turn it on to delete them for good; to keep a copy, export a backup first (Vault → Export encrypted backup (.aegixvault)).", "Belrivel.Muted");
        dataNote.Margin = new Thickness(22, 2, 0, 0);
        var dataCard = new Border { Style = Res("Belrivel.Card"), Margin = new Thickness(0) };
        var dataPanel = new StackPanel();
        dataPanel.Children.Add(deleteData);
        dataPanel.Children.Add(dataNote);
        dataCard.Child = dataPanel;
        Body.Children.Add(dataCard);

        Button remove = null!;
        var cancel = Btn("Cancel", "Belrivel.SecondaryButton", (_, _) => Close());

        remove = Btn("Remove", "Belrivel.DangerButton", async (_, _) =>
        {
            remove.IsEnabled = false; cancel.IsEnabled = false; deleteData.IsEnabled = false;
            _removeData = deleteData.IsChecked == true;
            ShowStatus("Turning off Web Shield and Safe DNS first... Windows may ask for your OK.");
            string leftover = "";
            try
            {
                // Undo both Windows changes (blocked sites are reachable again,
                // the network has its own DNS back) before the files disappear.
                // Whatever could not be undone is carried to the done screen
                // instead of being lost with the installer window.
                leftover = (await Shield.WebShield.UndoForUninstallAsync()).message;
                if (leftover.Length > 0) Core.Log.Write("setup", "uninstall: Windows changes left behind - user told: " + leftover.Replace('\n', ' '));
            }
            catch (Exception ex)
            {
                Core.Log.Error("setup", ex);
                leftover = "Belrivel could not undo its Windows changes. Please reset by hand:\n" +
                    "• Web Shield: open Notepad as administrator, open " +
                    @"C:\Windows\System32\drivers\etc\hosts" +
                    " and delete the lines from \"# >>> Belrivel Web Shield (do not edit)\" down to \"# <<< Belrivel Web Shield\", then save.\n" +
                    "• Safe DNS: Settings > Network & internet > your Wi-Fi or Ethernet > Hardware properties > DNS server assignment > Edit > Automatic (DHCP) (or the servers you used before, if you had typed them in yourself).";
            }
            ShowStatus("Removing...");
            try
            {
                await Task.Run(DirectInstall.Uninstall);
                _removed = true;
                Body.Children.Clear();
                Body.Children.Add(Card(
                    Text("✅ Belrivel PC Security was removed", "Belrivel.CardTitle", bottom: 4),
                    Text(_removeData
                        ? "The program and your Belrivel data are deleted a few seconds after you close this window."
                        : $"The program files are deleted a few seconds after you close this window. Your data stays in {Core.AppPaths.Root}.",
                        "Belrivel.Muted")));
                if (leftover.Length > 0)
                {
                    var back = new Border { Style = Res("Belrivel.Card") };
                    var panel = new StackPanel();
                    panel.Children.Add(new TextBlock { Text = "⚠️ Still in Windows", Style = Res("Belrivel.CardTitle"), Margin = new Thickness(0, 0, 0, 4) });
                    panel.Children.Add(new TextBox
                    {
                        Text = leftover, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                        BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0),
                        Style = Res("Belrivel.TextBox")
                    });
                    back.Child = panel;
                    back.SetResourceReference(Border.BackgroundProperty, "Belrivel.WarningSoft");
                    back.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Warning");
                    Body.Children.Add(back);
                }
                Status.Visibility = Visibility.Collapsed;
                Buttons.Children.Clear();
                var close = Btn("Close", "Belrivel.PrimaryButton", (_, _) => Close());
                close.IsDefault = true;
                Buttons.Children.Add(close);
                close.Focus();
            }
            catch (Exception ex)
            {
                Core.Log.Error("setup", ex);
                ShowStatus("Uninstall did not finish: " + ex.Message, "Belrivel.Danger");
                remove.IsEnabled = true; cancel.IsEnabled = true; deleteData.IsEnabled = true;
            }
        });

        Buttons.Children.Add(cancel);
        Buttons.Children.Add(remove);
        Loaded += (_, _) => cancel.Focus();
    }

    private static (bool WebShield, bool SafeDns) SystemChanges()
    {
        try { return Shield.WebShield.LeftInWindows(); }
        catch { return (false, false); }
    }
}
