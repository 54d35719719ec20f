using Microsoft.Win32;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Default-browser awareness. Windows 10/11 refuse to let any installer set the browser — a UserChoice key is
/// hashed to the current user SID, so writing one by hand fails. So Belrivel never claims it: it
/// detects, points to the right Settings page, notices when you come back changed, and lets you keep the
/// current browser as the protected one.
/// </summary>
internal static class DefaultBrowser
{
	/// <summary>Known ProgId prefixes and the browser names they stand for.</summary>
	private static readonly (string Prefix, string Name)[] Known =
	[
		("MSEdgeHTM", "Microsoft Edge"), ("MSEdgeBHTML", "Microsoft Edge Beta"),
		("MSEdgeDHTML", "Microsoft Edge Dev"), ("MSEdgeSHTML", "Microsoft Edge Canary"),
		// Edge's own UserChoice value on current builds (AppX packaged ProgId, fixed name):
		("AppXq0fevzme2pys62n3e0fbqa7peapykr8v", "Microsoft Edge"),
		("ChromeHTML", "Google Chrome"), ("ChromeBHTML", "Google Chrome Beta"),
		("ChromeSSHTM", "Google Chrome Canary"), ("ChromiumHTM", "Chromium"),
		("FirefoxURL", "Firefox"), ("FirefoxHTML", "Firefox"),
		("BraveHTML", "Brave"), ("BraveBHTML", "Brave Beta"),
		("OperaStable", "Opera"), ("OperaGXStable", "Opera GX"), ("Opera GXStable", "Opera GX"),
		("VivaldiHTM", "Vivaldi"),
		("IE.HTTP", "Internet Explorer"), ("IE.HTTPS", "Internet Explorer"),
		("WaterfoxURL", "Waterfox"), ("LibreWolfHTM", "LibreWolf"), ("TorBrowserURL", "Tor Browser"),
		("ArcHTML", "Arc"), ("YandexHTML", "Yandex Browser"), ("ThoriumHTM", "Thorium"),
		("ZenHTML", "Zen Browser"),
		("DuckDuckGoHTML", "DuckDuckGo"),
	];

