/*
 * Catalogues known remote-control products and reports which of them are running right now, judged
 * by process name alone. RunningProcessNames takes one snapshot of every process name into a
 * case-insensitive set, RunningIn matches each catalogue entry's Processes against any such set,
 * and RunningNow chains the two. DisplayNames and Services are carried in each entry but are not
 * read by any code here. RemoteTool equality works on array references, not array contents.
 */
using System.Diagnostics;

namespace Belrivel.Core;

/// <summary>A remote-control product Belrivel knows how to find.</summary>
public sealed record RemoteTool : System.IEquatable<RemoteTool>
{
    /// <summary>
    /// Each entry pairs a short key with a display name and three lists of lowercase names used to
    /// recognise the product.
    /// </summary>
    public RemoteTool(
        string Key,
        string Name,
        string[] Processes,
        string[] DisplayNames,
        string[] Services)
    {
        // The arrays are stored as passed, not copied, so later changes to a caller's array show
        // through this record and through the shared All entries.
        this.Key = Key;
        this.Name = Name;
        this.Processes = Processes;
        this.DisplayNames = DisplayNames;
        this.Services = Services;
    }

    private readonly string _key;

    private readonly string _name;

    private readonly string[] _processes;

    private readonly string[] _displayNames;

    private readonly string[] _services;

    /// <summary>
    /// Makes Equals reject objects of any other type; for this sealed record it is always
    /// typeof(RemoteTool).
    /// </summary>
    private System.Type EqualityContract
    {
        get
        {
            return typeof(RemoteTool);
        }
    }

    public string Key
    {
        get
        {
            return _key;
        }
        init
        {
            _key = value;
        }
    }

    public string Name
    {
        get
        {
            return _name;
        }
        init
        {
            _name = value;
        }
    }

    public string[] Processes
    {
        get
        {
            return _processes;
        }
        init
        {
            _processes = value;
        }
    }

    public string[] DisplayNames
    {
        get
        {
            return _displayNames;
        }
        init
        {
            _displayNames = value;
        }
    }

    public string[] Services
    {
        get
        {
            return _services;
        }
        init
        {
            _services = value;
        }
    }

    /// <summary>
    /// The arrays print through their own ToString, which gives "System.String[]" rather than their
    /// contents, so this text shows Key and Name but not the process lists.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("RemoteTool");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Key = ");
        builder.Append((object?)Key);
        builder.Append(", Name = ");
        builder.Append((object?)Name);
        builder.Append(", Processes = ");
        builder.Append((object?)Processes);
        builder.Append(", DisplayNames = ");
        builder.Append((object?)DisplayNames);
        builder.Append(", Services = ");
        builder.Append((object?)Services);
        return true;
    }

    /// <summary>
    /// Array fields hash by reference, so two tools built from equal but separate arrays usually
    /// hash differently, which keeps this consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return (((((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract)
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_key))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_name))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string[]>.Default.GetHashCode(_processes))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string[]>.Default.GetHashCode(_displayNames))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string[]>.Default.GetHashCode(_services);
    }

    /// <summary>
    /// The default comparer for string[] uses reference equality, so two tools are equal only when
    /// they share the very same array instances, not merely the same names.
    /// </summary>
    public bool Equals(RemoteTool? other)
    {
        return (object)this == other
            || ((object?)other is not null
            && EqualityContract == other.EqualityContract
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_key, other._key)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_name, other._name)
            && System.Collections.Generic.EqualityComparer<string[]>.Default.Equals(_processes, other._processes)
            && System.Collections.Generic.EqualityComparer<string[]>.Default.Equals(_displayNames, other._displayNames)
            && System.Collections.Generic.EqualityComparer<string[]>.Default.Equals(_services, other._services));
    }

    /// <summary>
    /// Used by with-expressions; the copy shares the original's arrays instead of duplicating them.
    /// </summary>
    private RemoteTool(RemoteTool original)
    {
        _key = original._key;
        _name = original._name;
        _processes = original._processes;
        _displayNames = original._displayNames;
        _services = original._services;
    }

    /// <summary>
    /// Hands back the stored array references themselves, not copies.
    /// </summary>
    public void Deconstruct(out string Key, out string Name, out string[] Processes, out string[] DisplayNames, out string[] Services)
    {
        Key = this.Key;
        Name = this.Name;
        Processes = this.Processes;
        DisplayNames = this.DisplayNames;
        Services = this.Services;
    }
}

