using System.Windows.Controls;

namespace Belrivel.Boost;

/// <summary>
/// What runs on this PC: running apps, startup apps, sign-in tasks and services, installed apps, the browser settings and pop-ups.
/// </summary>
internal sealed class AppsPage : UserControl
{
    public AppsPage()
    {
        var panel = Ui.PageRoot(this);
        panel.Children.Add(Ui.Text("Apps & startup", "Belrivel.PageTitle"));
        panel.Children.Add(Ui.Text("See what is running, choose what starts with Windows, remove apps, check your browser's home page and search, and block pop-ups.", "Belrivel.PageSubtitle"));

        panel.Children.Add(Ui.Tabs("boost.apps.tab",
            ("running", "Running apps", () => new ProcessesView()),
            ("startup", "Startup apps", () => new StartupView()),
            ("tasks", "Tasks & services", () => new StartupTasksView()),
            ("installed", "Installed apps", () => new InstalledAppsView()),
            ("browser", "Default browser", () => new DefaultBrowserView()),
            ("startpages", "Home page & search", () => new BrowserStartView()),
            ("popups", "Pop-ups", () => new PopupsView())));
    }
}
