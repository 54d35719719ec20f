using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>
/// The state of "Storage Sense". On a work PC it is often already decided. Where it is, it cannot be
/// turned off or changed here, and we say so rather than switching it on.
/// </summary>
internal sealed record StorageSenseState(
    bool On,
    int Cadence,
    bool? PolicyOn,
    int? PolicyCadence)
{
    /// <summary>May this be switched on or off here?</summary>
    public bool CanToggle => PolicyOn is null;

    /// <summary>
    /// The schedule can be chosen only when no policy fixes it and no policy has turned Storage
    /// Sense off; a policy that turns it on still leaves the schedule free.
    /// </summary>
    public bool CanSetCadence => PolicyCadence is null && PolicyOn != false;

    /// <summary>The cadence that is actually in force, which a policy overrides.</summary>
    public int EffectiveCadence => PolicyCadence ?? Cadence;

    /// <summary>
    /// A policy value wins over the user's own, in either direction.
    /// </summary>
    public bool EffectiveOn => PolicyOn ?? On;
}

internal static class StorageSense
{
    public const string UserKey = @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";
    public const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\StorageSense";

    // The values Storage Sense settings store:
    // 01 is "On", and 04 is "clean temporary files", which is written when turning Storage Sense on
    // if it was never set. 2048 is the schedule, in days: 1, 7, 30 or 0, which is "when space is low".
    private const string OnValue = "01";
    private const string TempValue = "04";
    private const string CadenceValue = "2048";

    /// <summary>The cadences Windows offers, in the order it lists them.</summary>
    public static readonly int[] Cadences = { 1, 7, 30, 0 };

    public static string CadenceLabel(int cadence) => cadence switch
    {
        1 => "Every day",
        7 => "Every week",
        30 => "Every month",
        _ => "When free space is low",
    };

    public static bool IsValidCadence(int cadence) => Array.IndexOf(Cadences, cadence) >= 0;

    /// <summary>Reads Storage Sense as the signed-in user has it.</summary>
    public static StorageSenseState Read() =>
        Read(Registry.CurrentUser, UserKey, Registry.LocalMachine, PolicyKey);

    /// <summary>Tests call this directly, so the hive is a parameter.</summary>
    public static StorageSenseState Read(RegistryKey userRoot, string userKey,
                                         RegistryKey? policyRoot, string? policyKey)
    {
        // Defaults stand when the key or a value is missing, unreadable or not a DWORD: off, and
        // 0, "when space is low".
        bool on = false;
        int cadence = 0;

        try
        {
            using RegistryKey? key = userRoot.OpenSubKey(userKey);
            if (key?.GetValue(OnValue) is int o) on = o == 1;
            // A schedule Windows does not offer is ignored, so Cadence is always one of Cadences.
            if (key?.GetValue(CadenceValue) is int c && IsValidCadence(c)) cadence = c;
        }
        catch (Exception ex)
        {
            Log.Error("boost.sense.read", ex);
        }

        bool? policyOn = null;
        int? policyCadence = null;

        // Passing null for either skips policy entirely, which is how the setters re-read only
        // what they wrote.
        if (policyRoot is not null && policyKey is not null)
        {
            try
            {
                using RegistryKey? key = policyRoot.OpenSubKey(policyKey);
                if (key?.GetValue("AllowStorageSenseGlobal") is int a)
                    policyOn = a == 1;
                // An unknown policy schedule is treated as no policy, leaving the user free to
                // choose.
                if (key?.GetValue("ConfigStorageSenseGlobalCadence") is int d && IsValidCadence(d))
                    policyCadence = d;
            }
            catch { /* No policy is not a failure. */ }
        }

        return new StorageSenseState(on, cadence, policyOn, policyCadence);
    }

    /// <summary>Turns Storage Sense on or off, for the signed-in user.</summary>
    public static (bool ok, string message) SetEnabled(bool on)
    {
        // Capture happens before the write so undo holds the prior values; if it fails the change
        // still goes ahead, just with no undo action recorded.
        string[]? captured = null;
        try { captured = ToolboxJournal.CaptureStorageSense(OnValue, TempValue); }
        catch (Exception ex) { Log.Error("boost.sense.capture", ex); }

        // State is read fresh here so the policy check sees what is in force now, not what the
        // page last showed.
        var result = SetEnabled(Registry.CurrentUser, UserKey, Read(), on);
        if (result.ok)
            ToolboxJournal.Record("Storage", "Storage Sense turned " + (on ? "on" : "off"),
                $@"HKCU\{UserKey}: value {OnValue} = {(on ? 1 : 0)}" +
                (on ? " (and 04 = 1, clean temporary files, if it was never set)" : "") +
                ". Undo puts the previous values back.",
                captured is not null ? "boost.undo.storagesense" : null, captured);
        return result;
    }

