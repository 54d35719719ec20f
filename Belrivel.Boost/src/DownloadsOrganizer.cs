using System.IO;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// One downloaded or received thing (the UI's row).
/// </summary>
internal sealed class DownloadItem
{
	public string Path { get; set; } = "";
	public string Name => System.IO.Path.GetFileName(Path);
	public long Size { get; init; }
	public DateTime Added { get; init; }
	/// <summary>Installers, Archives, Documents, Pictures, Videos, Music, Other, or "Unfinished download".</summary>
	public string Kind { get; init; } = DownloadsOrganizer.Other;
	public bool Selected { get; set; }
}

/// <summary>
/// The Downloads organizer's engine half: sorts the current user's Downloads folder by kind — an
/// ordinary top-level sort — under simple rules: one file at a time, never overwriting a file with the same name,
/// a subfolder created only for what actually moved. It never touches subfolders, never moves the folder itself,
/// and never deletes anything.
/// </summary>
internal static class DownloadsOrganizer
{
	public const string Installers = "Installers";
	public const string Archives = "Archives";
	public const string Documents = "Documents";
	public const string Pictures = "Pictures";
	public const string Videos = "Videos";
	public const string Music = "Music";
	public const string Other = "Other";
	public const string Unfinished = "Unfinished download";

	/// <summary>Every kind shown in segmented filters, in display order.</summary>
	public static readonly string[] Kinds = [Installers, Archives, Documents, Pictures, Videos, Music, Other, Unfinished];

	private static readonly Dictionary<string, string> ByExt = Build();

	private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

	[System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern int SHGetKnownFolderPath(
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id,
		uint flags, nint token, out nint path);

	private static Dictionary<string, string> Build()
	{
		var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		void Add(string kind, string exts)
		{
			// Later Add calls overwrite earlier ones, so an extension listed under two kinds takes
			// the last kind.
			foreach (var e in exts.Split(' '))
				d["." + e] = kind;
		}
		Add(Installers, "exe msi msix msixbundle appx appxbundle msp");
		Add(Archives, "zip 7z rar tar gz tgz bz2 xz cab iso img zst lz lzma");
		Add(Documents, "pdf doc docx xls xlsx xlsm csv ppt pptx txt rtf odt ods odp md epub json xml html htm one msg eml");
		Add(Pictures, "jpg jpeg png gif bmp webp heic heif tif tiff svg ico raw cr2 nef arw dng");
		Add(Videos, "mp4 mkv avi mov wmv webm m4v flv mpg mpeg 3gp ts");
		Add(Music, "mp3 wav flac aac m4a ogg wma opus mid midi");
		// Unfinished extensions get their own kind so MoveToKindFolder can refuse them, avoiding
		// moving a file that is still being written.
		Add(Unfinished, "crdownload part partial tmp download opdownload"); // in-progress downloads stay in place
		return d;
	}

	/// <summary>What this file is, by extension — unknown extensions are Other, never guessed.</summary>
	public static string KindOf(string path) =>
		ByExt.TryGetValue(System.IO.Path.GetExtension(path), out var k) ? k : Other;

	/// <summary>Resolves the user's own Downloads folder through Windows (a user may point it elsewhere),
	///  falling back to %UserProfile%\Downloads.</summary>
	public static string FolderPath()
	{
		try
		{
			// SHGetKnownFolderPath allocates the string with the COM allocator, so it must be
			// freed with FreeCoTaskMem even if reading fails.
			if (SHGetKnownFolderPath(FolderIdDownloads, 0, 0, out var pathPtr) == 0 && pathPtr != 0)
			{
				try
				{
					var path = System.Runtime.InteropServices.Marshal.PtrToStringUni(pathPtr);
					if (!string.IsNullOrEmpty(path))
						return path;
				}
				finally
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pathPtr);
				}
			}
		}
		catch (Exception ex)
		{
			Log.Write("boost.downloads", ex.Message);
		}
		return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
	}

	/// <summary>The user's Downloads folder (direct files only — subfolders are never scanned), newest first.</summary>
	public static Task<List<DownloadItem>> ScanAsync(CancellationToken ct)
	{
		return Task.Run(() =>
		{
			var items = new List<DownloadItem>();
			var folder = FolderPath();
			if (!Directory.Exists(folder))
				return items;
			// Skipping System files and inaccessible entries keeps Windows' own files and denied
			// files out of the list.
			var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true,
				AttributesToSkip = FileAttributes.System };
			foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
			{
				ct.ThrowIfCancellationRequested();
				try
				{
					// desktop.ini is Windows' own folder glue; it is never an organizable download.
					if (file.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
						continue;
					var created = file.CreationTime;
					items.Add(new DownloadItem
					{
						Path = file.FullName,
						Size = file.Length,
						Added = created.Year > 1980 ? created : file.LastWriteTime,
						Kind = KindOf(file.Name),
					});
				}
				catch
				{
					// A file that vanished or denies us isn't shown at all.
				}
			}
			// The sort is applied after enumeration, so the order holds even though the file
			// system returns files in no set order.
			return items.OrderByDescending(i => i.Added).ToList();
		}, ct);
	}

	/// <summary>
	/// Moves one downloaded file into <paramref name="item"/>'s kind folder, creating it only then. Never
	/// overwrites: a name collision gets a numbered sibling instead.
	/// </summary>
	public static (bool ok, string path, string message) MoveToKindFolder(DownloadItem item) =>
		MoveToKindFolder(item, out _);

	/// <summary>Same as <see cref="MoveToKindFolder(DownloadItem)"/>, and reports the kind folder only when this
	///  call created it.</summary>
	public static (bool ok, string path, string message) MoveToKindFolder(DownloadItem item, out string? createdFolder)
	{
		createdFolder = null;
		try
		{
			if (item.Kind == Unfinished)
				return (false, item.Path, "Unfinished downloads are left in place.");
			if (!File.Exists(item.Path))
				return (false, item.Path, "The file is no longer there.");
			// The kind folder sits beside the file itself; FolderPath is only used when the path
			// has no directory part.
			var dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(item.Path) ?? FolderPath(), item.Kind);
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
				// createdFolder is set only when this call made the folder, so a caller can tell
				// which folders were new.
				createdFolder = dir;
			}
			var target = UniquePath(dir, item.Name);
			// overwrite false keeps the move failing rather than replacing a file that appeared
			// after UniquePath checked.
			File.Move(item.Path, target, overwrite: false);
			Log.Write("boost.downloads", "moved " + item.Path + " -> " + target);
			return (true, target, "Moved.");
		}
		catch (Exception ex)
		{
			return (false, item.Path, ex.Message);
		}
	}

	/// <summary>dir + fileName; when that is taken (file or folder), "name (2).ext", "(3)" — until a free slot.</summary>
	public static string UniquePath(string dir, string fileName)
	{
		var path = System.IO.Path.Combine(dir, fileName);
		if (!File.Exists(path) && !Directory.Exists(path))
			return path;
		var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
		var ext = System.IO.Path.GetExtension(fileName);
		// Numbering starts at 2, e.g. "report.pdf" taken gives "report (2).pdf"; after 9999 a GUID
		// suffix guarantees a new name.
		for (int n = 2; n < 10000; n++)
		{
			path = System.IO.Path.Combine(dir, $"{stem} ({n}){ext}");
			if (!File.Exists(path) && !Directory.Exists(path))
				return path;
		}
		return System.IO.Path.Combine(dir, $"{stem} ({Guid.NewGuid():N}){ext}");
	}
}
