using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using Belrivel.Core;
using static Belrivel.Core.Notify;

namespace Belrivel.App;

/// <summary>
/// The alert inbox. Every raised alert ALWAYS lands here, up to
/// <see cref="MaxAlerts"/>; a desktop pop-up is a separate, rarer thing. A notification
/// that pops up too often is disabled entirely, so the pop-up has a daily budget and a
/// quiet-hours window — and anything held back is still found here.
/// </summary>
public sealed class NotificationService
{
    /// <summary>
    /// Oldest alerts past this count are dropped on every raise, and a longer file is cut to this
    /// many on load.
    /// </summary>
    public const int MaxAlerts = 50;

    /// <summary>How many pop-ups a day before the rest go to the Center quietly.</summary>
    public const int DailyBudget = 2;

    /// <summary>Newest first.</summary>
    public ObservableCollection<Note> Alerts { get; } = [];
    private readonly Dispatcher _ui;

    /// <summary>How many alerts are newer than when the user last opened the Center.</summary>
    public int Unread
    {
        get
        {
            // An alert is unread when its own timestamp is later than the last MarkSeen; with no
            // mark stored, every alert counts.
            var seen = Settings.Get("notify.seen_at", DateTime.MinValue);
            return Alerts.Count(a => a.At > seen);
        }
    }

    /// <summary>Fires with an alert that should also pop up on the desktop.</summary>
    public event EventHandler<Note>? Popup;
    /// <summary>Fires whenever <see cref="Unread"/> may have changed.</summary>
    public event EventHandler? UnreadChanged;

    /// <summary>
    /// A static field, so the path is fixed by AppPaths.Data when the class is first used.
    /// </summary>
    private static readonly string StorePath = Path.Combine(AppPaths.Data, "alerts.json");

    public NotificationService(Dispatcher ui)
    {
        _ui = ui;
        // The file is read before subscribing, so stored alerts are already in place when the
        // first raise arrives.
        Load();
        // Raised on worker threads (feature monitors), so hop to the UI thread.
        Notify.Raised += (_, note) => _ui.BeginInvoke(() => OnRaised(note));

        // Sources ask whether a pop-up would get through the budget WITHOUT spending it.
        Notify.CanPopUp = k => !Enabled || WouldPopUp(k, DateTime.Now);
    }

    // ── Preferences (settings.json — shared with the feature monitors) ──

    public static bool Enabled { get => Settings.Get("notify.enabled", true); set => Settings.Set("notify.enabled", value); }
    public static bool QuietHoursOn { get => Settings.Get("notify.quiet_hours", true); set => Settings.Set("notify.quiet_hours", value); }

    // 22:00–07:00.
    public static bool InQuietHours(DateTime t) => t.Hour >= 22 || t.Hour < 7;

    /// <summary>The user opened the Center — everything currently there has been seen.</summary>
    public void MarkSeen()
    {
        Settings.Set("notify.seen_at", DateTime.Now);
        UnreadChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What a raise would decide, purely. This only SIMULATES the decision; it does
    /// not spend the budget.</summary>
    public static bool WouldPopUp(NotifyKind kind, DateTime at)
    {
        // Critical alerts skip the switch, quiet hours and budget, and are not counted against the
        // budget.
        if (kind == NotifyKind.Critical) return true;
        if (!Enabled) return false;
        if (QuietHoursOn && InQuietHours(at)) return false;
        // The counter belongs to one calendar day: a stored day that differs from today counts as
        // zero used, so the budget resets without a separate job.
        var day = at.ToString("yyyy-MM-dd");
        var used = Settings.Get<string>("notify.day", "") == day
            ? Settings.Get("notify.count", 0) : 0;
        // With a budget of 2, the third non-critical pop-up of a day is refused.
        return used < DailyBudget;
    }

    public void Clear()
    {
        Alerts.Clear();
        Save();
        UnreadChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnRaised(Note note)
    {
        // Inserting at index 0 keeps Alerts newest-first, so trimming from the end drops the
        // oldest.
        Alerts.Insert(0, note);
        while (Alerts.Count > MaxAlerts) Alerts.RemoveAt(Alerts.Count - 1);
        // Saved before the pop-up decision, so the alert persists whatever that decision is.
        Save();
        UnreadChanged?.Invoke(this, EventArgs.Empty);

        // The alert STAYS in the Center regardless; the budget only decides whether
        // it also pops up on the screen. Too many pop-ups is how a tool gets disabled.
        if (ShouldPopUp(note))
            Popup?.Invoke(this, note);
        else
            Log.Write("notify", $"kept in Alerts only (budget/quiet/off): {note.Kind} {note.Title}");
    }

    /// <summary>Whether an alert that was already raised still gets the desktop pop-up now.
    /// Unlike <see cref="WouldPopUp"/> this SPENDS the budget — it is called once per alert,
    /// from <see cref="OnRaised"/> only.</summary>
    private static bool ShouldPopUp(Note note)
    {
        if (note.Kind == NotifyKind.Critical) return true;
        if (!Enabled) return false;
        if (QuietHoursOn && InQuietHours(note.At)) return false;

        // These checks must match WouldPopUp, or a source told "would pop up" would then be held
        // back.
        var day = note.At.ToString("yyyy-MM-dd");
        var used = Settings.Get<string>("notify.day", "") == day ? Settings.Get("notify.count", 0) : 0;
        if (used >= DailyBudget) return false;

        // Day and count are written together, so a new day starts the counter at 1.
        Settings.Set("notify.day", day);
        Settings.Set("notify.count", used + 1);
        return true;
    }

    public static string Emoji(NotifyKind k) => k switch
    {
        NotifyKind.Critical => "⛔",
        NotifyKind.Warn => "⚠\uFE0F",
        NotifyKind.Success => "✅",
        _ => "ℹ\uFE0F",
    };

    // ── Persistence ──

    private void Load()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            var loaded = JsonSerializer.Deserialize<List<Note>>(File.ReadAllText(StorePath));
            if (loaded == null) return;
            // Trusts the stored order to be newest-first, the order Save writes.
            foreach (var a in loaded.Take(MaxAlerts)) Alerts.Add(a);
        }
        catch (Exception ex) { Log.Error("alerts", ex); }
    }

    private void Save()
    {
        try
        {
            // Writing to a temporary file and then moving it over the store means a crash
            // mid-write leaves the previous file intact.
            var tmp = StorePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Alerts.ToList()));
            File.Move(tmp, StorePath, overwrite: true);
        }
        catch (Exception ex) { Log.Error("alerts", ex); }
    }
}
