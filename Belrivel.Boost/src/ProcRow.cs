/*
 * Turns one ProcInfo snapshot into the display strings for a row. The constructor and Update
 * format the snapshot, and Set raises a change event only for a string that actually differs. A
 * refresh that brings identical numbers therefore raises no events at all.
 */
using System.ComponentModel;

namespace Belrivel.Boost;

// One running app in the Task Manager-style list. The Title/Sub/Cpu/Mem/Io
// properties raise PropertyChanged when they change, so existing rows update their
// numbers without being recreated.
internal sealed class ProcRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; }             // name, or name|pid in per-process view
    public string Name { get; }
    public ProcInfo Info { get; private set; }

    public string Title { get; private set; } = "";
    public string Sub { get; private set; } = "";
    public string Cpu { get; private set; } = "";
    public string Mem { get; private set; } = "";
    public string Io { get; private set; } = "";
    public string MemTip { get; private set; } = "";

    public ProcRow(ProcInfo p)
    {
        Name = p.Name;
        Key = KeyOf(p);
        Info = p;
        Update(p);
    }

    /// <summary>
    /// A Pid above 0 marks a single process, so the key becomes, for example, "chrome|1234". A Pid
    /// of 0 or below marks a grouped entry, keyed by the bare name. Across refreshes the view
    /// matches snapshots to existing rows by this key.
    /// </summary>
    public static string KeyOf(ProcInfo p) =>
        p.Pid > 0 ? p.Name + "|" + p.Pid : p.Name;

    public void Update(ProcInfo p)
    {
        // Info is swapped in first and raises no event of its own. Sorting and filtering read
        // these raw numbers, while the display reads the formatted strings below.
        Info = p;
        Set(nameof(Title), Title, p.Description ?? p.Name, v => Title = v);
        // There are two layouts. A per-process row (Pid > 0) lists the PID, the parent and the
        // child count. A grouped row shows the copy count only when it is above 1, and says
        // "background" when no window is open, e.g. Count 3 with no window gives "name.exe · 3
        // processes · background".
        string sub = p.Pid > 0
            ? $"{p.Name}.exe · PID {p.Pid}"
              + (p.ParentName != null ? " · started by " + p.ParentName : "")
              + (p.Children > 0 ? " · " + Fmt.Plural(p.Children, "child process", "child processes") : "")
              + (p.HasWindow ? " · open window" : "")
            : p.Name + ".exe" + (p.Count > 1 ? $" · {p.Count} processes" : "")
              + (p.HasWindow ? " · open window" : " · background");
        Set(nameof(Sub), Sub, sub, v => Sub = v);
        // Values below 0.05 print as "0%" rather than "0.0%". Others keep one decimal, so 12.34
        // shows as "12.3%".
        Set(nameof(Cpu), Cpu, p.CpuPercent < 0.05 ? "0%" : $"{p.CpuPercent:0.0}%", v => Cpu = v);
        Set(nameof(Mem), Mem, Fmt.Bytes(p.WorkingSet), v => Mem = v);
        Set(nameof(Io), Io, ProcessManager.IoText(p.IoPerSec), v => Io = v);
        Set(nameof(MemTip), MemTip,
            "In memory: " + Fmt.Bytes(p.WorkingSet) + "\n" +
            "Private (committed): " + Fmt.Bytes(p.PrivateBytes), v => MemTip = v);
    }

    private void Set(string prop, string old, string value, Action<string> assign)
    {
        // Equal strings return early, so unchanged values raise no event.
        if (old == value) return;
        assign(value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
