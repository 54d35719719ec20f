/*
 * Applies and reverts the security board's changes in two halves. The UI-side factories return
 * actions that confirm with the user, launch an elevated child by task id, journal the result and
 * post a message for the board item. The elevated side checks the fix id and backup key, captures
 * the prior state into a JSON backup named by that key, then applies the change through registry
 * writes, netsh or PowerShell. Undo reloads the backup by key, checks it belongs to the same fix,
 * restores each captured value, and deletes the backup only when every step succeeded. AutoPlay
 * runs unelevated and carries its captured value base64-encoded in the journal arguments instead
 * of a backup file.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Belrivel.Core;
using Belrivel.Core.Theme;

namespace Belrivel.Security;

/// <summary>
/// The security board's changes (HKLM policy and service keys, the Windows Firewall profiles,
/// Defender preferences, the built-in Guest account, and AutoPlay for the current account).
/// <para>
/// <b>Reversibility.</b> Reversible switches capture the registry values and settings they are
/// about to change in the elevated run itself and park the result in a per-change backup for the
/// undo action; the journal row then gets an undo via the undo task. Defender's signature update
/// cannot be undone, because it only adds definitions.
/// </para>
/// </summary>
public static class Fixes
{
    /// <summary>
    /// TaskId is the elevated apply entry passed to Elevation.RunAsync and used as the log tag by
    /// Run and Ps. UndoTaskId is stored in the journal row for reversible fixes, together with the
    /// arguments [fixId, key], which have the form RunUndoElevated checks.
    /// </summary>
    public const string TaskId = "security.fix";
    public const string UndoTaskId = "security.undo";

    /// <summary>Local (non-elevated) undo used by the AutoPlay switch path below.</summary>
    public const string LocalAutoPlayUndoId = "security.undo_autoplay_user";

    /// <summary>
    /// Area is the journal area for every row recorded here. BackupArea is the area passed to every
    /// AdminBackup save, load and delete call, so a backup written by RunElevated is found again by
    /// RunUndoElevated.
    /// </summary>
    internal const string Area = "Security";
    private const string BackupArea = "security";

    /// <summary>
    /// AutoPlayKey is an HKCU path written without elevation; the others are HKLM paths shared by
    /// capture, apply and undo, so a path change must be made in all three places at once.
    /// </summary>
    private const string AutoPlayKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers";
    private const string AutoPlayValue = "DisableAutoplay";
    private const string TsKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string RaKey = @"SYSTEM\CurrentControlSet\Control\Remote Assistance";
    private const string UacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string FwKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
    private const string MrxKey = @"SYSTEM\CurrentControlSet\Services\mrxsmb10";
    private const string WksKey = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation";

    /// <summary>
    /// The stages run in order and each has its own exit code: 10 if disabling the SMB1Protocol
    /// feature throws, 11 if turning off the server flag fails, 12 if rewriting the Workstation
    /// dependency list fails, and 13 if setting mrxsmb10 Start to 4 (disabled) fails. Because of
    /// this order, codes 11 to 13 mean earlier stages already took effect, which is why Elevated
    /// journals them. The dependency list is rewritten only when a MRxSmb10 entry (matched
    /// case-insensitively) was actually removed, and the whole mrxsmb10 block is skipped when that
    /// key does not exist.
    /// </summary>
    internal const string Smb1OffScript =
        "$ErrorActionPreference='Stop';" +
        "try { $f = Get-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -ErrorAction SilentlyContinue; if ($f -and $f.State -notlike 'Disabled*') { Disable-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -NoRestart | Out-Null } } catch { exit 10 };" +
        "try { if (Get-Command Set-SmbServerConfiguration -ErrorAction SilentlyContinue) { if ((Get-SmbServerConfiguration).EnableSMB1Protocol) { Set-SmbServerConfiguration -EnableSMB1Protocol $false -Force | Out-Null } } } catch { exit 11 };" +
        "$m='HKLM:\\SYSTEM\\CurrentControlSet\\Services\\mrxsmb10';" +
        "if (Test-Path $m) { try { $w='HKLM:\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation';" +
        "  $dep=@((Get-ItemProperty $w -Name DependOnService).DependOnService);" +
        "  $new=[string[]]@($dep | Where-Object { $_ -and $_ -ine 'MRxSmb10' });" +
        "  if ($new.Count -ne $dep.Count) { Set-ItemProperty $w -Name DependOnService -Value $new -Type MultiString } } catch { exit 12 };" +
        " try { Set-ItemProperty $m -Name Start -Value 4 -Type DWord } catch { exit 13 } };" +
        "exit 0";

    /// <summary>
    /// Messages maps a board item id to the latest text shown under its button, and every read and
    /// write of it takes the Gate lock.
    /// </summary>
    private static readonly Dictionary<string, string> Messages = new();
    private static readonly object Gate = new();

    /// <summary>
    /// Keyed by the same ids as KnownFixes. WhatChanges and ConfirmTitle feed the confirm dialog,
    /// and JournalTitle and JournalDetail feed the journal row. Reversible decides whether Elevated
    /// creates a backup key, so it must agree with UndoableFixes. RunElevated requires two
    /// arguments exactly when the fix is undoable, so a mismatch makes every run return 2.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, FixInfo> Info =
        new Dictionary<string, FixInfo>(StringComparer.Ordinal)
        {
            ["firewall"] = new("Turn on Windows Firewall",
                "Turn on Windows Firewall for all networks (domain, private and public).\n\nApps you have already allowed keep working.",
                "Windows Firewall turned on for all networks",
                "Domain, private and public firewall profiles set to On. Undo puts each profile back to its earlier on/off state.", Reversible: true),
            ["rdp"] = new("Turn off Remote Desktop",
                "Turn off Remote Desktop: this PC stops accepting Remote Desktop sign-ins (HKLM ...\\Terminal Server, fDenyTSConnections = 1).\n\nIf you are connected over Remote Desktop now you will be disconnected, and you cannot connect again until it is turned back on at this PC.",
                "Remote Desktop turned off",
                "fDenyTSConnections set to 1 under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server. Undo restores the earlier value (Remote Desktop on again if it was on).", Reversible: true),
            ["ra"] = new("Turn off Remote Assistance",
                "Turn off Remote Assistance: helpers can no longer connect with an invitation (HKLM ...\\Remote Assistance, fAllowToGetHelp = 0).\n\nQuick Assist still works.",
                "Remote Assistance turned off",
                "fAllowToGetHelp set to 0 under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Remote Assistance. Undo restores the earlier value.", Reversible: true),
            ["uac"] = new("Restore User Account Control",
                "Put User Account Control back to the Windows default: UAC on, Windows asks before programs make system changes, on the secure desktop (EnableLUA = 1, ConsentPromptBehaviorAdmin = 5, PromptOnSecureDesktop = 1).\n\nIf UAC was fully off, a restart is needed to finish.",
                "User Account Control set to the Windows default",
                "EnableLUA = 1, ConsentPromptBehaviorAdmin = 5, PromptOnSecureDesktop = 1 under HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System. Undo restores the three earlier values (restart needed).", Reversible: true),
            ["smb1"] = new("Switch off SMBv1",
                "Switch off SMBv1 (old file sharing): remove the \"SMB 1.0/CIFS File Sharing Support\" Windows feature, stop the SMBv1 server and disable the SMBv1 client driver.\n\nVery old network drives or printers that only speak SMBv1 stop working with this PC. A restart finishes the change.",
                "SMBv1 (old file sharing) switched off",
                "SMB1Protocol feature removed, SMBv1 server off, mrxsmb10 driver disabled and taken out of the Workstation service's dependencies. Undo turns back on exactly what was on before (restart needed).", Reversible: true),
            ["guest"] = new("Switch off the Guest account", "Switch off the built-in Guest account of this PC. It is disabled, not deleted.",
                "Guest account switched off", "The built-in Guest account was disabled. Undo enables it again if it was enabled before.", Reversible: true),
            ["pua"] = new("Turn on unwanted-app blocking",
                "Turn on Microsoft Defender's blocking of potentially unwanted apps (PUA protection = Enabled): adware, bundled toolbars and miners are blocked when they download or install.",
                "Microsoft Defender unwanted-app blocking turned on", "Defender PUAProtection set to Enabled. Undo puts back the earlier setting (Disabled or Audit mode).", Reversible: true),
            ["sigupdate"] = new("Update virus definitions",
                "Download and install the latest Microsoft Defender virus definitions.\n\nThis cannot be undone - it only adds newer definitions.",
                "Microsoft Defender virus definitions updated", "Defender signature update cannot be undone (it only adds newer definitions).", Reversible: false),
        };

    /// <summary>
    /// Guid.ToString("N") yields 32 lowercase hex digits, which is exactly what this pattern
    /// accepts. The key becomes a file name, so it can only ever be hex digits followed by ".json".
    /// </summary>
    private static readonly Regex KeyFormat = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Gates the elevated apply entry: any id outside this set returns 2 before anything is
    /// captured or changed.
    /// </summary>
    private static readonly HashSet<string> KnownFixes = new(StringComparer.Ordinal)
    {
        "firewall", "rdp", "ra", "uac", "smb1", "guest", "pua", "sigupdate",
    };

    /// <summary>
    /// KnownFixes without sigupdate. Membership makes RunElevated demand a key and capture state
    /// first, and makes RunUndoElevated accept the fix at all.
    /// </summary>
    private static readonly HashSet<string> UndoableFixes = new(StringComparer.Ordinal)
    {
        "firewall", "rdp", "ra", "uac", "smb1", "guest", "pua",
    };

    /// <summary>Firewall profiles: registry key name and the netsh profile name.</summary>
    private static readonly (string Key, string Netsh)[] FwProfiles =
    {
        ("DomainProfile", "domainprofile"),
        ("StandardProfile", "privateprofile"),
        ("PublicProfile", "publicprofile"),
    };

    /// <summary>
    /// The optional feature names probed during capture. On undo, only the names captured as
    /// Enabled are turned back on, and only these names plus "server" are kept from the probe
    /// output.
    /// </summary>
    private static readonly string[] SmbFeatures =
    {
        "SMB1Protocol", "SMB1Protocol-Client", "SMB1Protocol-Server", "SMB1Protocol-Deprecation",
    };

    /// <summary>The last message for a board item (shown under its button).</summary>
    public static string? LastMessage(string itemId)
    {
        // Returns null when nothing was posted for the item, or after ClearMessages.
        lock (Gate)
            return Messages.TryGetValue(itemId, out var m) ? m : null;
    }

    public static void ClearMessages()
    {
        lock (Gate)
            Messages.Clear();
    }

    /// <summary>
    /// Overwrites any earlier text, so only the latest outcome per item is kept.
    /// </summary>
    private static void Say(string itemId, string msg)
    {
        lock (Gate)
            Messages[itemId] = msg;
    }

    /// <summary>Raised after a settings link is opened (the screen watches for the change).</summary>
    public static event EventHandler? SettingsOpened;

    /// <summary>Open a Windows settings page and remember it's open, so the screen knows to re-check.</summary>
    public static Func<CancellationToken, Task<bool>> Open(string itemId, string uri, string where, string? args = null) =>
        _ =>
        {
            // The action returns false even when the page opens, so opening a page never counts as
            // a completed fix; any change made there is picked up only when the screen checks
            // again.
            try
            {
                // UseShellExecute lets a URI such as a settings link open through its registered
                // handler instead of being started as an executable.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true, Arguments = args ?? "" });
                Say(itemId, $"{where} is open. Change it there, then come back - Belrivel checks again automatically.");
                // Raised only after a successful start, with a null sender because the event is
                // static.
                SettingsOpened?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Log.Error("security.open", e);
                Say(itemId, $"Couldn't open {where}. Open it from the Start menu instead.");
            }
            return Task.FromResult(false);
        };

    /// <summary>True when the session is a remote-desktop session.</summary>
    internal static bool InRemoteSession()
    {
        // Any failure of the native check counts as a local session, which only means the Remote
        // Desktop warning is not shown.
        try { return Native.IsRemoteSession(); } catch { return false; }
    }

    /// <summary>Ask before doing something: plain words on what will change.</summary>
    private static bool Confirm(string title, string what, bool needsAdmin, bool reversible, string? warning)
    {
        // Message order: the optional warning, the trimmed description, the reversibility note,
        // the admin note, then the question.
        var msg = (warning != null ? warning + "\n\n" : "") + what.TrimEnd();
        if (reversible)
            msg += "\n\nBelrivel saves the current setting first. You can put it back at any time in Settings > System changes.";
        if (needsAdmin)
            msg += "\n\nWindows will ask for administrator permission next.";
        msg += "\n\nContinue?";

        // The owner is the active window, falling back to the main window. No is the default
        // button, and the warning icon is used only when a warning is present. The result is true
        // only for Yes.
        return BelrivelDialog.Show(System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                       .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current?.MainWindow,
                   msg, title, System.Windows.MessageBoxButton.YesNo,
                   warning != null ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question,
                   System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>A change that needs administrator rights: elevated child does it by id, and (for
    /// reversible switches) saves the pre-existing state first under a fresh random key.</summary>
    public static Func<CancellationToken, Task<bool>> Elevated(string itemId, string fixId, string doneText) =>
        async _ =>
        {
            if (!Info.TryGetValue(fixId, out var info))
            {
                Say(itemId, "This fix is not available.");
                return false;
            }

            // The warning is added only for the rdp fix when the current session is itself remote,
            // because applying it would end that session.
            string? warning = fixId == "rdp" && InRemoteSession()
                ? "WARNING: you are using this PC over Remote Desktop right now. Turning Remote Desktop off ends this session at once and you lose remote access to this PC. Only continue if you can sit at this PC or reach it another way."
                : null;

            if (!Confirm(info.ConfirmTitle, info.WhatChanges, needsAdmin: true, info.Reversible, warning))
            {
                Say(itemId, "Nothing was changed.");
                return false;
            }

            // A fresh key on each run gives every apply its own backup, so each journal row undoes
            // exactly what its own run captured. Non-reversible fixes send only the id, which
            // matches RunElevated's rule on argument count.
            var key = info.Reversible ? Guid.NewGuid().ToString("N") : null;
            int rc;
            try
            {
                // An exception here means the child was never started, so nothing is journalled or
                // changed.
                rc = key is null
                    ? await Elevation.RunAsync(TaskId, [fixId])
                    : await Elevation.RunAsync(TaskId, [fixId, key]);
            }
            catch (Exception e)
            {
                Log.Error(TaskId, e);
                Say(itemId, "Couldn't start the fix. Please try again.");
                return false;
            }

            // Journal a success; a policy-blocked Remote Desktop / Remote Assistance change is
            // journalled too, so its saved value can still be put back.
            bool ok = rc == 0 || (rc == 3 && fixId is "rdp" or "ra") || (fixId == "smb1" && rc is 11 or 12 or 13);
            if (ok)
            {
                // A journal failure is only logged and does not change what the user is told,
                // because the change itself has already been made.
                try
                {
                    SystemChanges.Record(Area, info.JournalTitle, info.JournalDetail,
                        key is null ? null : UndoTaskId, key is null ? [] : [fixId, key], true);
                }
                catch (Exception e) { Log.Error("security.journal", e); }
            }

            // Codes 0, 2, 3 and 6 come from RunElevated itself and 11 to 13 from the smb1 script.
            // Code 6 means the child stopped before changing anything, and -1 is reported as
            // permission not given.
            switch (rc)
            {
                case 0:
                    Say(itemId, doneText + (info.Reversible ? " You can undo this in Settings > System changes." : ""));
                    Analytics.Event("security_fix", new Dictionary<string, object?> { ["fix"] = fixId, ["ok"] = true });
                    break;
                case 3 when fixId is "rdp" or "ra":
                    Say(itemId, "A policy set on this PC (for example by your organisation) keeps this switched on, so Windows ignores the change.");
                    break;
                case 11 or 12 or 13 when fixId == "smb1":
                    Say(itemId, $"Windows accepted only part of the change (code {rc}). You can undo the part that was made in Settings > System changes.");
                    Analytics.Event("security_fix", new Dictionary<string, object?> { ["fix"] = fixId, ["ok"] = false, ["rc"] = rc });
                    break;
                case 6:
                    Say(itemId, "Nothing was changed - Belrivel couldn't save the current setting first, so it did not touch it.");
                    break;
                case -1:
                    Say(itemId, "Nothing was changed - Windows asked for permission and it wasn't given. Press the button again when you're ready.");
                    break;
                default:
                    Say(itemId, $"Windows didn't accept the change (code {rc}). Nothing else was touched.");
                    Analytics.Event("security_fix", new Dictionary<string, object?> { ["fix"] = fixId, ["ok"] = false, ["rc"] = rc });
                    break;
            }
            // A refresh is requested on every outcome once the child has run. The method returns
            // true only for full success, so a policy-blocked change or a partial smb1 result
            // counts as false.
            ProtectionHub.RequestRefresh();
            return rc == 0;
        };

    /// <summary>A change for this person's own account (no admin).</summary>
    public static Func<CancellationToken, Task<bool>> UserLevel(string itemId, Action apply, string doneText) =>
        _ =>
        {
            // Unlike AutoPlayOff, there is no confirm dialog and no journal row here. An exception
            // from apply is the only failure signal.
            try
            {
                apply();
                Say(itemId, doneText);
                ProtectionHub.RequestRefresh();
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Log.Error("security.userfix", e);
                Say(itemId, "Couldn't change this setting. Nothing was changed.");
                return Task.FromResult(false);
            }
        };

    /// <summary>Turn AutoPlay off for this person's own account (HKCU, no admin needed).</summary>
    public static Func<CancellationToken, Task<bool>> AutoPlayOff(string itemId) =>
        _ =>
        {
            // reversible: true only adds the undo note to the dialog; the undo itself comes from
            // the value captured and recorded below.
            if (!Confirm("Turn off AutoPlay",
                "Turn off AutoPlay for your Windows account (HKCU ...\\Explorer\\AutoplayHandlers, DisableAutoplay = 1): USB sticks, phones and discs no longer start anything by themselves - you open them yourself from File Explorer.\n\nThis changes only your own account, so Windows does not ask for permission.",
                needsAdmin: false, reversible: true, warning: null))
            {
                Say(itemId, "Nothing was changed.");
                return Task.FromResult(false);
            }

            try
            {
                // The capture runs before the write, so the blob holds the earlier state,
                // including a missing value, which DecodeRegValue later reports as not Present.
                var captured = AdminBackup.CaptureRegistryValue(RegistryHive.CurrentUser, AutoPlayKey, AutoPlayValue);
                // CreateSubKey creates the AutoplayHandlers key when it is missing, then
                // DisableAutoplay is written as DWORD 1.
                using (var key = Native.Hkcu.CreateSubKey(AutoPlayKey, true)!)
                    key.SetValue(AutoPlayValue, 1, RegistryValueKind.DWord);
                // The captured blob travels base64-encoded as the only journal argument, which is
                // the single argument UndoAutoPlayLocal decodes.
                SystemChanges.Record(Area, "AutoPlay turned off for your account",
                    "DisableAutoplay set to 1 under HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\AutoplayHandlers. Undo restores the earlier value.",
                    LocalAutoPlayUndoId, [Convert.ToBase64String(captured)], false);
                Say(itemId, "AutoPlay is off. You can undo this in Settings > System changes.");
                ProtectionHub.RequestRefresh();
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Log.Error("security.autoplay", e);
                Say(itemId, "Couldn't change this setting. Nothing was changed.");
                return Task.FromResult(false);
            }
        };

    internal static Task<bool> UndoAutoPlayLocal(string[] args)
    {
        try
        {
            // Anything other than exactly one argument is refused. Invalid base64 throws and ends
            // in the catch, which returns false.
            if (args.Length != 1) return Task.FromResult(false);
            var encoded = Convert.FromBase64String(args[0]);
            var saved = AdminBackup.DecodeRegValue(encoded);
            // A saved value of any kind other than DWORD is refused. An absent value passes this
            // check and is handed to RestoreRegistryValue as captured.
            if (saved.Present && saved.Kind != RegistryValueKind.DWord) return Task.FromResult(false);
            AdminBackup.RestoreRegistryValue(RegistryHive.CurrentUser, AutoPlayKey, AutoPlayValue, encoded);
            ProtectionHub.RequestRefresh();
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            Log.Error("security.autoplay.undo", e);
            return Task.FromResult(false);
        }
    }

    // ---- the elevated side ---------------------------------------------------------------

    /// <summary>Elevated entry: apply one fix. args = {fix, key}. Exit codes: 0 done, 2 bad input,
    /// 3 blocked by policy (RDP/RA), 6 reversible fix but the pre-change capture or backup failed
    /// (nothing changed); other codes come from the tool that ran.</summary>
    internal static int RunElevated(string[] args)
    {
        // Checks run in this order: argument count, a non-empty id, a known id, key presence
        // matching undoability, then key format. For example, ["rdp"] alone returns 2,
        // ["sigupdate", key] returns 2, and ["firewall", 32 lowercase hex digits] passes.
        if (args.Length is < 1 or > 2 || string.IsNullOrEmpty(args[0])) return 2;
        var fix = args[0];
        if (!KnownFixes.Contains(fix)) return 2;
        bool reversible = UndoableFixes.Contains(fix);
        if (reversible != (args.Length == 2)) return 2;
        var key = reversible ? args[1] : null;
        if (key is not null && !KeyFormat.IsMatch(key)) return 2;
        Log.Write(TaskId, $"elevated {fix}");

        // Capture and backup both happen before any change. A thrown capture, a null result or a
        // failed save returns 6, which Elevated reports as nothing changed.
        if (key is not null)
        {
            Dictionary<string, string>? values;
            try { values = CapturePrevious(fix); }
            catch (Exception e) { Log.Write(TaskId, $"{fix}: capture failed: {e.Message}"); values = null; }
            if (values == null || !SaveBackup(fix, key, values))
                return 6; // nothing changed
        }

        switch (fix)
        {
            case "firewall":
                // One netsh call turns all three profiles on, while undo sets each profile
                // separately to its captured state.
                return Run("netsh.exe", "advfirewall set allprofiles state on");
            case "rdp":
            {
                // The Terminal Server value is written first, then the policy value under
                // Policies\...\Terminal Services is read back. Only a readback of 0 returns 3; the
                // local value stays written in that case, which is why Elevated still journals
                // code 3.
                SetDword(TsKey, "fDenyTSConnections", 1);
                var readback = Native.GetInt(Native.Hklm, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fDenyTSConnections");
                return readback == 0 ? 3 : 0;
            }
            case "ra":
            {
                // Same pattern as rdp, but a policy readback of 1 means Remote Assistance stays
                // allowed, so the result is 3.
                SetDword(RaKey, "fAllowToGetHelp", 0);
                var readback = Native.GetInt(Native.Hklm, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fAllowToGetHelp");
                return readback == 1 ? 3 : 0;
            }
            case "uac":
            {
                // Back to the Windows defaults: UAC on, prompt for consent, on the secure desktop.
                SetDword(UacKey, "EnableLUA", 1);
                SetDword(UacKey, "ConsentPromptBehaviorAdmin", 5);
                SetDword(UacKey, "PromptOnSecureDesktop", 1);
                return 0;
            }
            case "smb1":
            {
                // Feature removal can be slow, so the timeout is raised to 300000 ms (five
                // minutes). The script's own exit code is returned unchanged.
                return Ps(Smb1OffScript, timeoutMs: 300000);
            }
            case "guest":
                // The built-in Guest account is found by its SID ending in -501. If there is no
                // such account the script exits 0, so an absent Guest counts as done.
                return Ps("$ErrorActionPreference='Stop';try { $u = Get-LocalUser | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1; if (-not $u) { exit 0 }; Disable-LocalUser -SID $u.SID; exit 0 } catch { exit 1 }");
            case "pua":
                // Block potentially unwanted apps (adware, bundleware, miners).
                return Ps("try { Set-MpPreference -PUAProtection Enabled -ErrorAction Stop; exit 0 } catch { exit 1 }");
            case "sigupdate":
                // This switch has no undo (it only ever ADDS definitions, so the journal row
                // records nothing to undo).
                return Ps("try { Update-MpSignature -ErrorAction Stop; exit 0 } catch { exit 1 }", timeoutMs: 300000);
            default:
                // Reached only if KnownFixes gains an id that has no case here.
                return 2;
        }
    }

    // ---- capture + undo ------------------------------------------------------------------

    private static Dictionary<string, string>? CapturePrevious(string fix)
    {
        // Entry names follow one scheme: "reg:" plus a name for base64 registry blobs, "smb:" plus
        // a feature name or "server", "guest" and "pua". RunUndoElevated looks up the same names,
        // so both sides must change together. In the shown cases, failures throw rather than
        // return null.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        // Captures one HKLM value and stores it as base64 under "reg:" plus the given name, which
        // is the name Prev uses on undo.
        void Reg(string name, string sub, string value)
            => values["reg:" + name] = Convert.ToBase64String(AdminBackup.CaptureRegistryValue(RegistryHive.LocalMachine, sub, value));

        switch (fix)
        {
            case "firewall":
                // Each profile's EnableFirewall value is stored under its registry key name, for
                // example "reg:DomainProfile", which is how undo finds it again by profile.
                foreach (var (profile, _) in FwProfiles)
                    Reg(profile, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile, "EnableFirewall");
                break;
            case "rdp":
                Reg("fDenyTSConnections", TsKey, "fDenyTSConnections");
                break;
            case "ra":
                Reg("fAllowToGetHelp", RaKey, "fAllowToGetHelp");
                break;
            case "uac":
                Reg("EnableLUA", UacKey, "EnableLUA");
                Reg("ConsentPromptBehaviorAdmin", UacKey, "ConsentPromptBehaviorAdmin");
                Reg("PromptOnSecureDesktop", UacKey, "PromptOnSecureDesktop");
                break;
            case "smb1":
                // The two client-side registry values, then the feature states and the server flag.
                Reg("mrxsmb10.Start", MrxKey, "Start");
                Reg("Workstation.DependOnService", WksKey, "DependOnService");
                // A single script collects each feature's State when the feature exists, adds the
                // server flag when the cmdlet exists, and prints compressed JSON, for example
                // {"SMB1Protocol":"Enabled","server":"False"}.
                var r = Shell.PowerShellAsync(
                    "$r=[ordered]@{};" +
                    string.Concat(SmbFeatures.Select(f => $"$x=Get-WindowsOptionalFeature -Online -FeatureName '{f}' -ErrorAction SilentlyContinue; if($x){{ $r['{f}']=[string]$x.State }};")) +
                    "if (Get-Command Get-SmbServerConfiguration -ErrorAction SilentlyContinue) { $r['server']=[string](Get-SmbServerConfiguration).EnableSMB1Protocol };" +
                    "$r | ConvertTo-Json -Compress", timeoutMs: 180000).GetAwaiter().GetResult();
                // A non-zero exit throws, which makes RunElevated return 6 before anything is
                // disabled.
                if (r.Code != 0)
                    throw new InvalidOperationException($"smb1 state probe exit {r.Code}");
                // Any output before the first brace is skipped, so the JSON still parses when
                // something is printed ahead of it.
                var brace = r.Output.IndexOf('{');
                if (brace < 0) throw new InvalidOperationException("smb1 state probe: no JSON");
                // A null result becomes an empty map. Undo then re-enables no features and leaves
                // the server flag alone.
                var saved = System.Text.Json.JsonSerializer
                    .Deserialize<Dictionary<string,string>>(r.Output[brace..].Trim()) ?? new();
                foreach (var (name, state) in saved)
                {
                    // Only the expected names are copied, so unexpected keys in the probe output
                    // never reach the backup.
                    if (SmbFeatures.Contains(name) || name == "server")
                        values["smb:" + name] = state;
                }
                break;
            case "guest":
                var probe = Shell.PowerShellAsync(
                    "$u = Get-LocalUser -ErrorAction Stop | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1;" +
                    "if (-not $u) { 'none' } elseif ($u.Enabled) { 'enabled' } else { 'disabled' }", timeoutMs: 60000).GetAwaiter().GetResult();
                // The output is trimmed and lowercased. A non-zero exit or any word other than
                // none, enabled or disabled throws, so an unreadable state is never backed up.
                string gstate = probe.Output.Trim().ToLowerInvariant();
                if (probe.Code != 0 || gstate is not ("none" or "enabled" or "disabled"))
                    throw new InvalidOperationException($"guest state probe: {gstate}");
                values["guest"] = gstate;
                break;
            case "pua":
                // PUAProtection is read as an integer. Only 0, 1 or 2 are accepted, and undo maps
                // them to Disabled, Enabled and AuditMode.
                var p = Shell.PowerShellAsync("[int](Get-MpPreference -ErrorAction Stop).PUAProtection", timeoutMs: 60000).GetAwaiter().GetResult();
                string pstate = p.Output.Trim();
                if (p.Code != 0 || pstate is not ("0" or "1" or "2"))
                    throw new InvalidOperationException($"pua state probe: {pstate}");
                values["pua"] = pstate;
                break;
        }
        return values;
    }

    /// <summary>
    /// Gives a file name such as 32 hex digits followed by ".json".
    /// </summary>
    private static string BackupName(string key) => key + ".json";

    private static bool SaveBackup(string fix, string key, Dictionary<string, string> values)
    {
        // If the backup directory cannot be ensured, the method returns false, so RunElevated
        // returns 6 before changing anything.
        if (AdminBackup.EnsureDir() == null) return false;
        // "fix" lets undo refuse a key that was saved for another fix. "savedUtc" is written but
        // not read by the undo code here.
        var doc = new Dictionary<string, object?>
        {
            ["fix"] = fix,
            ["savedUtc"] = DateTime.UtcNow.ToString("o"),
            ["values"] = values,
        };
        return AdminBackup.SaveText(BackupArea, BackupName(key), System.Text.Json.JsonSerializer.Serialize(doc));
    }

    /// <summary>Elevated entry: put the saved values back. args = {fix, key}.
    /// 0 done, 2 bad input, 4 no such backup or nothing safe to restore, 5 restore failed.</summary>
    internal static int RunUndoElevated(string[] args)
    {
        // Applies the same id and key checks as RunElevated and requires exactly two arguments, so
        // a non-undoable fix such as sigupdate returns 2.
        if (args.Length != 2 || !UndoableFixes.Contains(args[0]) || !KeyFormat.IsMatch(args[1])) return 2;
        var fix = args[0];
        var key = args[1];

        var json = AdminBackup.LoadText(BackupArea, BackupName(key));
        // A missing file returns 4. This includes a key that was already undone, because a
        // successful undo deletes its backup.
        if (json == null) { Log.Write(UndoTaskId, $"{fix}: no saved values"); return 4; }
        BackupDoc? doc;
        try { doc = System.Text.Json.JsonSerializer.Deserialize<BackupDoc>(json); }
        catch (Exception e) { Log.Write(UndoTaskId, $"{fix}: bad backup: {e.Message}"); return 4; }
        // A backup whose fix differs from the argument, for example an rdp key passed with "uac",
        // returns 4 without restoring anything.
        if (doc == null || !string.Equals(doc.fix, fix, StringComparison.Ordinal)) return 4;

        var values = doc.values;
        Log.Write(UndoTaskId, $"elevated {fix}");
        try
        {
            // rc keeps the last non-zero tool code. The remaining steps still run after a failure,
            // and any non-zero rc ends as 5.
            int rc = 0;
            // Prev throws when a "reg:" entry is missing. That lands in the outer catch and
            // returns 5, with the backup kept.
            byte[] Prev(string name)
            {
                if (!values.TryGetValue("reg:" + name, out var b64))
                    throw new InvalidOperationException($"missing saved value {name}");
                return Convert.FromBase64String(b64);
            }
            switch (fix)
            {
                case "firewall":
                    foreach (var (profile, arg) in FwProfiles)
                    {
                        var p = AdminBackup.DecodeRegValue(Prev(profile));
                        // A missing value counts as on. For example, EnableFirewall 0 sets that
                        // profile off, while an absent value or 1 sets it on.
                        bool wasOn = !p.Present || Convert.ToInt32(p.Data) != 0;
                        int code = Run("netsh.exe", $"advfirewall set {arg} state {(wasOn ? "on" : "off")}");
                        if (code != 0) rc = code;
                    }
                    break;
                case "rdp":
                    AdminBackup.RestoreRegistryValue(RegistryHive.LocalMachine, TsKey, "fDenyTSConnections", Prev("fDenyTSConnections"));
                    break;
                case "ra":
                    AdminBackup.RestoreRegistryValue(RegistryHive.LocalMachine, RaKey, "fAllowToGetHelp", Prev("fAllowToGetHelp"));
                    break;
                case "uac":
                    foreach (var name in new[] { "EnableLUA", "ConsentPromptBehaviorAdmin", "PromptOnSecureDesktop" })
                        AdminBackup.RestoreRegistryValue(RegistryHive.LocalMachine, UacKey, name, Prev(name));
                    break;
                case "smb1":
                    // The feature state first, then the server flag.
                    var on = SmbFeatures.Where(f => values.TryGetValue("smb:" + f, out var s) && s.Equals("Enabled", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (on.Count > 0)
                    {
                        var names = string.Join(",", on.Select(f => $"'{f}'"));
                        int featureCode = Ps($"try {{ Enable-WindowsOptionalFeature -Online -FeatureName {names} -NoRestart -ErrorAction Stop | Out-Null; exit 0 }} catch {{ exit 1 }}", 300000);
                        if (featureCode != 0) rc = featureCode;
                    }
                    // The server flag was captured as a [string] of a boolean, so only "True"
                    // turns the SMBv1 server back on.
                    if (values.TryGetValue("smb:server", out var server) && server.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        int serverCode = Ps("try { Set-SmbServerConfiguration -EnableSMB1Protocol $true -Force -ErrorAction Stop | Out-Null; exit 0 } catch { exit 1 }", 120000);
                        if (serverCode != 0) rc = serverCode;
                    }
                    // The two client-side values: put back only those the capture found present.
                    {
                        // DependOnService is restored only if the capture found it, and only as a
                        // MultiString. Any other kind throws, giving 5.
                        var depBlob = AdminBackup.DecodeRegValue(Prev("Workstation.DependOnService"));
                        if (depBlob.Present)
                        {
                            if (depBlob.Kind != Microsoft.Win32.RegistryValueKind.MultiString)
                                throw new InvalidOperationException("unexpected DependOnService kind");
                            AdminBackup.RestoreRegistryValue(RegistryHive.LocalMachine, WksKey, "DependOnService", Prev("Workstation.DependOnService"));
                        }
                        var startBlob = AdminBackup.DecodeRegValue(Prev("mrxsmb10.Start"));
                        // Start is restored only if it existed at capture time and the mrxsmb10
                        // key exists now. A kind other than DWORD throws, giving 5.
                        if (startBlob.Present && Native.KeyExists(Native.Hklm, MrxKey))
                        {
                            if (startBlob.Kind != Microsoft.Win32.RegistryValueKind.DWord)
                                throw new InvalidOperationException("unexpected Start kind");
                            AdminBackup.RestoreRegistryValue(RegistryHive.LocalMachine, MrxKey, "Start", Prev("mrxsmb10.Start"));
                        }
                    }
                    break;
                case "guest":
                    // Guest is re-enabled only when it was captured as "enabled"; "none" and
                    // "disabled" leave it as it is.
                    if (values.TryGetValue("guest", out var guestState) && guestState == "enabled")
                    {
                        int guestCode = Ps("try { $u = Get-LocalUser -ErrorAction Stop | Where-Object { $_.SID.Value -like '*-501' } | Select-Object -First 1; if (-not $u) { exit 1 }; Enable-LocalUser -SID $u.SID -ErrorAction Stop; exit 0 } catch { exit 1 }");
                        if (guestCode != 0) rc = guestCode;
                    }
                    break;
                case "pua":
                    // A missing or unknown saved state returns 4 before any change is made, and
                    // the backup file stays in place.
                    string? mode = values.TryGetValue("pua", out var puaState) ? puaState switch
                    {
                        "0" => "Disabled",
                        "1" => "Enabled",
                        "2" => "AuditMode",
                        _ => null,
                    } : null;
                    if (mode == null) return 4;
                    int puaCode = Ps($"try {{ Set-MpPreference -PUAProtection {mode} -ErrorAction Stop; exit 0 }} catch {{ exit 1 }}");
                    if (puaCode != 0) rc = puaCode;
                    break;
            }
            // On any failure the backup is kept, so undo can be run again. Deleting it only after
            // full success means a second undo with the same key returns 4.
            if (rc != 0) return 5;
            AdminBackup.Delete(BackupArea, BackupName(key));
            return 0;
        }
        catch (Exception e)
        {
            Log.Write(UndoTaskId, $"{fix}: restore failed: {e.Message}");
            return 5;
        }
    }

    // ---- helpers -------------------------------------------------------------------------

    private static void SetDword(string path, string name, int value)
    {
        // CreateSubKey opens the HKLM key, creating it if it is missing, before the DWORD is
        // written.
        using var key = Native.Hklm.CreateSubKey(path, true)!;
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static int Run(string file, string args)
    {
        // Blocks on the task because the elevated entries are synchronous and return int. There is
        // a 60-second timeout and no cancellation, and the output is logged only for non-zero
        // codes.
        var (code, output) = Shell.RunAsync(file, args, CancellationToken.None, 60000).GetAwaiter().GetResult();
        if (code != 0) Log.Write(TaskId, $"{file} {args} -> {code}: {output.Trim()}");
        return code;
    }

    private static int Ps(string script, int timeoutMs = 120000)
    {
        // The default timeout is 120000 ms (two minutes), and callers raise it for slow feature
        // and signature work. The exit code is returned unchanged for the exit-code mapping in
        // Elevated.
        var (code, output) = Shell.PowerShellAsync(script, timeoutMs: timeoutMs).GetAwaiter().GetResult();
        if (code != 0) Log.Write(TaskId, $"ps -> {code}: {output.Trim()}");
        return code;
    }

    internal sealed record FixInfo(string ConfirmTitle, string WhatChanges, string JournalTitle, string JournalDetail, bool Reversible);

    /// <summary>
    /// The lowercase property names match the "fix" and "values" keys written by SaveBackup,
    /// because System.Text.Json matches property names case-sensitively by default. "savedUtc" is
    /// ignored when reading.
    /// </summary>
    private sealed class BackupDoc
    {
        public string fix { get; set; } = "";
        public Dictionary<string, string> values { get; set; } = new();
    }
}