/// <summary>
/// Detection matches whole executable base names only; a name that merely contains a catalogued
/// name does not match.
/// </summary>
public static class RemoteTools
{
    /// <summary>Names of every running process, compared case-insensitively.</summary>
    public static HashSet<string> RunningProcessNames()
    {
        // OrdinalIgnoreCase lets a reported name such as "AnyDesk" match the lowercase entry
        // "anydesk" in All.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If GetProcesses throws, an empty set is returned. If reading one ProcessName throws
        // partway through, the loop stops there and the set holds only the names gathered before
        // it, so detection can silently miss tools.
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                // Each Process object is disposed right after its name is read. Several instances
                // of one program collapse into a single entry in the set.
                using (p) set.Add(p.ProcessName);
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Takes a new process snapshot on every call. Nothing is cached between calls.
    /// </summary>
    public static IReadOnlyList<RemoteTool> RunningNow() => RunningIn(RunningProcessNames());

    /// <summary>
    /// Keeps the order of All and lists each tool once, however many of its processes match.
    /// Case-insensitive matching depends on the comparer of the set passed in: a case-sensitive set
    /// with "TeamViewer_Service" would match nothing, while the set from RunningProcessNames
    /// matches the TeamViewer entry.
    /// </summary>
    public static IReadOnlyList<RemoteTool> RunningIn(System.Collections.Generic.ISet<string> processNames)
        => All.Where(t => t.Processes.Any(processNames.Contains)).ToList();

    /// <summary>Known remote-control products. Processes are the executable base names as Windows reports them.</summary>
    public static readonly RemoteTool[] All =
    [
        new("anydesk", "AnyDesk",
            Processes: ["anydesk"], DisplayNames: ["anydesk"], Services: ["anydesk"]),
        new("teamviewer", "TeamViewer",
            Processes: ["teamviewer", "teamviewer_service", "tv_w32", "tv_x64"],
            DisplayNames: ["teamviewer"], Services: ["teamviewer"]),
        new("quicksupport", "TeamViewer QuickSupport",
            Processes: ["teamviewerqs", "teamviewerqs_en", "quicksupport"],
            DisplayNames: ["quicksupport"], Services: []),
        new("rustdesk", "RustDesk",
            Processes: ["rustdesk"], DisplayNames: ["rustdesk"], Services: ["rustdesk"]),
        new("ultraviewer", "UltraViewer",
            Processes: ["ultraviewer_desktop", "ultraviewer_service", "ultraviewer"],
            DisplayNames: ["ultraviewer"], Services: ["ultraviewer"]),
        new("chromeremote", "Chrome Remote Desktop",
            Processes: ["remoting_host", "remoting_desktop"],
            DisplayNames: ["chrome remote desktop"], Services: ["chromoting"]),
        new("screenconnect", "ScreenConnect / ConnectWise Control",
            Processes: ["screenconnect.clientservice", "screenconnect.windowsclient", "connectwisecontrol.client"],
            DisplayNames: ["screenconnect", "connectwise control"], Services: ["screenconnect"]),
        new("splashtop", "Splashtop",
            Processes: ["srservice", "srmanager", "strwinclt", "srserver"],
            DisplayNames: ["splashtop"], Services: ["splashtopremoteservice", "srservice"]),
        new("aeroadmin", "AeroAdmin",
            Processes: ["aeroadmin"], DisplayNames: ["aeroadmin"], Services: ["aeroadmin"]),
        new("supremo", "Supremo",
            Processes: ["supremo", "supremoservice", "supremohelper"],
            DisplayNames: ["supremo"], Services: ["supremoservice", "supremo"]),
        new("logmein", "LogMeIn",
            Processes: ["logmein", "lmiguardiansvc", "lmi_rescue", "logmeinsystray"],
            DisplayNames: ["logmein"], Services: ["logmein", "lmiguardian"]),
        new("ammyy", "Ammyy Admin",
            Processes: ["aa_v3", "ammyy_admin", "ammyy"],
            DisplayNames: ["ammyy"], Services: ["ammyy"])
    ];
}
