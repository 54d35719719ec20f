using System.IO;
using Belrivel.Core;

namespace Belrivel.App.Direct;

/// <summary>
/// The tiny diary an update keeps while it finds out whether the version it installed really works.
///
/// Where does the IDEA come from: an update shouldn't be a one-way door - if the new version turns
/// out to be a problem there should be a clear way back, without anyone having to go and find an
/// old installer.
///
/// HOW IT WORKS (small on purpose):
///  - Next to the running Belrivel.exe sit TWO files worth knowing: the marker
///    (<see cref="MarkerName"/>: "which version was installed, which one was there before + how many
///    times it has already started") and - exactly AS LONG AS a trial is running - the previous
///    version's program file (<see cref="PrevName"/>, a copy taken BEFORE the update replaces it).
///  - If the marker does not belong to the running version, or there is no previous program file,
///    or the previous version is not older - the diary is cleared: no trial, no record.
///  - Starts of the new version before it is confirmed get counted (starts+1 in the diary).
///  - Once the new version has run for <see cref="ConfirmAfter"/>, it is confirmed: the diary is
///    deleted, so is the copy of the old program file.
///  - When the counter reaches <see cref="MaxStarts"/> (or the version is known to be bad) the
///    decision is to go back to the previous version's program file.
///
/// All pure file functions (no UI, no process handling).
/// </summary>
public static class UpdateTrial
{
    /// <summary>Name of the marker file next to the main program file. Not a perfect secret - it is not a security function,
    /// it is a start-up counter.</summary>
    public const string MarkerName = "Belrivel.trial";

    /// <summary>The copy of the PREVIOUS version's program file, placed alongside ONLY for the duration of a running
    /// trial. It is the exact file that gets used for going back if the new version fails.</summary>
    public const string PrevName = "Belrivel.prev.exe";

    /// <summary>File name of the program used when going back to the previous version.</summary>
    public const string RollbackExeName = "Belrivel.rollback.exe";

    /// <summary>Key under which it is remembered which version was gone back from.</summary>
    public const string RolledBackKey = "update.rolled_back_version";

    /// <summary>After that many starts without a confirmation the decision is already 'go back'.</summary>
    public const int MaxStarts = 2;

    /// <summary>4-digit assembly versions normalise to 3: updates are issued as three-digit numbers.</summary>
    private static Version Norm(Version v) =>
        new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>How long the new version has to run before the trial is confirmed (20 seconds).</summary>
    public static readonly TimeSpan ConfirmAfter = TimeSpan.FromSeconds(20);

    public static string MarkerPath(string dir) => Path.Combine(dir, MarkerName);

    /// <summary>The copy of the previous version's program file, alongside - see <see cref="PrevName"/>.</summary>
    public static string PrevPath(string dir) => Path.Combine(dir, PrevName);

    /// <summary>Marker = which version was placed on top and which one was previously there + how many times it has started.</summary>
    public sealed record Marker(Version Version, Version Previous, int Starts);

    /// <summary>
    /// Returns null when there is no marker or it cannot be read. A marker with the wrong shape
    /// comes back as 0.0.0 / 0.0.0 / 0 instead, and Decide then answers Clear because 0.0.0 never
    /// equals a running version.
    /// </summary>
    public static Marker? Read(string dir)
    {
        try
        {
            var p = MarkerPath(dir);
            if (!File.Exists(p)) return null;
            var parts = File.ReadAllText(p).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The expected content is exactly three space-separated fields: "new previous starts",
            // for example "1.4.2 1.4.1 1". A negative count counts as malformed.
            if (parts.Length != 3 || !Version.TryParse(parts[0], out var v) ||
                !Version.TryParse(parts[1], out var prev) || !int.TryParse(parts[2], out var n) || n < 0)
                return new Marker(new Version(0, 0, 0), new Version(0, 0, 0), 0);
            return new Marker(Norm(v), Norm(prev), n);
        }
        catch { return null; }
    }

