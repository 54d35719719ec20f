/*
 * Tests the helpers behind the installed-apps list: parsing an uninstall command, turning a
 * package name into an app name, the removal guard on an app entry, and naming the default browser
 * from its ProgId. Most cases use literal strings. The unquoted-path case depends on that path not
 * existing on disk.
 */
using Belrivel.Boost;
using Belrivel.Core;

namespace Belrivel.Tests.BoostApps;

public class AppsTests
{
    [Fact]
    public void ParseUninstall_splits_the_command_and_makes_MSI_strings_remove()
    {
        // The MSI /I switch becomes the remove switch /X. The executable name comes back
        // lowercased and the product GUID uppercased.
        Assert.Equal(("msiexec.exe", "/X{1A2B3C4D-0000-1111-2222-333344445555}"),
            InstalledApps.ParseUninstall("MsiExec.exe /I{1a2b3c4d-0000-1111-2222-333344445555}"));
        // A quoted path is taken whole, spaces included, and the quotes are dropped from the
        // returned executable.
        Assert.Equal((@"C:\Program Files\Vendor App\unins000.exe", "/SILENT"),
            InstalledApps.ParseUninstall("\"C:\\Program Files\\Vendor App\\unins000.exe\" /SILENT"));
        // Without quotes, a command with no directory part is split at its first space.
        Assert.Equal(("uninstall.exe", "--remove all"), InstalledApps.ParseUninstall("uninstall.exe --remove all"));
        Assert.Equal(("rundll32", "setupapi.dll,InstallHinfSection"), InstalledApps.ParseUninstall("rundll32 setupapi.dll,InstallHinfSection"));

        // No closing quote, or an unquoted path that is not there: no guess.
        Assert.Null(InstalledApps.ParseUninstall("\"C:\\Program Files\\App\\u.exe /S"));
        // An unquoted path containing spaces has no certain split point, so it is accepted only
        // when it exists; this folder is expected to be absent.
        Assert.Null(InstalledApps.ParseUninstall(@"C:\Program Files\Gone App\uninstall.exe /S"));
        Assert.Null(InstalledApps.ParseUninstall("   "));
    }

    [Fact]
    public void Prettify_turns_package_names_into_app_names()
    {
        // The first dotted segment is dropped and each lowercase-to-uppercase change starts a new
        // word; with Foo.Bar.X1 the remaining dot becomes a space, giving Bar X1.
        Assert.Equal("Zune Video", InstalledApps.Prettify("Microsoft.ZuneVideo"));
        Assert.Equal("Bar X1", InstalledApps.Prettify("Foo.Bar.X1"));
        Assert.Equal("Notepad", InstalledApps.Prettify("Notepad"));
        Assert.Equal("", InstalledApps.Prettify(""));
    }

    [Fact]
    public void Protected_apps_are_never_offered_for_removal()
    {
        // Removal is blocked by display name here and by package family for the Store entry below.
        // A ModifyPath alone makes an entry removable, but an entry with no command does not.
        Assert.False(new AppEntry { Name = "Belrivel PC Security", UninstallString = "unins.exe" }.CanUninstall);
        Assert.False(new AppEntry { Name = "Security", IsStore = true, PackageFullName = "x", PackageFamilyName = "Microsoft.SecHealthUI_8wekyb3d8bbwe" }.CanUninstall);
        Assert.True(new AppEntry { Name = "Vendor App", ModifyPath = "MsiExec.exe /I{1A2B3C4D-0000-1111-2222-333344445555}" }.CanUninstall);
        Assert.False(new AppEntry { Name = "Vendor App" }.CanUninstall);
    }

    [Fact]
    public void DefaultBrowser_NameOf_names_known_browsers_by_ProgId_prefix()
    {
        // The match is on the ProgId's prefix, so the suffix after the dash does not matter. An
        // empty ProgId reads as not set.
        Assert.Equal("Firefox", DefaultBrowser.NameOf("FirefoxURL-308046B0AF4A39CB"));
        Assert.Equal("not set", DefaultBrowser.NameOf(""));
        // Unknown and not resolvable here: the ProgId itself is shown.
        Assert.Equal("SomeBrowserURL", DefaultBrowser.NameOf("SomeBrowserURL"));
    }
}