    public static (bool ok, string message) SetEnabled(RegistryKey userRoot, string userKey,
                                                       StorageSenseState current, bool on)
    {
        // Any policy blocks the toggle, even one that agrees with the requested state.
        if (!current.CanToggle)
            return (false, "Your organisation has turned Storage Sense " +
                           (current.PolicyOn == true ? "on" : "off") +
                           " on this PC, so it can't be changed here.");

        try
        {
            // CreateSubKey opens the key or makes it, so a user who never touched Storage Sense
            // can still turn it on.
            using (RegistryKey key = userRoot.CreateSubKey(userKey, writable: true)
                   ?? throw new InvalidOperationException($"cannot open {userKey}"))
            {
                key.SetValue(OnValue, on ? 1 : 0, RegistryValueKind.DWord);

                // Without this value Storage Sense is off no matter what OnValue says, and it is the
                // usual reason "I turned it on and nothing happened".
                if (on && key.GetValue(TempValue) is null)
                    key.SetValue(TempValue, 1, RegistryValueKind.DWord);
            }

            // Reading back confirms the write landed; a value that still differs is reported
            // rather than claimed as done.
            var after = Read(userRoot, userKey, null, null);
            if (after.On != on) return (false, "Windows did not save the change.");

            Log.Write("boost.sense", "storage sense -> " + (on ? "on" : "off"));
            return (true, on
                ? "Storage Sense is on. Windows will clear temporary files " +
                  CadenceLabel(after.Cadence).ToLowerInvariant() + "."
                : "Storage Sense is off. Windows won't clean up by itself.");
        }
        catch (Exception ex)
        {
            Log.Error("boost.sense.set", ex);
            return (false, "Could not change Storage Sense: " + ex.Message);
        }
    }

    /// <summary>How often Storage Sense runs, when it does not choose for itself.</summary>
    public static (bool ok, string message) SetCadence(int cadence)
    {
        string[]? captured = null;
        try { captured = ToolboxJournal.CaptureStorageSense(CadenceValue); }
        catch (Exception ex) { Log.Error("boost.sense.capture", ex); }

        var result = SetCadence(Registry.CurrentUser, UserKey, Read(), cadence);
        if (result.ok)
            ToolboxJournal.Record("Storage", "Storage Sense schedule set to \"" +
                CadenceLabel(cadence).ToLowerInvariant() + "\"",
                $@"HKCU\{UserKey}: value {CadenceValue} = {cadence}. Undo puts the previous schedule back.",
                captured is not null ? "boost.undo.storagesense" : null, captured);
        return result;
    }

    public static (bool ok, string message) SetCadence(
        RegistryKey userRoot, string userKey, StorageSenseState current, int cadence)
    {
        // Checked first, so an invalid number is never written even where no policy applies.
        if (!IsValidCadence(cadence))
            return (false, "That schedule isn't one Windows offers.");

        if (current.PolicyCadence is not null)
            return (false, "Your organisation set the schedule to \"" +
                           CadenceLabel(current.PolicyCadence.Value).ToLowerInvariant() +
                           "\", so it can't be changed here.");

        // Refused because a schedule would never run while policy keeps Storage Sense off.
        if (current.PolicyOn == false)
            return (false, "Your organisation has turned Storage Sense off on this PC.");

        try
        {
            using (RegistryKey key = userRoot.CreateSubKey(userKey, writable: true)
                   ?? throw new InvalidOperationException($"cannot open {userKey}"))
                key.SetValue(CadenceValue, cadence, RegistryValueKind.DWord);

            var after = Read(userRoot, userKey, null, null);
            if (after.Cadence != cadence) return (false, "Windows did not save the change.");

            Log.Write("boost.sense", "storage sense cadence -> " + cadence);
            // Saving a schedule while Storage Sense is off succeeds, but the message says it will
            // not run until turned on.
            return (true, "Storage Sense will run: " + CadenceLabel(cadence).ToLowerInvariant() + "." +
                          (after.On ? "" : " Turn it on for this to happen."));
        }
        catch (Exception ex)
        {
            Log.Error("boost.sense.cadence", ex);
            return (false, "Could not change the schedule: " + ex.Message);
        }
    }
}
