using System.IO;

namespace Belrivel.Boost;

internal static class UserFolders
{
    /// <summary>Existing user folders worth scanning by default.</summary>
    public static IReadOnlyList<string> Default()
    {
        var list = new List<string>();
        void Add(string? p)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(p)) return;
                // Paths are normalized and have their trailing backslash removed, so the same
                // folder reached through different variables is added only once. A path that
                // throws while being resolved is skipped.
                p = Path.GetFullPath(p).TrimEnd('\\');
                if (Directory.Exists(p) && !list.Contains(p, StringComparer.OrdinalIgnoreCase))
                    list.Add(p);
            }
            catch { }
        }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add(DownloadsOrganizer.FolderPath());
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        // OneDrive can contain Documents or Desktop; WithoutNested then keeps only the outer
        // folder.
        Add(Environment.GetEnvironmentVariable("OneDrive"));
        Add(Environment.GetEnvironmentVariable("OneDriveConsumer"));
        Add(Environment.GetEnvironmentVariable("OneDriveCommercial"));
        return WithoutNested(list);
    }

    /// <summary>
    /// Drops any root that lives inside another root, keeping the outer one. Scanning a
    /// nested root a second time would duplicate results and double-count gigabytes.
    /// </summary>
    public static IReadOnlyList<string> WithoutNested(IEnumerable<string> roots)
    {
        // A drive root keeps its backslash: "C:" would name the current folder on drive C.
        var all = roots.Select(r => r.Length > 3 ? r.TrimEnd('\\') : r).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The match requires o followed by a backslash, so "C:\Users\a" does not swallow its
        // sibling "C:\Users\ab". An exact duplicate was already removed by Distinct.
        return all.Where(r => !all.Any(o => !o.Equals(r, StringComparison.OrdinalIgnoreCase) &&
                                            r.StartsWith(o.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                  .ToList();
    }
}
