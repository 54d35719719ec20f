using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Belrivel.Core;

namespace Belrivel.Tests.Core;

/// <summary>
/// Settings has no way to remove a key, so the tests put back what they change as nulls or defaults.
/// This puts the user's data folder back as the run found it: settings.json byte for byte, and no
/// Belrivel folder at all where there was none.
/// </summary>
static class UserDataGuard
{
    /// <summary>Saves the named settings; the returned action sets them back (a missing key as null).</summary>
    internal static Action KeepSettings(params string[] keys)
    {
        var saved = keys.Select(k => Settings.Get<JsonNode?>(k, null)).ToArray();
        return () => { for (int i = 0; i < keys.Length; i++) Settings.Set(keys[i], saved[i]); };
    }

    [ModuleInitializer]
    internal static void Keep()
    {
        var root = AppPaths.Root;
        var settings = Path.Combine(root, "data", "settings.json");
        bool hadRoot = Directory.Exists(root);
        byte[]? saved = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                if (!hadRoot) Directory.Delete(root, true);
                else if (saved != null) File.WriteAllBytes(settings, saved);
                else File.Delete(settings);
            }
            catch { }
        };
    }
}