    public static bool Write(string dir, Marker m)
    {
        try
        {
            var p = MarkerPath(dir);
            // The marker is written to a side file and then moved over the real one, so a crash
            // mid-write leaves the old marker whole, not a truncated one.
            var tmp = p + ".tmp";
            File.WriteAllText(tmp, $"{m.Version.ToString(3)} {m.Previous.ToString(3)} {m.Starts}");
            File.Move(tmp, p, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("update", "trial marker not written: " + ex.Message);
            return false;
        }
    }

    public enum Decision
    {
        /// <summary>No trial running (no marker).</summary>
        None,
        /// <summary>The marker does not fit this version or there is nothing to go back to — clear it.</summary>
        Clear,
        /// <summary>A start of the new version during the trial — count it.</summary>
        Count,
        /// <summary>Too many starts without confirmation (or known bad) — go back to the older
        /// version's program file (<see cref="PrevPath"/>).</summary>
        RollBack,
    }

    /// <summary>
    /// Pure decision table - which start-up sees which state.
    /// self: version of the running program.
    /// </summary>
    public static Decision Decide(Marker? m, Version self, bool prevExists, bool knownBad = false,
        int maxStarts = MaxStarts)
    {
        if (m is null) return Decision.None;
        // The checks run in this order. A marker left by another version, a missing previous
        // program file, or a "previous" that is not older all end the trial and never cause a
        // rollback.
        if (m.Version != Norm(self) || !prevExists || m.Previous >= m.Version)
            return Decision.Clear;                 // nothing to roll back to (or already back)
        // With MaxStarts 2, starts 0 and 1 are counted and the third start rolls back. knownBad
        // skips the count.
        if (knownBad || m.Starts >= maxStarts) return Decision.RollBack;
        return Decision.Count;
    }

    /// <summary>
    /// Update about to be placed. Writes the marker - and saves the soon-to-be-replaced previous
    /// version's program file <paramref name="installExe"/> next to it, so a later go-back has a file
    /// to go back to (see <see cref="PrevName"/>). newVersion - the version that is coming in;
    /// installedVersion - which one was on the computer before. Returns false if the trial cannot be
    /// set up.
    /// </summary>
    public static bool Begin(string dir, string installExe, Version? newVersion, Version? installedVersion)
    {
        // Without a known installed version or an existing program file, nothing can be kept to go
        // back to, so no trial begins.
        if (installedVersion is null || !File.Exists(installExe)) return false;
        try
        {
            // By default the version being replaced becomes the rollback target.
            var keep = Norm(installedVersion);
            var prev = Read(dir);
            // Update after an update (old trial not yet confirmed): the older version stays the
            // go-back target - the older program file saved BEFORE that is retained.
            if (prev is not null && prev.Version == keep && prev.Previous < keep &&
                File.Exists(PrevPath(dir)))
                keep = prev.Previous;
            else
                File.Copy(installExe, PrevPath(dir), overwrite: true);
            // Starts begins at 0 for the version coming in. The null-forgiving operator means a
            // null newVersion throws here, and the catch turns that into a cleared, failed trial.
            if (Write(dir, new Marker(Norm(newVersion!), keep, 0)))
            {
                Log.Write("update", $"trial started: v{Norm(newVersion!).ToString(3)} (v{keep.ToString(3)} kept as {PrevName} until it starts)");
                return true;
            }
        }
        catch (Exception ex) { Log.Write("update", "no rollback copy kept: " + ex.Message); }
        // Any failure removes both the marker and the copy, so a half-made trial is never left
        // behind.
        Clear(dir, null);
        return false;
    }

    /// <summary>Counts one more start of the new version in the marker.</summary>
    public static void CountStart(string dir, Marker m) => Write(dir, m with { Starts = m.Starts + 1 });

    /// <summary>
    /// The new version failed at start — before the trial has been confirmed.
    /// Sets the counter to the limit so the next start decides to go back.
    /// </summary>
    public static void MarkFailed(string dir, Version self)
    {
        var m = Read(dir);
        // Only the running version's own unconfirmed trial is marked. Starts already at or above
        // the limit stay as they are.
        if (m is not null && m.Version == Norm(self) && m.Starts < MaxStarts)
        {
            // Raising Starts to MaxStarts makes the next Decide return RollBack.
            Write(dir, m with { Starts = MaxStarts });       // next start -> RollBack
            Log.Write("update", $"v{m.Version.ToString(3)} failed at start - the next start goes back to v{m.Previous.ToString(3)}");
        }
    }

    /// <summary>
    /// Trial confirmed: drop marker and leftover.
    /// Returns whether a trial of this version had been running.
    /// </summary>
    public static bool Confirm(string dir, Version self)
    {
        var m = Read(dir);
        if (m is null) return false;
        // Another version's marker is left for that version's own Decide to clear.
        if (m.Version != Norm(self)) return false;           // another version signs in: not our trial to confirm
        Clear(dir, $"v{m.Version.ToString(3)} started fine");
        return true;
    }

    /// <summary>
    /// Remove marker + leftover; logs only if something was there.
    /// </summary>
    public static void Clear(string dir, string? why)
    {
        // The state is captured before deleting, so the log entry only appears when a marker or a
        // previous program file actually existed.
        var had = File.Exists(MarkerPath(dir)) || File.Exists(PrevPath(dir));
        // Each delete runs on its own and swallows its errors, so a locked marker still lets the
        // program copy be removed.
        try { if (File.Exists(MarkerPath(dir))) File.Delete(MarkerPath(dir)); } catch { }
        try { if (File.Exists(PrevPath(dir))) File.Delete(PrevPath(dir)); } catch { }
        if (had && why is not null) Log.Write("update", "update trial closed: " + why);
    }
}
