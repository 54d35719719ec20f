using System;
using System.Collections.Generic;
using System.Linq;
using Belrivel.Core;

namespace Belrivel.Boost
{
    /// <summary>
    /// Folders the Large files scan leaves out, kept across runs. Each is meant to
    /// cover a whole tree, so anything found inside one is already gone when the
    /// result list is built.
    /// </summary>
    internal static class LargeFileExclusions
    {
        public const string Key = "boost.large.exclude";

        public static List<string> Load()
        {
            var list = new List<string>();
            try
            {
                // The null coalesce covers a stored value that is present but deserializes to
                // null.
                foreach (string p in Settings.Get<List<string>>(Key,new List<string>()) ?? new List<string>())
                {
                    string q = Normalize(p);
                    // Duplicates that differ only in case or trailing separator are collapsed when
                    // loading.
                    if (q is not null && !list.Contains(q,StringComparer.OrdinalIgnoreCase))
                    {
                        list.Add(q);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("boost.large",ex);
            }
            return list;
        }

        public static void Save(List<string> list)
        {
            try { Settings.Set(Key,list); }
            catch (Exception ex) { Log.Error("boost.large",ex); }
        }

        /// <summary>
        /// Full path without a trailing separator. Drive roots are left alone,
        /// since trimming C:\ down to C: wouldn't name the same place.
        /// </summary>
        public static string? Normalize(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) { return null; }
            try
            {
                string full = System.IO.Path.GetFullPath(p.Trim());
                // A path that is not fully qualified, such as a relative path that GetFullPath
                // cannot anchor, is rejected. Any exception also gives null.
                return !System.IO.Path.IsPathFullyQualified(full)
                    ? null
                    : full.Length > 3 ? full.TrimEnd('\\') : full;
            }
            catch { return null; }
        }

        /// <summary>
        /// Whether a path sits inside one of the excluded folders.
        /// </summary>
        public static bool IsExcluded(string path, IEnumerable<string> folders)
        {
            foreach (string folder in folders)
            {
                // Comparing against f + "\\" stops C:\Ab from matching an excluded C:\A.
                string f = folder.TrimEnd('\\');
                if (path.Equals(f,StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(f + "\\",StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
