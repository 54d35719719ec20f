using Belrivel.Core;
using Microsoft.Win32;

namespace Belrivel.Boost;

/// <summary>Windows Game Mode, which gives a running game priority and holds back update installs and
/// background work. It is the per-user switch Settings shows and needs no administrator rights to change.</summary>
internal static class GameMode
{
    public const string UserKey = @"Software\Microsoft\GameBar";
    internal const string Value = "AutoGameModeEnabled";

    /// <summary>True when Game Mode is on. An unset value means the operating system's default, which is on.</summary>
    public static bool Read() => Read(Registry.CurrentUser, UserKey);

    public static bool Read(RegistryKey root, string key)
    {
        try
        {
            using var hive = root.OpenSubKey(key);
            // A missing key, a missing value or a value that is not an integer all count as on.
            // Only a stored integer zero means off.
            return hive?.GetValue(Value) is not int on || on != 0;
        }
        catch (Exception ex)
        {
            Log.Error("boost.gamemode.read", ex);
            // A read failure reports the same on default that an unset value gives.
            return true;
        }
    }

    public static (bool Ok, string Detail) Set(bool on)
    {
        string? before = null;
        try
        {
            // If capturing the prior state fails, the change still goes ahead, but the journal
            // entry gets no undo and shows the earlier value as unknown.
            before = ToolboxJournal.CaptureGameMode();
        }
        catch (Exception ex)
        {
            Log.Error("boost.gamemode.capture", ex);
        }
        var result = Set(Registry.CurrentUser, UserKey, on);
        if (result.Ok)
        {
            ToolboxJournal.Record("Toolbox", $"Game Mode turned {(on ? "on" : "off")}",
                $@"HKCU\{UserKey}, value {Value} = {(on ? 1 : 0)} (was {(before == "-" ? "not set (on)" : before ?? "unknown")}).",
                before is null ? null : "boost.undo.gamemode", before is null ? null : [before]);
        }
        return result;
    }

    public static (bool Ok, string Detail) Set(RegistryKey root, string key, bool on)
    {
        try
        {
            using (var hive = root.CreateSubKey(key, writable: true) ?? throw new InvalidOperationException($"cannot open {key}"))
                hive.SetValue(Value, on ? 1 : 0, RegistryValueKind.DWord);
            // The value is read back after writing, so a write that did not stick is reported as a
            // failure rather than a success.
            if (Read(root, key) != on) return (false, "Windows did not save the change.");
            Log.Write("boost.gamemode", $"game mode -> {(on ? "on" : "off")}");
            return (true, on
                ? "Game Mode is on. While you play, Windows gives the game priority and holds back update installs and restarts."
                : "Game Mode is off.");
        }
        catch (Exception ex)
        {
            Log.Error("boost.gamemode.set", ex);
            return (false, $"Could not change Game Mode: {ex.Message}");
        }
    }
}
