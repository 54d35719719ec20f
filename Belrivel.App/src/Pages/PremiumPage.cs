/*
 * Builds the premium page as a scrolling column of cards and keeps its text in step with the
 * shared Premium state. The constructor picks one of two layouts from Premium.Enforce: either
 * paused, balance, invite, redeem and about cards, or a free notice and a share card. The build
 * methods place the fields created in the constructor, and Render then rewrites their text,
 * colours and visibility from Premium. Render runs at construction, on Loaded, after some clicks
 * and whenever Premium.Changed fires. Click handlers call into Premium and report outcomes through
 * Say, and the async ones disable their button until the call ends.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.App.Pages;

/// <summary>Premium: the point balance, how long live protection lasts, how to get more, and the
/// invite code. While Premium.Enforce is off, the page shows only a free notice and a share card.</summary>
public sealed class PremiumPage : UserControl
{
    readonly BelrivelApp _app;
    /// <summary>
    /// Render sets the visibility of this card and of the redeem card in both layouts, so both are
    /// created in the constructor even when their build method never runs.
    /// </summary>
    readonly Border _pausedCard;
    readonly TextBlock _pausedTitle, _points, _daysLeft, _stateLine, _result;
    readonly Button _buy, _refresh;
    /// <summary>
    /// The invite card and the free share card both report into _shareResult. Only one of them is
    /// built for a given layout, so the block ends up with a single parent.
    /// </summary>
    readonly TextBlock _code, _friends, _shareResult;
    readonly Border _redeemCard;
    readonly TextBox _redeemBox;
    readonly Button _redeemBtn;
    readonly TextBlock _redeemResult;

    public PremiumPage(BelrivelApp app)
    {
        _app = app;
        _pausedCard = new Border();
        _pausedTitle = T("", "Belrivel.CardTitle");
        _points = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold };
        _daysLeft = T("", "Belrivel.Body");
        _stateLine = T("", "Belrivel.Muted");
        _result = T("", "Belrivel.Muted");
        _code = new TextBlock
        {
            FontSize = 20, FontWeight = FontWeights.SemiBold,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Cascadia Mono"),
        };
        _friends = T("", "Belrivel.Muted");
        _shareResult = T("", "Belrivel.Muted");
        _redeemCard = new Border();
        _redeemBox = new TextBox { Width = 220, MaxLength = 24, CharacterCasing = CharacterCasing.Upper };
        _redeemResult = T("", "Belrivel.Muted");
        // This is the balance card's buy button, which Render hides while paused. The paused card
        // has its own buy button, built separately in BuildPausedCard.
        _buy = Btn("Buy a month - " + Premium.Price, "Belrivel.PrimaryButton", Buy_Click);
        _refresh = Btn("Refresh", "Belrivel.SecondaryButton", Refresh_Click);
        _redeemBtn = Btn("Use code", "Belrivel.PrimaryButton", Redeem_Click);

        var page = new StackPanel { Margin = new Thickness(12), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        var title = T(Premium.Enforce ? "Premium" : "Belrivel PC is free", "Belrivel.PageTitle");
        title.Margin = new Thickness(2, 0, 0, 8);
        page.Children.Add(title);

        // The layout is fixed here at construction, and a later change to Premium.Enforce does not
        // rebuild the cards.
        if (Premium.Enforce)
        {
            page.Children.Add(BuildPausedCard());
            page.Children.Add(BuildBalanceCard());
            page.Children.Add(BuildInviteCard());
            page.Children.Add(BuildRedeemCard());
            page.Children.Add(BuildAboutCard());
        }
        else
        {
            page.Children.Add(BuildFreeCard());
            page.Children.Add(BuildFreeShareCard());
        }

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = page,
        };
        Content = scroller;

        // Premium.Changed may be raised off the UI thread, so Render is queued through the
        // Dispatcher instead of being called directly.
        Premium.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(Render));
        // Render runs once now so the fields have values before the page is shown, and again each
        // time the page is loaded.
        Loaded += (_, _) => Render();
        Render();
    }

    /// <summary>The things that stop while the balance is empty, and the two ways out of it.
    /// Hidden until the last live day passes.</summary>
    Border BuildPausedCard()
    {
        var body = T("Live protection is paused: Web Shield list updates, Smart boost, pop-up blocking, the default-browser watch, the daily scan and automatic cleanup. " +
            "Scans you start, the security check and its fixes, Scam Checker and Belrivel Link still work.", "Belrivel.Body");
        body.Margin = new Thickness(0, 4, 0, 10);
        var share = Btn($"Invite a friend: +{Premium.ReferralPoints} points each", "Belrivel.SecondaryButton", Share_Click);
        var buy = Btn("Buy a month - " + Premium.Price, "Belrivel.PrimaryButton", Buy_Click);
        // Buttons from Btn carry an 8-unit bottom margin. The row's -8 bottom margin cancels that
        // margin on the last line of buttons, so the card's bottom spacing stays even.
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, -8) };
        row.Children.Add(buy);
        row.Children.Add(share);
        // Resource references follow the current theme's resources, so the title and the card
        // border stay in the warning colour after a theme change.
        _pausedTitle.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Warning");
        _pausedCard.Child = new StackPanel { Children = { _pausedTitle, body, row } };
        _pausedCard.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Card");
        _pausedCard.SetResourceReference(Border.BorderBrushProperty, "Belrivel.Warning");
        return _pausedCard;
    }

    /// <summary>
    /// Only lays out the points, days-left, state and result fields. Their text comes later from
    /// Render and Say, and _result stays collapsed until a buy or refresh reports something.
    /// </summary>
    Border BuildBalanceCard()
    {
        _points.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Text");
        _daysLeft.FontWeight = FontWeights.SemiBold;
        _stateLine.Margin = new Thickness(0, 2, 0, 10);
        _result.Margin = new Thickness(0, 6, 0, 0);
        _result.Visibility = Visibility.Collapsed;
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, -8) };
        row.Children.Add(_buy);
        row.Children.Add(_refresh);
        var panel = new StackPanel();
        panel.Children.Add(T("Your points", "Belrivel.CardTitle"));
        panel.Children.Add(_points);
        panel.Children.Add(_daysLeft);
        panel.Children.Add(_stateLine);
        panel.Children.Add(row);
        panel.Children.Add(_result);
        return Card(panel);
    }

    Border BuildInviteCard()
    {
        // The days figure is the referral points divided by the daily cost; for example, 30 points
        // at 1 a day reads as 30 days. Both values are read once, when the card is built.
        var how = T($"When a friend installs Belrivel PC Security and enters your code, you both get {Premium.ReferralPoints} points " +
                    $"({Premium.ReferralPoints / Premium.DayCost} days). The first share each day adds {Premium.SharePoints} points.", "Belrivel.Muted");
        how.Margin = new Thickness(0, 2, 0, 8);
        _code.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.Primary");
        _code.Margin = new Thickness(0, 0, 0, 2);
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, -8) };
        row.Children.Add(Btn("Copy invite message", "Belrivel.PrimaryButton", Share_Click));
        row.Children.Add(Btn("Copy code", "Belrivel.SecondaryButton", CopyCode_Click));
        _shareResult.Margin = new Thickness(0, 6, 0, 0);
        _shareResult.Visibility = Visibility.Collapsed;
        var panel = new StackPanel();
        panel.Children.Add(T($"Invite a friend: +{Premium.ReferralPoints} points each", "Belrivel.CardTitle"));
        panel.Children.Add(how);
        panel.Children.Add(_code);
        panel.Children.Add(_friends);
        panel.Children.Add(row);
        panel.Children.Add(_shareResult);
        return Card(panel);
    }

    Border BuildRedeemCard()
    {
        _redeemBox.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.TextBox");
        // Enter in the box works like clicking the button.
        _redeemBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Redeem_Click(_redeemBtn, new RoutedEventArgs()); };
        // Gives screen readers a name for the box, since no label element is tied to it.
        AutomationProperties.SetName(_redeemBox, "Invite code");
        _redeemBtn.Margin = new Thickness(8, 0, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(_redeemBox);
        row.Children.Add(_redeemBtn);
        _redeemResult.Margin = new Thickness(0, 6, 0, 0);
        _redeemResult.Visibility = Visibility.Collapsed;
        var panel = new StackPanel();
        panel.Children.Add(T("Have an invite code?", "Belrivel.CardTitle"));
        panel.Children.Add(T($"Enter the code a friend gave you: {Premium.ReferralPoints} points for you and for them. One code per PC.", "Belrivel.Muted"));
        panel.Children.Add(row);
        panel.Children.Add(_redeemResult);
        _redeemCard.Child = panel;
        _redeemCard.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Card");
        return _redeemCard;
    }

    Border BuildAboutCard()
    {
        var about = T($"The first month is free ({Premium.JoinBonus} points). Live protection uses " +
                      $"{Premium.DayCost} points on each day it runs; {Premium.Price} adds a month " +
                      $"({Premium.MonthPoints} points), paid on torrimex.com, no automatic renewal. " +
                      "Live protection is Web Shield list updates, Smart boost, pop-up blocking, the " +
                      "default-browser watch, the daily scan and Automatic cleanup. Scans you start, the security " +
                      "check and its fixes, Scam Checker, Storage (cleaning by hand), Apps, Toolbox and Belrivel Link " +
                      "are always free. Belrivel PC Premium is separate from Belrivel on your phone. Points are an in-app score, not money.", "Belrivel.Muted");
        var link = Btn("What TorriMex points are", "Belrivel.SecondaryButton", (_, _) => Open("https://torrimex.com/points"));
        link.Margin = new Thickness(0, 10, 0, 0);
        link.HorizontalAlignment = HorizontalAlignment.Left;
        var panel = new StackPanel();
        panel.Children.Add(T("How Premium works", "Belrivel.CardTitle"));
        panel.Children.Add(about);
        panel.Children.Add(link);
        var card = Card(panel);
        // The last card of this layout has its margin set to zero, which overrides whatever margin
        // the card style gives.
        card.Margin = new Thickness(0);
        return card;
    }

    Border BuildFreeCard()
    {
        var body = T("Everything in Belrivel PC Security is free. Live protection is always on: Web Shield list updates, Smart boost, pop-up blocking, the " +
                     "default-browser watch, the daily scan and Automatic cleanup. Scans, the security check and its fixes, Scam Checker, Storage, Apps, Toolbox, the Vault (passwords, photos, videos, files and notes) and sync are free " +
                     "too. No account, no payment, no ads.", "Belrivel.Body");
        body.Margin = new Thickness(0, 4, 0, 0);
        var panel = new StackPanel();
        panel.Children.Add(T("What you get", "Belrivel.CardTitle"));
        panel.Children.Add(body);
        return Card(panel);
    }

    Border BuildFreeShareCard()
    {
        var share = T($"Know someone whose PC needs a check? Copy a short message with the free download link and paste it into WhatsApp, email or any chat.", "Belrivel.Muted");
        share.Margin = new Thickness(0, 2, 0, 8);
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, -8) };
        row.Children.Add(Btn("Copy share message", "Belrivel.PrimaryButton", Share_Click));
        // Same setup as in BuildInviteCard. Only one of the two build methods runs for a given
        // layout, so this does not conflict.
        _shareResult.Margin = new Thickness(0, 6, 0, 0);
        _shareResult.Visibility = Visibility.Collapsed;
        var panel = new StackPanel();
        panel.Children.Add(T("Share Belrivel PC", "Belrivel.CardTitle"));
        panel.Children.Add(share);
        panel.Children.Add(row);
        panel.Children.Add(_shareResult);
        var card = Card(panel);
        card.Margin = new Thickness(0);
        return card;
    }

    /// <summary>
    /// Reads every value from Premium on each call and holds no state of its own, so calling it
    /// again at any time is harmless.
    /// </summary>
    void Render()
    {
        var joined = Premium.IsJoined;
        var paused = Premium.IsPaused;
        // The paused card shows only while Premium.IsPaused is true. Its title wording depends on
        // whether NeverPaid says no payment has been made.
        _pausedCard.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        _pausedTitle.Text = Premium.NeverPaid
            ? $"Your free month is over - {Premium.Price} for the next month"
            : $"Your Premium points have run out - {Premium.Price} for the next month";
        // Before joining there is no balance, so placeholders stand in for the numbers and the
        // state line says live protection stays on meanwhile.
        if (!joined)
        {
            _points.Text = "--";
            _daysLeft.Text = "Starting your free month...";
            _stateLine.Text = "Belrivel is connecting to torrimex.com. Live protection is on meanwhile.";
        }
        else
        {
            var balance = Premium.Balance;
            var days = Premium.DaysLeft;
            // N0 adds group separators and drops decimals. A balance of 1 reads "1 point", and
            // 1250 reads "1,250 points" in a culture that groups with commas.
            _points.Text = balance.ToString("N0") + (balance == 1 ? " point" : " points");
            // The paused state takes priority over the day count. A count of 1 gets the "today"
            // wording, and any other count, including 0, uses the plural form.
            _daysLeft.Text = paused ? "Live protection is paused"
                : days == 1 ? "1 day of live protection left (today)"
                : days + " days of live protection left";
            // The warning colour applies when paused or at five days or fewer. For example, 6 days
            // shows the safe colour and 5 shows the warning colour.
            _daysLeft.SetResourceReference(TextBlock.ForegroundProperty,
                paused || days <= 5 ? "Belrivel.Warning" : "Belrivel.Safe");
            // With no sync time the line says the balance has not been updated yet; otherwise
            // MainWindow.Ago turns the time into a relative phrase.
            var synced = Premium.LastSynced is { } t ? "Last updated " + MainWindow.Ago(t) + "." : "Not updated from torrimex.com yet.";
            _stateLine.Text = $"{Premium.DayCost} points a day, only on days live protection runs. " + synced;
        }
        // Hidden while paused: the paused card carries its own buy button.
        _buy.IsEnabled = joined;
        _buy.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
        // The invite code exists only after joining, so a placeholder is shown until then.
        _code.Text = joined ? Premium.MyCode : "--";
        var friends = Premium.FriendsConfirmed;
        // Picks the verb form from the count: 1 reads "1 friend has joined", 3 reads "3 friends
        // have joined", and 0 gets its own sentence.
        _friends.Text = friends != 0
            ? $"{friends} friend{(friends == 1 ? " has" : "s have")} joined with your code."
            : "No friends have joined with your code yet.";
        // The redeem card disappears once Premium.HasRedeemed is true, matching the
        // one-code-per-PC rule stated on the card.
        _redeemCard.Visibility = Premium.HasRedeemed ? Visibility.Collapsed : Visibility.Visible;
    }

    void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Render never disables the paused card's buy button, so this check is what stops that
        // button before joining.
        if (!Premium.IsJoined) return;
        Analytics.Event("pc_premium_buy_open");
        Open(Premium.BuyUrl);
        Say(_result, "The payment page opened in your browser. After paying, come back and press Refresh.");
    }

    async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole await so repeated clicks cannot start
        // overlapping refreshes. It is re-enabled in finally.
        _refresh.IsEnabled = false;
        Say(_result, "Updating...");
        // Keeps the balance from before the refresh so any gain can be reported afterwards.
        var before = Premium.Balance;
        try
        {
            await Premium.RefreshAsync(_app.Lifetime, force: true);
            // Success is judged from state after the call. It counts as failed if not joined,
            // never synced, or the last sync is a minute or more old, meaning this refresh did not
            // update it. For example, a balance of 100 before and 130 after reports "+30 points";
            // an unchanged balance reports "up to date".
            Say(_result, !Premium.IsJoined || Premium.LastSynced is not { } t || DateTime.Now - t >= TimeSpan.FromMinutes(1)
                ? "Could not reach torrimex.com. Check the internet connection and try again."
                : Premium.Balance > before ? $"Updated: +{Premium.Balance - before} points." : "Updated. Your points are up to date.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("premium.refresh", ex); Say(_result, "Something went wrong. Please try again."); }
        finally { _refresh.IsEnabled = true; Render(); }
    }

    void Share_Click(object sender, RoutedEventArgs e)
    {
        // The free layout needs no join and shows no balance. RecordShare still runs, but its
        // result is ignored and Render is not called.
        if (!Premium.Enforce)
        {
            if (!Copy(Premium.ShareText())) { Say(_shareResult, "Could not copy. Please try again."); return; }
            Premium.RecordShare();
            Say(_shareResult, "Share message copied. Paste it into WhatsApp, email or any chat.");
            return;
        }
        // In the enforced layout the invite message carries the user's code, which exists only
        // after joining.
        if (!Premium.IsJoined)
        {
            Say(_shareResult, "Your code is ready once Belrivel has reached torrimex.com.");
            return;
        }
        if (!Copy(Premium.ShareText()))
        {
            Say(_shareResult, "Could not copy. Please try again.");
            return;
        }
        // RecordShare returns the points earned by this share. A value above zero adds the bonus
        // note; otherwise the plain message is shown.
        var earned = Premium.RecordShare();
        Say(_shareResult, "Invite message copied. Paste it into WhatsApp, email or any chat."
                          + (earned > 0 ? $" +{earned} points for today's first share." : ""));
        // Redraws the page so a share bonus shows in the balance without waiting for
        // Premium.Changed.
        Render();
    }

    /// <summary>
    /// Does nothing before joining, because until then the code field shows only a placeholder.
    /// </summary>
    void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (!Premium.IsJoined) return;
        Say(_shareResult, Copy(Premium.MyCode) ? "Code copied." : "Could not copy. Please try again.");
    }

    /// <summary>
    /// Also reached from the Enter key in the redeem box, which passes _redeemBtn as the sender.
    /// </summary>
    async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        // The box has already uppercased the typed text and capped it at 24 characters. Here only
        // empty or whitespace-only input is rejected before the server call.
        var code = _redeemBox.Text;
        if (string.IsNullOrWhiteSpace(code))
        {
            Say(_redeemResult, "Type the invite code first.");
            return;
        }
        _redeemBtn.IsEnabled = false;
        Say(_redeemResult, "Checking the code...");
        try
        {
            var (ok, message) = await Premium.RedeemAsync(code, _app.Lifetime);
            Say(_redeemResult, message);
            // The message text comes from RedeemAsync; only its colour is chosen here, safe on
            // success and warning otherwise.
            _redeemResult.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Belrivel.Safe" : "Belrivel.Warning");
            // The box is cleared only on success, so a rejected code stays in place for
            // correction.
            if (ok) _redeemBox.Clear();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("premium.redeem", ex); Say(_redeemResult, "Something went wrong. Please try again."); }
        finally { _redeemBtn.IsEnabled = true; }
    }

    // ---- shared helpers ---------------------------------------------------

    static void Say(TextBlock t, string text)
    {
        // Null or empty text collapses the block, so the result lines take no space until there is
        // something to say.
        t.Text = text;
        t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Clipboard.SetText throws a COMException while another program holds the
    /// clipboard, so retry briefly instead of reporting that the copy failed.</summary>
    static bool Copy(string text)
    {
        // Makes up to three attempts with a 60 ms pause after each COMException, blocking the UI
        // thread for about 180 ms at worst. Any other exception is logged and ends the loop at
        // once.
        for (var i = 0; i < 3; i++)
        {
            try { Clipboard.SetText(text); return true; }
            catch (System.Runtime.InteropServices.COMException) { System.Threading.Thread.Sleep(60); }
            catch (Exception ex) { Log.Error("premium.copy", ex); return false; }
        }
        // Reached only when all three attempts threw a COMException.
        return false;
    }

    static void Open(string url)
    {
        // UseShellExecute hands the URL to the shell so it opens in the default browser. Failures
        // are logged and swallowed, so callers are not told whether the page opened.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("open", ex); }
    }

    /// <summary>
    /// Every text block wraps, and its style is set by resource reference so it follows the current
    /// theme's resources.
    /// </summary>
    static TextBlock T(string text, string style)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    static Button Btn(string text, string style, RoutedEventHandler click)
    {
        // The right and bottom margins space the buttons apart inside the WrapPanel rows; the
        // rows' negative bottom margin is sized to match this bottom margin.
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8) };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Wraps content in a border that takes the shared card style by resource reference, so every
    /// card follows the current theme.
    /// </summary>
    static Border Card(UIElement child)
    {
        var b = new Border { Child = child };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Belrivel.Card");
        return b;
    }
}
