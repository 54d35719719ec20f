using System.Text.Json;
using System.Text.Json.Nodes;
using Belrivel.Passwords.Sync;

namespace Belrivel.Passwords.Vault;

internal sealed partial class VaultRekey
{
    /// <summary>
    /// The journal as <see cref="WriteJournal"/> wrote it, or null when there is none. Anything that
    /// is not exactly that shape (an unknown phase, a path outside the allow-list, a bad reason or
    /// stamp) is <c>rekey_journal</c>: recovery then decides from the key files.
    /// </summary>
    Journal? ReadJournal()
    {
        byte[] raw;
        try { raw = File.ReadAllBytes(JournalPath); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
        try
        {
            var o = JsonNode.Parse(raw) as JsonObject ?? throw new FormatException();
            string phase = SyncRelay.Str(o, "phase") ?? "";
            string stamp = SyncRelay.Str(o, "stamp") ?? "";
            if (SyncRelay.Long(o, "v") != 1 || phase is not (Prepare or Commit) || !StampShape.IsMatch(stamp)
                || o["legacy"] is not JsonValue legacy || o["files"] is not JsonArray files || o["aside"] is not JsonArray asides)
                throw new FormatException();
            var list = new List<string>();
            foreach (var f in files)
            {
                string rel = f?.GetValue<string>() ?? "";
                if (!SafeRel(rel)) throw new FormatException();
                list.Add(rel);
            }
            var aside = new List<Aside>();
            foreach (var a in asides)
            {
                string rel = SyncRelay.Str(a as JsonObject, "rel") ?? "";
                string why = SyncRelay.Str(a as JsonObject, "why") ?? "";
                // The whole files folder goes aside under its own name.
                if (!(rel == FilesStore || SafeRel(rel)) || !WhyShape.IsMatch(why)) throw new FormatException();
                aside.Add(new Aside(rel, why));
            }
            return new Journal(phase, legacy.GetValue<bool>(), list, aside, stamp);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            throw new VaultException("rekey_journal", ex);
        }
    }
}