	[System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern int SHLoadIndirectString(string src, System.Text.StringBuilder outBuf, int cch, nint reserved);

	public sealed record Info(string ProgId, string Name);

	private const string AssocRoot = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations";
	private const string KeyBaseline = "boost.browser.baseline";
	private const string KeyNotified = "boost.browser.notified";

	static int _watching;

	/// <summary>Fired (on the watcher thread) when the default browser changes — subscribers marshal to their own
	///  thread.</summary>
	public static event EventHandler? Changed;

	public static Info Current()
	{
		// The https handler wins when present; otherwise the http one is used.
		var fromHttp = ReadProgId("http");
		var fromHttps = ReadProgId("https");
		// A blank https value counts as absent, so the http handler is used; with neither set the
		// ProgId is "" and no baseline is written.
		var progId = !string.IsNullOrEmpty(fromHttps) ? fromHttps! : fromHttp ?? "";
		var info = new Info(progId, NameOf(progId));
		// Remember the first genuinely detected handler as the baseline, so a later change can be noticed.
		if (progId.Length > 0 && Settings.Get<string?>(KeyBaseline, null) is null)
		{
			try { Settings.Set(KeyBaseline, progId); }
			catch (Exception ex) { Log.Error("boost.browser", ex); }
		}
		return info;
	}

	/// <summary>The browser recorded as protected — set the first time one is read (or accepted), else null.</summary>
	public static Info? Baseline =>
		Settings.Get<string?>(KeyBaseline, null) is { Length: > 0 } p ? new Info(p, NameOf(p)) : null;

	/// <summary>True when the current handler differs from the recorded baseline.</summary>
	public static bool ChangedWithoutUser
	{
		get
		{
			try
			{
				var now = Current();
				var baseline = Baseline;
				// With no baseline, or no current handler, this reports no change, so an unset
				// default never raises the warning.
				return baseline is not null && now.ProgId.Length > 0
					&& !string.Equals(now.ProgId, baseline.ProgId, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception ex)
			{
				Log.Error("boost.browser", ex);
				return false;
			}
		}
	}

	/// <summary>Accepts the current handler as the user's settled choice: updates the recorded baseline, clears
	///  the last notice so the next change is reported again, and asks protected surfaces to refresh.</summary>
	public static void Accept()
	{
		try
		{
			var now = Current();
			if (now.ProgId.Length == 0)
				return;
			Settings.Set(KeyBaseline, now.ProgId);
			Settings.Set<string?>(KeyNotified, null); // the very next change is new and worth one notice
			Log.Write("boost.browser", "accepted " + now.ProgId);
		}
		catch (Exception ex)
		{
			Log.Error("boost.browser", ex);
		}
		// The event and refresh run even when Accept returned early or failed, so views redraw
		// either way.
		Changed?.Invoke(null, EventArgs.Empty);
		ProtectionHub.RequestRefresh();
	}

	public static void OpenDefaultApps() => Ui.Open("ms-settings:defaultapps");

	/// <summary>Watches for the default changing — Windows gives no change event, so a light periodic check
	///  comparing ProgIds is the honest mechanism. One instance only, stopped by the given CancellationToken.</summary>
	public static void StartWatching(CancellationToken ct)
	{
		// Exchange returns the previous flag, so only the caller that flips 0 to 1 starts a loop;
		// a second call while one runs returns at once.
		if (Interlocked.Exchange(ref _watching, 1) == 1)
			return;
		_ = Task.Run(async () =>
		{
			try
			{
				// The starting value is captured before the first delay, so a change made during
				// the first 30 seconds is still seen as a difference.
				string last = Current().ProgId;
				while (!ct.IsCancellationRequested)
				{
					await Task.Delay(TimeSpan.FromSeconds(30), ct);
					// While Premium is off, last keeps its old value, so a change made meanwhile
					// is reported on the first check after Premium returns.
					if (!Premium.IsActive)
						continue; // only checked while Premium is active
					string now;
					try { now = Current().ProgId; }
					catch (Exception ex) { Log.Error("boost.browser.watch", ex); continue; }
					if (string.Equals(now, last, StringComparison.OrdinalIgnoreCase))
						continue;
					// The old name is taken before last is overwritten; it is only the fallback
					// when no baseline is recorded.
					var was = NameOf(last);
					last = now;
					Log.Write("boost.browser", "default browser is now " + now);
					try { Changed?.Invoke(null, EventArgs.Empty); }
					catch (Exception ex) { Log.Error("boost.browser.changed", ex); }
					ProtectionHub.RequestRefresh();
					// Notify once per distinct changed handler.
					if (ChangedWithoutUser
						&& !string.Equals(Settings.Get<string?>(KeyNotified, null), now, StringComparison.OrdinalIgnoreCase))
					{
						// KeyNotified is written before the notice is shown, so a failed write can
						// only cause a repeat notice, never a missed one.
						try { Settings.Set(KeyNotified, now); } catch { }
						Notify.Show(NotifyKind.Warning, "Your default browser changed",
							$"It is now {NameOf(now)} (was {Baseline?.Name ?? was}). If you didn't do this, open Default apps to set it back.",
							"apps");
					}
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception ex)
			{
				Log.Error("boost.browser.watch", ex);
			}
			finally
			{
				// Clearing the flag in finally lets a later StartWatching start a fresh loop after
				// cancellation or a crash.
				Interlocked.Exchange(ref _watching, 0);
			}
		});
	}

	// --- internals ------------------------------------------------------------------------------------

	private static string? ReadProgId(string scheme)
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey($@"{AssocRoot}\{scheme}\UserChoice");
			// Trim keeps stray whitespace from making an equal ProgId look like a change.
			return (key?.GetValue("ProgId") as string)?.Trim();
		}
		catch (Exception ex)
		{
			// A locked-down machine can deny reading this key outright; log it and treat it as unknown.
			Log.Write("boost.browser", ex.Message);
			return null;
		}
	}

	public static string NameOf(string progId)
	{
		if (string.IsNullOrEmpty(progId))
			return "not set";
		// Matching is by prefix, so any ProgId that starts with a listed key takes that name; the
		// first match in list order wins.
		foreach (var (key, name) in Known)
			if (progId.StartsWith(key, StringComparison.OrdinalIgnoreCase))
				return name;
		// Resolve the ProgId's own Application\\ApplicationName: plain text is the name; indirect form
		// resolves through SHLoadIndirectString.
		try
		{
			using var key = Registry.ClassesRoot.OpenSubKey($@"{progId}\Application");
			if (key?.GetValue("ApplicationName") is string app && app.Length > 0)
			{
				if (!app.StartsWith('@'))
					return app;
				var buf = new System.Text.StringBuilder(512);
				// Zero is S_OK; an empty result falls through and the raw ProgId is shown instead.
				if (SHLoadIndirectString(app, buf, buf.Capacity, 0) == 0 && buf.Length > 0)
					return buf.ToString();
			}
		}
		catch
		{
		}
		return progId;
	}

	/// <summary>The user's UserChoice for a file type, resolved to an app name (null if they've never chosen).</summary>
	public static Info? ForExtension(string ext)
	{
		try
		{
			// Only the per-user choice is read; a type with no choice of its own gives null and
			// the caller shows the Windows default.
			using var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{ext}\UserChoice");
			var progId = (key?.GetValue("ProgId") as string)?.Trim();
			return string.IsNullOrEmpty(progId) ? null : new Info(progId, NameOf(progId));
		}
		catch
		{
			return null;
		}
	}
}
