/*
 * Reports usage events without blocking the caller: when the analytics.enabled setting (default
 * true) allows it, each event is posted on a background task and any failure is dropped.
 */
namespace Belrivel.Core;

public static class Analytics
{
    static readonly string Session = Guid.NewGuid().ToString("N");

    public static void Event(string name, IDictionary<string, object>? props = null)
    {
        if (!Settings.Get("analytics.enabled", true)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var body = new Dictionary<string, object?>
                {
                    ["app"] = "belrivel", ["platform"] = "windows", ["v"] = AppInfo.Version,
                    ["session"] = Session, ["event"] = name
                };
                if (props is not null) body["props"] = props;
                // Bounds the post to ten seconds, below the shared client's twenty-second timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await BelrivelHttp.PostJsonAsync("/assets/analytics/collect", body, cts.Token);
            }
            catch { /* analytics failures are ignored */ }
        });
    }
}
