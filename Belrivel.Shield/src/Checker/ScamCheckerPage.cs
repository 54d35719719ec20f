/*
 * Builds the checker page as a WPF grid: a text box with Paste, Clear and Check buttons and
 * one-tap examples, above a result area that holds at most one card. Every way of starting a check
 * (button, Ctrl+Enter, example) goes through RunAsync, which passes the text to
 * ScamCheckerFeature.CheckAsync and hands the result to Show. Show colours a card by verdict and
 * lists the reasons, notes and advice. For verdicts other than Safe it also adds links to matching
 * Scam Radar alerts picked by RelatedAlerts. Building the page starts loading both feeds so later
 * checks and links can use them.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Belrivel.Core;
using Belrivel.Shield.Radar;

namespace Belrivel.Shield.Checker;

internal sealed class ScamCheckerPage : Grid
{
    /// <summary>Sample messages offered as one-tap examples.</summary>
    private static readonly (string Label, string Text)[] Examples =
    {
        ("Bank KYC SMS",
         "Dear SBI customer, your KYC has expired and your account will be blocked today. Update your KYC now: http://sbi-kyc-update.in/verify"),
        ("Courier call script",
         "This is FedEx customs. A parcel in your name with drugs and fake passports is held in Mumbai. The case is transferred to the cyber police, stay on video call for digital arrest and pay the security deposit of Rs 95,000 to clear your name."),
        ("Real bank OTP",
         "123456 is your OTP for a transaction of Rs 1,250.00 at AMAZON on your HDFC Bank card ending 4321. Valid for 10 mins. Do not share this OTP with anyone. - HDFC Bank"),
    };

    private readonly TextBox _input = Ui.Input(multiline: true);
    private readonly StackPanel _result = new();
    private readonly Button _check;
    /// <summary>
    /// Source for the latest check only; each run replaces it, so starting a new check cancels the
    /// one before.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ScamCheckerPage()
    {
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Scam Checker"));
        page.Children.Add(Ui.Subtitle("Paste a message, an e-mail or a link. Belrivel checks it on this PC for scam wording, fake and look-alike links and known scam sites. Nothing is sent anywhere."));

        _input.MinHeight = 120;
        _input.MaxHeight = 300;
        // Only emptying the box removes the old verdict card; other edits leave it showing until
        // the next check.
        _input.TextChanged += (_, _) => { if (_input.Text.Length == 0) _result.Children.Clear(); };
        var inputHost = Ui.WithPlaceholder(_input,
            "e.g. Dear customer, your KYC will expire today, click http://...\n\n"
            + "Tip: for an e-mail, paste the headers too (Outlook: File → Properties; Gmail: Show original) "
            + "to check the real sender.");

        _check = Ui.Primary("Check", async (_, _) => await RunAsync(), "\uE721");
        var paste = Ui.Secondary("Paste", (_, _) =>
        {
            // Clipboard access can throw while another app holds it; the exception is swallowed,
            // so Paste then does nothing.
            try { if (Clipboard.ContainsText()) { _input.Text = Clipboard.GetText(); _input.Focus(); } } catch { }
        }, "\uE77F");
        var clear = Ui.Secondary("Clear", (_, _) => { _input.Clear(); _result.Children.Clear(); _input.Focus(); }, "\uE711");
        var actions = Ui.Wrap(_check, paste, clear);
        actions.Margin = new Thickness(0, 10, 0, 0);

        // Instant examples: click one to fill + check in a single tap — no typing needed to
        // see what a verdict card looks like.
        var examples = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        examples.Children.Add(Ui.Gap(Ui.Muted("Try an example:"), 0, 4, 8, 6));
        foreach (var (label, text) in Examples)
        {
            // Overwrites whatever was typed and checks at once; the label is never part of the
            // text analysed.
            var b = Ui.Small(label, async (_, _) => { _input.Text = text; await RunAsync(); });
            b.Margin = new Thickness(0, 0, 8, 6);
            examples.Children.Add(b);
        }

        page.Children.Add(Ui.Card(Ui.Column(inputHost, actions, examples)));
        page.Children.Add(_result);
        page.Children.Add(Ui.Gap(Ui.Muted(
            "How it works: the same rules as Belrivel on your phone and the free web checker - OTP / PIN "
            + "requests, KYC and \"account blocked\" threats, parcel, electricity, job, investment, prize and "
            + "tech-support lures, UPI collect requests, shortened and look-alike bank links, fake "
            + "government sites - plus a lookup of every link in the Belrivel list of known scam sites. "
            + "A clean result is not a guarantee."), 2, 2, 2, 0));
        Children.Add(Ui.ScrollPage(page));

        _input.KeyDown += async (_, e) =>
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+Enter does not start a check.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                await RunAsync();
            }
        };

        // The returned tasks are discarded, so load failures are not seen here. CheckAsync still
        // loads the threat feed itself if it is missing. A radar feed that is not yet loaded only
        // means RelatedAlerts returns no links.
        _ = ThreatFeed.LoadAsync(); // make sure the lookup covers the latest list
        _ = ScamRadar.LoadAsync();  // and the latest Scam Radar alerts, for the "related" links afterwards
    }

    private async Task RunAsync()
    {
        string text = _input.Text;
        // Whitespace-only input shows a hint card and never reaches the analyzer.
        if (string.IsNullOrWhiteSpace(text))
        {
            _result.Children.Clear();
            _result.Children.Add(Ui.Card(Ui.Muted("Paste or type a message first.")));
            return;
        }

        // Cancelling the previous source makes an older run that is still in flight skip Show
        // through the token check below. That way only the verdict for the latest text is
        // displayed.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Only the button is disabled; examples and Ctrl+Enter can still start overlapping runs,
        // which the token logic resolves.
        _check.IsEnabled = false;
        try
        {
            var result = await ScamCheckerFeature.CheckAsync(text, token);
            // Task.Run may already have finished the analysis, so cancellation is checked again
            // here rather than relying on an exception.
            if (token.IsCancellationRequested) return;
            Show(result, text);
            Analytics.Event("scam_check", new Dictionary<string, object?>
            {
                // The kind of check and the verdict only, never the pasted text.
                ["mode"] = result.Mode,
                ["verdict"] = result.Verdict.ToString().ToUpperInvariant(),
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Error("checker", ex);
            _result.Children.Clear();
            // Errors replace the result area with the exception message; cancellations are ignored
            // silently.
            _result.Children.Add(Ui.Card(Ui.Text("Could not analyse this text: " + ex.Message, "Belrivel.Body")));
        }
        finally
        {
            // Only the run whose source is still current re-enables the button. Example: check A
            // starts, then B replaces _cts; when A finishes its token differs, so the button stays
            // off until B's finally runs.
            if (_cts?.Token == token) _check.IsEnabled = true;
        }
    }

    private void Show(CheckResult r, string text)
    {
        _result.Children.Clear();
        // Any verdict other than Scam or Suspicious gets the safe colours and icon.
        var (accent, soft, glyph) = r.Verdict switch
        {
            Verdict.Scam => ("Belrivel.Danger", "Belrivel.DangerSoft", "\uEA39"),
            Verdict.Suspicious => ("Belrivel.Warning", "Belrivel.WarningSoft", "\uE7BA"),
            _ => ("Belrivel.Safe", "Belrivel.SafeSoft", "\uE930"),
        };

        var header = new DockPanel();
        var icon = Ui.Icon(glyph, 26, accent);
        icon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);
        header.Children.Add(icon);
        var title = Ui.Title(r.Label);
        title.SetResourceReference(TextBlock.ForegroundProperty, accent);
        title.Margin = new Thickness(0);
        // Modes other than "email" and "link" are labelled as a message check.
        string kind = r.Mode switch { "email" => "E-mail check", "link" => "Link check", _ => "Message check" };
        header.Children.Add(Ui.Column(title, Ui.Text($"{r.Headline}  ·  {kind}, score {r.Score}", "Belrivel.Muted")));

        var panel = new StackPanel();
        panel.Children.Add(header);
        // On a Safe verdict the reasons describe what was checked; otherwise they are shown as
        // warning signs.
        panel.Children.Add(Ui.Section(r.Verdict == Verdict.Safe ? "WHAT WAS CHECKED" : "WARNING SIGNS FOUND"));
        Ui.Bullets(panel, r.Reasons);
        if (r.Notes.Count > 0)
        {
            panel.Children.Add(Ui.Section("SENDER AND HEADERS"));
            Ui.Bullets(panel, r.Notes, "Belrivel.Muted");
        }
        panel.Children.Add(Ui.Section("WHAT TO DO"));
        Ui.Bullets(panel, r.Advice);

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };

        // A message the checker caught is one the reader's family may receive too.
        // Copies the warning into the clipboard for pasting into WhatsApp/SMS.
        var status = Ui.Status();
        // The family warning is offered only for Scam; Suspicious verdicts get no copy button.
        if (r.Verdict == Verdict.Scam)
        {
            var share = Ui.Small("Copy warning for family", (_, _) =>
            {
                // Ui.Copy reports failure instead of throwing, and the status line shows either
                // outcome.
                bool ok = Ui.Copy(ScamCheckerFeature.FamilyWarning(r));
                Ui.Show(status, ok
                    ? "Copied - the verdict and the reasons only, never your message. Paste it into WhatsApp or SMS."
                    : "Could not copy - another app is using the clipboard. Try again.", "Belrivel.TextMuted");
            }, "\uE8C8");
            share.Margin = new Thickness(0, 0, 8, 6);
            actions.Children.Add(share);
        }

        // Related Scam Radar alerts, only under a flagged verdict.
        foreach (var alert in RelatedAlerts(r, text))
        {
            // Every alert link opens the radar page as a whole, not the specific alert; the
            // alert's summary appears only as a tooltip.
            var link = Ui.Small("Scam Radar: " + Shorten(alert.Title, 60), (_, _) =>
            {
                Navigator.Go("radar");
            }, "\uE7BA");
            link.Margin = new Thickness(0, 0, 8, 6);
            link.ToolTip = alert.Summary;
            actions.Children.Add(link);
        }

        // The action row is added only when it holds a button; the status line is always added so
        // copy feedback has a place.
        if (actions.Children.Count > 0)
            panel.Children.Add(actions);
        panel.Children.Add(status);

        var card = Ui.Card(panel);
        // Resource references rather than fixed brushes, so the card follows theme changes.
        card.SetResourceReference(Border.BackgroundProperty, soft);
        card.SetResourceReference(Border.BorderBrushProperty, accent);
        _result.Children.Add(card);
    }

    /// <summary>
    /// Keeps n-1 characters plus an ellipsis, so the result never exceeds n. Example: a
    /// 70-character title with n = 60 becomes its first 59 characters, trailing spaces trimmed,
    /// then "…".
    /// </summary>
    private static string Shorten(string s, int n) => s.Length <= n ? s : s[..(n - 1)].TrimEnd() + "…";

    /// <summary>
    /// Scam Radar alerts worth linking under this check result — matched from the message text
    /// and the result's signal keys. Capped at two.
    /// </summary>
    private static IEnumerable<RadarAlert> RelatedAlerts(CheckResult r, string text)
    {
        var feed = ScamRadar.Current;
        if (feed is null || r.Verdict == Verdict.Safe) return Array.Empty<RadarAlert>();
        // Indexing by id lets both match paths skip any alert id that is not in the currently
        // loaded feed.
        var byId = feed.Alerts.ToDictionary(a => a.Id, StringComparer.Ordinal);
        var picked = new List<string>();

        // The text match runs before the key matches, so under the two-link cap it takes the first
        // slot.
        if (Regex.IsMatch(text, "e-?challan|parivahan|vahan", RegexOptions.IgnoreCase)
            && byId.ContainsKey(EChallan))
            picked.Add(EChallan);

        // Keys are mapped in result order, and the Contains check adds an alert only once.
        // Example: keys kyc, block and otp give the KYC alert once, then the OTP alert; with an
        // e-challan text match the two shown are e-challan and KYC.
        foreach (var key in r.Keys)
            if (KeyAlert.TryGetValue(key, out string? id) && byId.ContainsKey(id) && !picked.Contains(id))
                picked.Add(id);

        return picked.Take(2).Select(id => byId[id]);
    }

    private const string EChallan = "2026-09-echallan-apk";
    /// <summary>
    /// Maps analyzer signal keys to radar alert ids; several keys may share an alert, and keys not
    /// listed here produce no link.
    /// </summary>
    private static readonly Dictionary<string, string> KeyAlert = new()
    {
        ["kyc"] = "2026-09-kyc-expiry-link",
        ["block"] = "2026-09-kyc-expiry-link",
        ["otp"] = "2026-09-otp-for-delivery",
        ["parcel"] = "2026-09-courier-customs-parcel",
        ["power"] = "2026-09-electricity-disconnect",
        ["job"] = "2026-09-task-job-telegram",
        ["task"] = "2026-09-task-job-telegram",
        ["invest"] = "2026-09-investment-whatsapp-group",
        ["arrest"] = "2026-09-digital-arrest",
        ["remote"] = "2026-09-fake-customer-care",
        ["upi"] = "2026-09-upi-collect-reversal",
        ["fee"] = "2026-09-overseas-job-visa-advance-fee",
        ["apk"] = "2026-09-wedding-invite-apk",
    };
}
