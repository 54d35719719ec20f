/*
 * A WPF dialog that runs every second-key flow of the Vault: unlocking, setting up, recovering
 * with the recovery code, changing the PIN, renewing the key, switching between "this PC only" and
 * phone mode, and confirming a sensitive action. Start reads the chosen Flow and the session's key
 * mode, then builds one staged screen at a time; every stage begins with Clear, and each button
 * runs its async step through Run, which lets only one step run at a time and turns VaultException
 * and relay errors into a status line. Phone steps go through PhoneStepAsync, open results go
 * through HandleOpen, and every new recovery code passes StageShowCode and then StageTypeBack
 * before its done action sets DialogResult. Secrets carried between stages (the PIN key, a
 * recovery-code copy, PIN text, a new PIN, the pending phone request) live in fields and are
 * erased or disposed by Cleanup once the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Belrivel.Passwords.Vault;

namespace Belrivel.Passwords.UI;

/// <summary>
/// Every step of protecting the Vault with a second key: the phone (group only), the
/// Belrivel PIN, and the recovery code.
/// </summary>
internal sealed class Vault2fDialog : VaultWindow
{
    /// <summary>
    /// The entry point the caller picks. It is not fixed: Start rewrites it to fit the Vault's mode
    /// (Unlock becomes LocalUnlock or LostPhone), and the "Forgot PIN?" and "Lost your phone?"
    /// links set a new value and call Start again, so later code that reads _flow sees the flow the
    /// user ended up in.
    /// </summary>
    public enum Flow
    {
        Unlock,
        SetUp,
        Upgrade,
        LostPhone,
        ForgotPin,
        NewPhone,
        ChangePin,
        NewCode,
        Legacy,
        Confirm,
        RenewKey,
        LocalUnlock,
        LocalForgotPin,
        LocalLostKey,
        MakeLocal,
        UsePhone
    }

    /// <summary>
    /// Shared instruction text for the unlock, confirm, forgot-PIN and new-phone scans; enrolment
    /// screens pass their own longer text instead.
    /// </summary>
    private const string ScanText = "In Belrivel on your phone, scan this code with the same scanner you used to pair it with this PC, then approve.";

    /// <summary>
    /// Only the Confirm constructor fills these two; for every other flow they stay empty.
    /// _confirmAction is passed to the session's Confirm calls, and _confirmWhat is spliced into
    /// sentences that begin "Before ...".
    /// </summary>
    private readonly string _confirmAction = "";
    private readonly string _confirmWhat = "";
    /// <summary>
    /// The session is read once, when the dialog is built; every stage and step here talks to this
    /// same instance.
    /// </summary>
    private readonly VaultSession _s = VaultService.Session;
    /// <summary>
    /// Cancelled only by Cleanup. Phone waits and network calls that receive its token then end
    /// with OperationCanceledException, which Run swallows, so closing the window mid-wait shows no
    /// error.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Drives the QR countdown once per second while a phone step waits; Clear and the end of the
    /// wait both stop it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// A single countdown TextBlock reused by every phone step; PhoneStepAsync detaches it from the
    /// previous screen's panel before adding it to the new one.
    /// </summary>
    private readonly TextBlock _countdown = VUi.Txt("", "Belrivel.Muted");
    private Flow _flow;
    /// <summary>
    /// The Continue button of the PIN screen on display, or null after Clear. ShowCurrentWaitAsync
    /// compares against it to tell whether its screen is still showing, and UpdateWait disables or
    /// re-enables it during a lockout.
    /// </summary>
    private Button? _pinContinue;
    /// <summary>
    /// Unix time in milliseconds when the current PIN lockout ends, together with the sentence
    /// shown before the remaining time.
    /// </summary>
    private long _waitUntilMs;
    private string _waitPrefix = "";
    private readonly DispatcherTimer _waitTick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The PIN-derived key from the last successful CheckPinAsync. A later successful check
    /// disposes the old one before replacing it; the phone, confirm and conversion steps read it,
    /// and the rekey and local conversion work on copies of it.
    /// </summary>
    private SecretBytes? _kPin;
    /// <summary>
    /// Length of the PIN that produced _kPin. MakeLocalAsync compares it with 8 to decide whether
    /// the PIN can stay or a new one is needed.
    /// </summary>
    private int _pinLen;
    /// <summary>
    /// Recovery-code bytes kept between the code screen and a later step (a new PIN, a phone
    /// approval, a retry). Only SetRc16 writes it, so the copy it replaces is always zeroed.
    /// </summary>
    private byte[]? _rc16;
    /// <summary>
    /// The new PIN chosen on a StageNewPin screen before a phone step; EnrolAsync and
    /// ForgotPinPhoneAsync read it once the phone has approved.
    /// </summary>
    private string? _newPin;
    private string? _pinText;     // the PIN typed in the lost-key flow, reused by the PIN retry
    /// <summary>
    /// The latest phone request. PhoneStepAsync disposes the previous one when it makes a new one,
    /// and the enrol and convert steps hand this same request back together with the phone's reply.
    /// </summary>
    private VaultPhoneRequest? _req;
    /// <summary>
    /// Set by Busy. While it is true Run returns at once, so a second click on any button cannot
    /// start a step while another is running.
    /// </summary>
    private bool _busy;
    private bool _converting;     // a conversion is running; the window cannot be closed
    private bool _showingCode;    // the recovery code is on screen waiting for "I've written it down"

    // The window stays open while a recovery code is on screen waiting for its check,
    // even once the session has locked.
    protected override bool KeepOpenOnLock => _converting || _showingCode;

    /// <summary>
    /// Cancels every close attempt (title bar, Escape, Close calls) for as long as a conversion
    /// runs; the Cancel button of StageWorking is left out in that state as well.
    /// </summary>
    private void BlockCloseWhileConverting(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_converting) e.Cancel = true;
    }

    public Vault2fDialog(Flow flow) : this(flow, "", "") { }

    public Vault2fDialog(string action, string what) : this(Flow.Confirm, action, what) { }

    /// <summary>
    /// The events are wired before Start, because Start can already show a stage and a step that
    /// closes the window must find Cleanup attached.
    /// </summary>
    private Vault2fDialog(Flow flow, string action, string what) : base(TitleOf(flow), true, 540)
    {
        _flow = flow;
        _confirmAction = action;
        _confirmWhat = what;
        _tick.Tick += (_, _) => UpdateCountdown();
        _waitTick.Tick += (_, _) => UpdateWait();
        Closing += BlockCloseWhileConverting;
        Closed += (_, _) => Cleanup();
        Start();
    }

    /// <summary>
    /// The window is gone, for whatever reason: stop the timers, cancel the network wait,
    /// and erase every copy of the PIN we still hold.
    /// </summary>
    private void Cleanup()
    {
        // Cancelled first, so an await still waiting on the phone or the network ends before the
        // secrets it may use are disposed below.
        _cts.Cancel();
        _tick.Stop();
        _waitTick.Stop();
        _kPin?.Dispose();
        // Passing null zeroes the held recovery code and drops it.
        SetRc16(null);
        // Strings cannot be overwritten in place, so for the PIN text and the new PIN only the
        // references are dropped.
        _pinText = null;
        _newPin = null;
        _req?.Dispose();
        // A closed window means nobody comes back for a pending phone request: cancel it.
        if (_flow != Flow.Confirm && VaultService.TwoFactor.HasPending)
            VaultService.TwoFactor.CancelPending();
    }

    /// <summary>Keeps a copy of the recovery code, erasing the one it replaces.</summary>
    private void SetRc16(byte[]? rc)
    {
        // The ReferenceEquals test lets a caller store the array it already holds without wiping
        // it; any other array, or null, zeroes the old copy first. For example,
        // SetRc16(rc.ToArray()) zeroes the previous _rc16 and keeps the fresh copy.
        if (_rc16 != null && !ReferenceEquals(_rc16, rc)) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_rc16);
        _rc16 = rc;
    }

    private static VaultTwoFactor Tf => VaultService.TwoFactor;

    /// <summary>
    /// Unlock, LocalUnlock, Legacy and any value not listed share the fallback title "Unlock the
    /// Vault".
    /// </summary>
    private static string TitleOf(Flow f) => f switch
    {
        Flow.SetUp => "Set up the Vault",
        Flow.Upgrade => "Protect your Vault with Belrivel Mobile",
        Flow.LostPhone => "Lost your phone?",
        Flow.ForgotPin => "Forgot your PIN?",
        Flow.NewPhone => "Protect your Vault with your new phone",
        Flow.ChangePin => "Change Belrivel PIN",
        Flow.NewCode => "New recovery code",
        Flow.RenewKey => "Renew your Vault key",
        Flow.Confirm => "Confirm it's you",
        Flow.LocalForgotPin => "Forgot your PIN?",
        Flow.LocalLostKey => "Open with your recovery code",
        Flow.MakeLocal => "Use the Vault on this PC only",
        Flow.UsePhone => "Use my phone too",
        _ => "Unlock the Vault"
    };

    /// <summary>Flows that need the phone group, and so have nothing to do in a "this PC only" Vault.</summary>
    private static bool IsPhoneFlow(Flow f) => f is Flow.Unlock or Flow.LostPhone or Flow.ForgotPin
        or Flow.NewPhone or Flow.MakeLocal;
    /// <summary>Flows that only make sense in a "this PC only" Vault.</summary>
    private static bool IsLocalFlow(Flow f) => f is Flow.LocalUnlock or Flow.LocalForgotPin
        or Flow.LocalLostKey or Flow.UsePhone;

    /// <summary>
    /// Both at construction and whenever a link or a "Try again" action changes _flow, so each
    /// restart re-checks the Vault's mode before showing anything.
    /// </summary>
    private void Start()
    {
        Title = TitleOf(_flow);
        // Only phone and local flows are checked against the mode; Legacy, SetUp, Upgrade,
        // ChangePin, NewCode, RenewKey and Confirm go straight to the switch.
        if (IsPhoneFlow(_flow) || IsLocalFlow(_flow))
        {
            // A Vault whose key cannot be read, or a flow that does not fit the Vault's
            // mode, gets an explanation instead of a step that would fail.
            var m = _s.Mode;
            // With an unreadable key file no flow can succeed, so the dialog only explains and
            // stops here.
            if (m == VaultKeyMode.Unknown)
            {
                StageMessage("The Vault key cannot be read", VaultService.Describe("key2_unreadable") + " Belrivel never changes a file it cannot read. Nothing was changed.");
                return;
            }
            // A plain Unlock quietly becomes LocalUnlock in a local Vault, and LocalUnlock becomes
            // Unlock in a phone Vault. Any other mismatch stops: for example MakeLocal on a Vault
            // already in Local mode is a phone flow in a local Vault and shows "Not available".
            if (m == VaultKeyMode.Local && _flow == Flow.Unlock) _flow = Flow.LocalUnlock;
            else if (m == VaultKeyMode.Phone && _flow == Flow.LocalUnlock) _flow = Flow.Unlock;
            else if (m == VaultKeyMode.Local && IsPhoneFlow(_flow)
                  || m != VaultKeyMode.Local && IsLocalFlow(_flow))
            {
                // The text is chosen by whether the Vault is local, so a local flow on a phone
                // Vault gets the "not kept on this PC only" sentence.
                StageMessage("Not available", (m == VaultKeyMode.Local
                    ? "Your Vault is kept on this PC only, so this phone step does not apply to it."
                    : "Your Vault is not kept on this PC only, so this step does not apply to it.")
                    + " Close this window and choose again on the Vault page.");
                return;
            }
        }
        // Case guards are tried in order: a local Vault wins over a removed phone, and only an
        // Unlock that matches neither guard reaches the plain phone unlock.
        switch (_flow)
        {
            case Flow.Legacy:
                StagePin("Unlock the Vault", "This Vault was made before Belrivel Mobile protection. Your Belrivel PIN opens it read-only: you can see, copy and export what is in it. To add or change things, protect it (on this PC only, or with your phone too).",
                    LegacyPinAsync, links: true);
                break;
            case Flow.LocalUnlock:
            // The flow is stored as LocalUnlock so StagePin shows the local "Forgot PIN?" link and
            // not the phone links.
            case Flow.Unlock when _s.IsLocalMode:
                _flow = Flow.LocalUnlock;
                StagePin("Unlock the Vault", "Type your Belrivel PIN. This Vault is kept on this PC only.",
                    LocalUnlockAsync, links: true);
                break;
            case Flow.Unlock when _s.PhoneRemoved:
                // Stored as LostPhone so the rest of the path, including the recovery-code screen,
                // runs as the lost-phone flow.
                _flow = Flow.LostPhone;
                StagePin("Unlock the Vault", "Your lost phone was removed from this Vault. Until you protect it with your new phone, it opens with your Belrivel PIN and your recovery code. Type your PIN first.",
                    LostPhonePinAsync, links: false);
                break;
            case Flow.Unlock:
                // A false return has already replaced the screen with "Pair your phone first", so
                // nothing more is staged.
                if (!NeedGroup()) return;
                StagePin("Unlock the Vault", "Type your Belrivel PIN. Then approve on " + Tf.PhoneName + ".",
                    UnlockPinAsync, links: true);
                break;
            case Flow.LocalForgotPin:
                StageCode("Forgot your PIN?", "Your recovery code opens the Vault on this PC without the PIN. Type the code you wrote down or printed when you set up the Vault.",
                    rc =>
                    {
                        SetRc16(rc);
                        // A null LocalHardwareBound compares unequal to false, so a PC whose
                        // binding is unknown gets the hardware-bound minimum.
                        int min = VaultSession.MinLocalPinFor(_s.LocalHardwareBound != false);
                        StageNewPin("Choose a new PIN", $"Choose a new Belrivel PIN of {min} to 12 digits.",
                            pin => ResetLocalPinAsync(pin), min);
                        return Task.CompletedTask;
                    });
                break;
            case Flow.LocalLostKey:
                // The PIN is not checked on its own here: its text is kept in _pinText and checked
                // together with the recovery code in OpenLostKeyAsync.
                StagePin("Open with your recovery code", "This PC's own key for your Vault is gone (for example after the PC's security chip was reset or Windows was reinstalled). "
                        + "Your Belrivel PIN and your recovery code open it; this PC then gets a new key. Type your PIN first.",
                    pin => { _pinText = pin; StageLostKeyCode(); return Task.CompletedTask; },
                    links: false);
                break;
            case Flow.MakeLocal:
                // CheckPinAsync has to succeed first, because it sets _kPin and _pinLen, which
                // MakeLocalAsync and the conversion read.
                StagePin("Use the Vault on this PC only", "Everything in your Vault stays. From now on it opens with your Belrivel PIN on this PC only: your phone can no longer open it, and it stops syncing with your phone. Nothing is deleted, here or on your phone (the phone keeps its own Vault). Your Vault also gets a new key and you get a new recovery code.\n\nType your Belrivel PIN to continue.",
                    async pin => { if (await CheckPinAsync(pin)) await MakeLocalAsync(); },
                    links: false);
                break;
            case Flow.UsePhone:
                if (!NeedGroup()) return;
                // As with MakeLocal, the PIN check fills _kPin before the enrolment, which
                // ConvertToPhoneAsync needs.
                StagePin("Use my phone too", "From now on your Vault opens with your Belrivel PIN and Belrivel on your phone, it is open on one device at a time, and it can sync with your phone. Everything in it stays. Type your Belrivel PIN, then scan the code with your phone. You get a new recovery code.",
                    async pin => { if (await CheckPinAsync(pin)) await UsePhoneEnrolAsync(); },
                    links: false);
                break;
            case Flow.SetUp:
            case Flow.Upgrade:
                // Both start by letting the user choose between this PC only and phone mode.
                StageChooseMode();
                break;
            default:
                // Covers LostPhone, ForgotPin, NewPhone, ChangePin, NewCode, Confirm and RenewKey,
                // which StartRest handles.
                StartRest();
                break;
        }
    }

    /// <summary>SetUp, or Upgrade of a Vault this PC decrypts: choose how it will open from now on.</summary>
    private void StageChooseMode()
    {
        // The SetUp heading speaks of a first choice; the Upgrade heading speaks of regaining the
        // right to add and change things.
        Clear();
        Heading(TitleOf(_flow), _flow == Flow.SetUp ? "Choose how your Vault opens. You can change this later on the Vault page." : "Protect your Vault so you can add and change things again. Choose how it opens; you can change this later on the Vault page.");
        var l = VUi.Txt("This PC only (recommended)", "Belrivel.SectionLabel"); l.Margin = new Thickness(0, 12, 0, 0);
        Body.Children.Add(l);
        Body.Children.Add(VUi.Txt("Your own Belrivel PIN opens it on this PC. Its key is locked to this PC and your Windows account (in the PC's security chip when it has one), so a copy of its files opens nowhere else. Not synced, no phone needed. You get a recovery code for a forgotten PIN.", "Belrivel.Muted"));
        var l2 = VUi.Txt("Use my phone too", "Belrivel.SectionLabel"); l2.Margin = new Thickness(0, 10, 0, 0);
        Body.Children.Add(l2);
        Body.Children.Add(VUi.Txt("Your Belrivel PIN and Belrivel on your phone open it together, it is open on one device at a time, and it syncs with your phone. Pair your phone with this PC first (\"Sync with your phone\", on the Vault page).", "Belrivel.Muted"));
        // "This PC only" is the primary (default) button; "Use my phone too" needs a paired phone,
        // which StartPhoneSetUp checks.
        AddButton("This PC only", "Belrivel.PrimaryButton", () => StartLocalSetUp(), primary: true);
        AddButton("Use my phone too", "Belrivel.SecondaryButton", () => StartPhoneSetUp());
        AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
    }

    /// <summary>
    /// Called first with the defaults; SetUpLocalAsync calls it again with 10 and the reason when
    /// the PC has no security chip, and that reason is shown above the usual text.
    /// </summary>
    private void StartLocalSetUp(int min = 8, string? why = null)
    {
        StageNewPin(TitleOf(_flow), (why != null ? why + "\n\n" : "") + (_flow == Flow.SetUp
            ? $"Your Vault opens with an Belrivel PIN you choose, on this PC only. Choose a PIN of {min} to 12 digits."
            : $"After this, your Vault opens with your Belrivel PIN on this PC only, and you can add and change things again. Type your current PIN again to keep it (if it has {min} digits or more), or choose a new one ({min} to 12 digits)."),
            pin => SetUpLocalAsync(pin), minLength: min);
    }

    /// <summary>
    /// The new PIN is only stored in _newPin here; EnrolAsync uses it after the phone has approved.
    /// The minimum stays at StageNewPin's default of 6.
    /// </summary>
    private void StartPhoneSetUp()
    {
        if (!NeedGroup()) return;
        StageNewPin(TitleOf(_flow), _flow == Flow.SetUp
            ? "Your Vault opens with two keys: an Belrivel PIN you choose and Belrivel on your phone. Choose a PIN of 6 to 12 digits."
            : "After this, your Vault opens with your Belrivel PIN and your phone, and you can add and change things again. Type your current PIN again to keep it, or choose a new one (6 to 12 digits).",
            pin => { _newPin = pin; return EnrolAsync(); });
    }

    private void StartRest()
    {
        // The rest of the flows that do not depend on the mode checks in Start.
        switch (_flow)
        {
            case Flow.LostPhone:
                StagePin("Lost your phone?", "Your Belrivel PIN and your recovery code open the Vault without the phone. Type your PIN first.",
                    LostPhonePinAsync, links: false);
                break;
            case Flow.ForgotPin:
                // Once the lost phone is removed, the Vault opens only with PIN and recovery code,
                // so a forgotten PIN cannot be recovered and only erasing is offered.
                if (_s.PhoneRemoved)
                {
                    StageErase("Forgot your PIN?",
                        "Your lost phone was removed from this Vault, so it now opens only with your Belrivel PIN and your recovery code. Without the PIN, nobody can open it, not even Belrivel.\n\n"
                        + "If you remember the PIN later, use \"Unlock\". Otherwise you can erase the Vault on this PC and start again. A backup (.aegixvault, or .aegixpw for passwords) can be imported afterwards.");
                    break;
                }
                if (!NeedGroup()) return;
                // Three screens in order: the code, then a new PIN (stored in _newPin), then the
                // phone approval in ForgotPinPhoneAsync.
                StageCode("Forgot your PIN?", "Your recovery code and " + Tf.PhoneName + " open the Vault without the PIN. Type the recovery code you wrote down when you set up the Vault.",
                    rc =>
                    {
                        SetRc16(rc);
                        StageNewPin("Choose a new PIN", "Choose a new Belrivel PIN of 6 to 12 digits.",
                            pin => { _newPin = pin; return ForgotPinPhoneAsync(); });
                        return Task.CompletedTask;
                    });
                break;
            case Flow.NewPhone:
                StageNewPhoneIntro();
                break;
            case Flow.ChangePin:
                StageChangePin();
                break;
            case Flow.NewCode:
                // No separate PIN check here: NewCodeAsync gives the typed PIN to the session,
                // which checks it and issues the new code in one call.
                StagePin("New recovery code", "Type your Belrivel PIN. You then get a new recovery code, and the old one stops working.",
                    NewCodeAsync, links: false);
                break;
            case Flow.Confirm:
                StartConfirm();
                break;
            case Flow.RenewKey:
                // The PIN check must succeed before RenewKeyAsync, which copies _kPin.
                StagePin("Renew your Vault key", "Type your Belrivel PIN. Belrivel then gives your Vault a new key and moves everything in it to that key. You also get a new recovery code; the old one stops working.",
                    async pin => { if (await CheckPinAsync(pin)) await RenewKeyAsync(); }, links: false);
                break;
        }
    }

    /// <summary>
    /// The checks run in order: a read-only (legacy) Vault, a local Vault that is open, a Vault
    /// waiting for a new phone, and last the normal phone confirmation.
    /// </summary>
    private void StartConfirm()
    {
        if (_s.ReadOnly)
        {
            // A Vault from before Belrivel Mobile protection has no second key to confirm a
            // step with, so it asks the one thing it has - the PIN.
            StagePin("Confirm it's you", "Before " + _confirmWhat + ", type your Belrivel PIN again.",
                ConfirmLegacyAsync, links: false);
            return;
        }
        if (_s.LocalOpen)
        {
            StagePin("Confirm it's you", "Before " + _confirmWhat + ", type your Belrivel PIN again. Being unlocked is not enough for this.",
                ConfirmLocalAsync, links: false);
            return;
        }
        if (_s.PhonePending)
        {
            // Without its new phone the Vault has no phone to ask, so after the PIN the recovery
            // code serves as the second key.
            StagePin("Confirm it's you", "Before " + _confirmWhat + ", type your Belrivel PIN, then your recovery code (your new phone is not set up yet).",
                async pin =>
                {
                    if (await CheckPinAsync(pin))
                        StageCode("Type your recovery code", "The 26-character code you used to open the Vault.",
                            rc => ConfirmRecoveryAsync(rc));
                }, links: false);
            return;
        }
        if (!NeedGroup()) return;
        // Needs both keys: the PIN check fills _kPin, then ConfirmPhoneAsync asks the phone.
        StagePin("Confirm it's you", $"Before {_confirmWhat}, type your Belrivel PIN, then approve on {Tf.PhoneName}. Being unlocked is not enough for this.",
            async pin => { if (await CheckPinAsync(pin)) await ConfirmPhoneAsync(); }, links: false);
    }

    /// <summary>Confirms a step with the PIN alone: this Vault has no second key to ask.</summary>
    private async Task ConfirmLocalAsync(string pin)
    {
        // The PIN work runs on a worker thread so the window stays responsive; setting
        // DialogResult closes the dialog and reports success to the caller.
        var result = await Task.Run(() => _s.ConfirmLocal(pin, _confirmAction));
        if (result.Result == PinResult.Ok) DialogResult = true;
        else ShowPinResult(result);
    }

    private async Task ConfirmLegacyAsync(string pin)
    {
        // Same as the local confirmation, through the legacy check; the legacy Vault has only the
        // PIN.
        var result = await Task.Run(() => _s.ConfirmLegacy(pin, _confirmAction));
        if (result.Result == PinResult.Ok) DialogResult = true;
        else ShowPinResult(result);
    }

    private async Task ConfirmPhoneAsync()
    {
        // Passes itself as the retry, so "Show a new code" or "Try again" restarts only the phone
        // step without asking the PIN again.
        var reply = await PhoneStepAsync(Tf.BeginUnlock, "Approve on your phone", ScanText, ConfirmPhoneAsync);
        if (reply is null) return;
        using (reply)
        {
            try
            {
                // The phone key is copied into a plain array for the call and zeroed right after,
                // whether the confirmation succeeds or throws.
                var phoneBytes = reply.KPhone.Bytes.ToArray();
                // _kPin was set by the CheckPinAsync that StartConfirm runs before this step.
                try { await Task.Run(() => _s.ConfirmWithPhone(_kPin!, phoneBytes, _confirmAction)); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(phoneBytes); }
                DialogResult = true;
            }
            catch (VaultException e)
            {
                // "Wrong phone" only names a wrong_phone; the other reasons say what they are.
                StageMessage(e.Reason == "wrong_phone" ? "Wrong phone" : "Not confirmed", VaultService.Describe(e.Reason) + " Nothing was saved.",
                    ("Try again", () => Run(ConfirmPhoneAsync)));
            }
        }
    }

    private async Task ConfirmRecoveryAsync(byte[] rc)
    {
        // The code bytes are zeroed in every case; on a VaultException the code screen stays so
        // the code can be typed again.
        try { await Task.Run(() => _s.ConfirmWithRecovery(_kPin!, rc, _confirmAction)); DialogResult = true; }
        catch (VaultException e) { ShowStatus(VaultService.Describe(e.Reason), "Belrivel.Danger"); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(rc); }
    }

    /// <summary>False, after saying why, when no phone is paired with this PC.</summary>
    private bool NeedGroup()
    {
        // Asked only when a phone flow is about to start; the message screen offers only Close.
        if (Tf.GroupReady) return true;
        StageMessage("Pair your phone first", "This needs Belrivel on your phone, paired with this PC. Close this window, use \"Sync with your phone\" on the Vault page, then try again.");
        return false;
    }

    // ---------- staged screens ----------

    private void Clear()
    {
        // Every stage starts here. Stopping both timers keeps an old countdown or lockout from
        // writing over the new screen, and resetting _pinContinue tells a late
        // ShowCurrentWaitAsync that its screen is gone.
        Body.Children.Clear();
        Bar.Children.Clear();
        ShowStatus("", "Belrivel.Danger");
        _tick.Stop();
        _waitTick.Stop();
        _pinContinue = null;
    }

    /// <summary>A wrong PIN is a small message; a lockout explains itself, counts down, and disables Continue.</summary>
    private void ShowPinResult(PinAttempt a)
    {
        // Every result other than a lockout is shown as a one-line message and leaves Continue
        // usable.
        if (a.Result != PinResult.LockedOut) { ShowStatus(VUi.PinMessage(a), "Belrivel.Danger"); return; }
        // CounterFailed means the tries counter could not be saved, so the PIN was not tried at
        // all; the prefix says so in place of "Too many wrong PINs".
        _waitPrefix = a.CounterFailed
            ? "Belrivel could not save its count of PIN tries (the Vault's key file or its copy in the registry cannot be written), so it did not try this PIN. Check that the Belrivel data folder is not read-only. "
            : "Too many wrong PINs. ";
        _waitUntilMs = a.RetryAtMs;
        // Called once right away so the wait shows before the first one-second tick.
        UpdateWait();
        _waitTick.Start();
    }

    private void UpdateWait()
    {
        // Example: 125000 ms left gives TotalMinutes 2.08 and Seconds 5, shown as "Try again in
        // 2:05."; at zero or below the tick stops and Continue works again.
        long left = _waitUntilMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (left > 0)
        {
            var t = TimeSpan.FromMilliseconds(left);
            ShowStatus(_waitPrefix + $"Try again in {(int)t.TotalMinutes}:{t.Seconds:00}.", "Belrivel.Danger");
            if (_pinContinue != null) _pinContinue.IsEnabled = false;
        }
        else
        {
            _waitTick.Stop();
            if (_pinContinue != null) _pinContinue.IsEnabled = true;
            ShowStatus("You can try your PIN again now.", "Belrivel.Muted");
        }
    }

    /// <summary>Asks the Vault itself whether it is counting down already, and shows the wait if so.</summary>
    private async Task ShowCurrentWaitAsync(Button stageButton)
    {
        try
        {
            // The session is asked off the UI thread; a VaultException just means no wait is
            // shown.
            var a = await Task.Run(() => _s.PinWait());
            // Only if this is still the open screen.
            if (a.Result == PinResult.LockedOut && ReferenceEquals(_pinContinue, stageButton))
                ShowPinResult(a);
        }
        catch (VaultException) { }
    }

    private void Heading(string title, string text)
    {
        Body.Children.Add(VUi.Txt(title, "Belrivel.CardTitle"));
        var t = VUi.Txt(text, "Belrivel.Muted"); t.Margin = new Thickness(0, 4, 0, 0);
        Body.Children.Add(t);
    }

    private void Busy(bool on)
    {
        // Disables the whole window while a step runs. PhoneStepAsync and StageHeld turn Bar and
        // Body back on so Cancel stays usable, while _busy stays true and still blocks other
        // steps.
        _busy = on;
        Bar.IsEnabled = !on;
        Body.IsEnabled = !on;
        Cursor = on ? System.Windows.Input.Cursors.Wait : null;
    }

    private async Task Run(Func<Task> step)
    {
        // Only VaultExceptions and relay errors are shown as messages; anything else is a bug.
        if (_busy) return;
        // Anything not caught below propagates out of the task.
        Busy(true);
        try { await step(); }
        catch (OperationCanceledException) { }
        catch (VaultException e) { ShowStatus(VaultService.Describe(e.Reason), "Belrivel.Danger"); }
        catch (Belrivel.Passwords.Sync.SyncRelayException syncEx)
        {
            // The relay error code is turned into words by SyncCard.Friendly.
            ShowStatus("Could not reach your phone: " + SyncCard.Friendly(syncEx.Code) + ".", "Belrivel.Danger");
        }
        finally
        {
            // The window may already be closed underneath this await.
            if (IsLoaded || IsVisible) Busy(false);
        }
    }

    /// <summary>
    /// Shown while a long step runs; with _converting set there is no Cancel, because the window
    /// cannot close then anyway.
    /// </summary>
    private void StageWorking(string text)
    {
        Clear();
        Body.Children.Add(VUi.Txt(text, "Belrivel.Body"));
        if (!_converting) AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
    }

    /// <summary>
    /// The first action is the primary button and any others are secondary; Close is always added
    /// last as the cancel button.
    /// </summary>
    private void StageMessage(string title, string text, params (string, Action)[] actions)
    {
        Clear();
        Heading(title, text);
        for (int i = 0; i < actions.Length; i++)
            AddButton(actions[i].Item1, i == 0 ? "Belrivel.PrimaryButton" : "Belrivel.SecondaryButton", actions[i].Item2, primary: i == 0);
        AddButton("Close", "Belrivel.SecondaryButton", Close, cancel: true);
    }

    /// <summary>
    /// links adds the escape routes: Legacy gets only an erase path for a forgotten PIN,
    /// LocalUnlock gets the local forgot-PIN flow, and every other flow gets both the forgot-PIN
    /// and lost-phone flows.
    /// </summary>
    private void StagePin(string title, string text, Func<string, Task> onOk, bool links)
    {
        Clear();
        Heading(title, text);
        var pin = VUi.Pw("Belrivel PIN");
        Body.Children.Add(VUi.Field("Belrivel PIN", pin));
        if (links)
        {
            var row = new List<FrameworkElement>();
            if (_flow == Flow.Legacy)
                row.Add(VUi.Btn("Forgot PIN?", "Belrivel.SecondaryButton", StageLegacyForgot));
            else if (_flow == Flow.LocalUnlock)
                row.Add(VUi.Btn("Forgot PIN?", "Belrivel.SecondaryButton", () => { _flow = Flow.LocalForgotPin; Start(); }));
            else
            {
                // Changing _flow and calling Start re-runs the mode checks, so these links lead to
                // a fitting screen or an explanation.
                row.Add(VUi.Btn("Forgot PIN?", "Belrivel.SecondaryButton", () => { _flow = Flow.ForgotPin; Start(); }));
                row.Add(VUi.Btn("Lost your phone?", "Belrivel.SecondaryButton", () => { _flow = Flow.LostPhone; Start(); }));
            }
            Body.Children.Add(VUi.Wrap(12, row.ToArray()));
        }
        // The PIN is read and the field cleared before onOk is awaited, so the box never keeps the
        // PIN during a slow step and is empty after a wrong one.
        var primary = AddButton("Continue", "Belrivel.PrimaryButton", () => Run(async () =>
        {
            string s = pin.Password;
            pin.Clear();
            await onOk(s);
        }), primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
        // Focus is requested at Input priority, after the new controls are laid out.
        Dispatcher.BeginInvoke(new System.Func<bool>(pin.Focus), DispatcherPriority.Input);
        // Stored after the button exists; UpdateWait and ShowCurrentWaitAsync act only through
        // this reference.
        _pinContinue = primary;
        // A lock already in effect (this window was open while another failed tries)
        // must show before the first guess.
        if (_flow != Flow.Legacy && _flow != Flow.LocalLostKey
            && (_flow != Flow.Confirm || !_s.ReadOnly)) _ = ShowCurrentWaitAsync(primary);
    }

    /// <summary>New Belrivel PIN twice, up to 12 digits, not guessable.</summary>
    private void StageNewPin(string title, string text, Func<string, Task> onOk, int minLength = 6)
    {
        // minLength defaults to 6; the local flows pass 8 or 10.
        Clear();
        Heading(title, text);
        var p1 = VUi.Pw("New PIN");
        var p2 = VUi.Pw("Repeat the PIN");
        Body.Children.Add(VUi.Field("New PIN", p1));
        Body.Children.Add(VUi.Field("Repeat the PIN", p2));
        AddButton("Continue", "Belrivel.PrimaryButton", () => Run(async () =>
        {
            // On a rejected PIN only the repeat field is cleared and focus returns to the first
            // one, so the first entry can be corrected.
            string? bad = PinProblem(p1.Password, p2.Password, minLength);
            if (bad != null) { ShowStatus(bad, "Belrivel.Danger"); p2.Clear(); p1.Focus(); return; }
            string s = p1.Password;
            // Both fields are cleared before the slow step, as on the PIN screen.
            p1.Clear(); p2.Clear();
            await onOk(s);
        }), primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
        Dispatcher.BeginInvoke(new System.Func<bool>(p1.Focus), DispatcherPriority.Input);
    }

    /// <summary>The shared new-PIN rule; null when the PIN is acceptable.</summary>
    /// <param name="minLength">
    /// The flow's minimum number of digits (never below 6), so the PIN field reports too
    /// few digits before the save would.
    /// </param>
    internal static string? PinProblem(string a, string b, int minLength = 6)
    {
        // Callers cannot ask for fewer than 6 digits: a minLength of 4 is treated as 6.
        if (minLength < 6) minLength = 6;
        // Example: with minLength 8, "1234567" fails here on length, before the other checks run.
        if (!VaultSession.IsValidPin(a) || a.Length < minLength)
            return $"Use {minLength} to 12 digits (0–9 only).";
        if (a != b) return "The two PINs are different.";
        // Rejects a PIN of one repeated digit, or any run of consecutive digits, rising or
        // falling, including runs that wrap past 9: "890123" is a substring of the rising string
        // and fails, while "135790" passes.
        if (a.Distinct().Count() == 1 || "01234567890123".Contains(a) || "98765432109876".Contains(a))
            return "That PIN is too easy to guess. Avoid repeated or consecutive digits.";
        return null;
    }

    /// <summary>
    /// Callers receive the parsed bytes; StageCode does not zero them, so each onOk handler keeps
    /// or zeroes them itself.
    /// </summary>
    private void StageCode(string title, string text, Func<byte[], Task> onOk)
    {
        Clear();
        Heading(title, text);
        var box = VUi.Box("Recovery code");
        box.MaxLength = 60;
        box.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
        // Input is shown in upper case as it is typed.
        box.CharacterCasing = System.Windows.Controls.CharacterCasing.Upper;
        Body.Children.Add(VUi.Field("Recovery code (26 letters and digits)", box));
        // Leads to the erase path, worded for local or phone mode.
        Body.Children.Add(VUi.Wrap(12, VUi.Btn("I don't have my recovery code", "Belrivel.SecondaryButton", StageNoCode)));
        AddButton("Continue", "Belrivel.PrimaryButton", () => Run(async () =>
        {
            // A code that cannot be parsed leaves the box as it was, so a typo can be corrected;
            // the box is cleared only once the code parses.
            var bytes = Vault2fCrypto.ParseRecoveryCode(box.Text);
            if (bytes == null) { ShowStatus("That is not a recovery code. It has 26 letters and digits in groups, like ABCDE-FGHJK-…", "Belrivel.Danger"); return; }
            box.Clear();
            await onOk(bytes);
        }), primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
        Dispatcher.BeginInvoke(new System.Func<bool>(box.Focus), DispatcherPriority.Input);
    }

    /// <summary>Runs one phone step: show the code, wait, report. Null when it did not end in approval.</summary>
    private async Task<PhoneReply?> PhoneStepAsync(Func<VaultPhoneRequest> make, string title, string text, Func<Task> retry)
    {
        // The previous request is disposed before the new one is made, so at most one request is
        // held at a time.
        _req?.Dispose();
        // Made once, here, and handed to the wait.
        var req = _req = make();
        Clear();
        Body.Children.Add(VUi.Txt(title, "Belrivel.CardTitle"));
        var area = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        area.ColumnDefinitions.Add(new ColumnDefinition());
        // The QR code is drawn from the request's link at 216 pixels.
        var img = SyncCard.QrImage(req.QrLink, 216);
        // Screen readers get a name for the picture.
        AutomationProperties.SetName(img, "QR code for Belrivel on your phone to scan");
        area.Children.Add(img);
        var col = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(col, 1);
        col.Children.Add(VUi.Txt(text, "Belrivel.Body"));
        _countdown.Margin = new Thickness(0, 10, 0, 0);
        // A WPF element can have only one parent, so the shared countdown is removed from the
        // previous phone screen before it is added to this one.
        if (_countdown.Parent is Panel p) p.Children.Remove(_countdown);
        col.Children.Add(_countdown);
        var waiting = VUi.Txt("Waiting for your phone…", "Belrivel.Muted");
        waiting.Margin = new Thickness(0, 6, 0, 0);
        col.Children.Add(waiting);
        area.Children.Add(col);
        Body.Children.Add(area);
        // Cancel closes the window; Cleanup then cancels _cts, the wait below throws
        // OperationCanceledException and Run swallows it.
        AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
        UpdateCountdown();
        _tick.Start();
        // Run has disabled the window; it is re-enabled so the user can cancel while waiting,
        // while _busy still blocks other steps.
        Bar.IsEnabled = true; Body.IsEnabled = true;
        PhoneReply reply;
        // The countdown stops whether the wait returns or throws.
        try { reply = await Tf.WaitAsync(req, _cts.Token); }
        finally { _tick.Stop(); }
        // Only Granted returns a reply; Expired, Denied and every other kind show a message whose
        // first button runs retry through Run.
        switch (reply.Kind)
        {
            case PhoneReplyKind.Granted:
                return reply;
            case PhoneReplyKind.Expired:
                StageMessage("The code expired", "Each code works for 3 minutes. Show a new one when your phone is ready.",
                    ("Show a new code", () => Run(retry)));
                break;
            case PhoneReplyKind.Denied:
                StageMessage("Not approved", "You chose Deny on your phone, so nothing was opened or changed.",
                    ("Try again", () => Run(retry)));
                break;
            default:
                // The device that answered is not the Vault's phone, or is not paired.
                StageMessage("Wrong phone", req.Op == "unlock" ? VaultService.Describe("wrong_phone") + " Scan the code with " + Tf.PhoneName + "."
                                              : "That device is not paired with this PC. Pair your phone first (Sync with your phone, on the Vault page).",
                    ("Try again", () => Run(retry)));
                break;
        }
        // A reply that is not returned is disposed here; a granted reply is the caller's to
        // dispose, which each caller does with using.
        reply.Dispose();
        return null;
    }

    private void UpdateCountdown()
    {
        if (_req == null) return;
        // Clamped at zero. Example: 95000 ms left shows "This code works for 1:35 more."; at zero
        // it shows "This code has expired."
        var left = TimeSpan.FromMilliseconds(Math.Max(0, _req.ExpiresAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        _countdown.Text = left > TimeSpan.Zero ? $"This code works for {(int)left.TotalMinutes}:{left.Seconds:00} more." : "This code has expired.";
    }

    private void HandleOpen(OpenResult r)
    {
        // Opened records an analytics event with the flow name and, when the open issued a
        // recovery code, shows it before Finish; Held offers to lock the other device; any other
        // kind explains r.Error.
        switch (r.Kind)
        {
            case OpenKind.Opened:
                Belrivel.Core.Analytics.Event("pw_vault_2f_open", new System.Collections.Generic.Dictionary<string, object> { ["flow"] = _flow.ToString() });
                // Finish runs only after the code has been typed back, through the done action of
                // StageShowCode.
                if (r.RecoveryCode != null) StageShowCode(r.RecoveryCode, Finish);
                else Finish();
                break;
            case OpenKind.Held:
                StageHeld(r.HolderName ?? "your other device");
                break;
            default:
                StageMessage("The Vault did not open", VaultService.Describe(r.Error) + " Nothing was changed.");
                break;
        }
    }

    /// <summary>Done, unless the Vault still waits for a new phone.</summary>
    private void Finish()
    {
        // After a lost-phone recovery the Vault still waits for a new phone, so the dialog moves
        // on to that step rather than closing.
        if (_s.PhonePending) StageNewPhoneIntro();
        else DialogResult = true;
    }

    private void StageHeld(string name)
    {
        Clear();
        Heading("Open on another device", "The Vault is open on " + name + ". Only one device can have it open at a time. Lock it there first, or let Belrivel lock it there for you.");
        // Runs through Run so only one lock request can start at a time.
        AddButton("Lock it there", "Belrivel.PrimaryButton", () => Run(async () =>
        {
            StageWorking("Locking the Vault on " + name + "… This takes up to a minute.");
            // Re-enabled so the Cancel button of the working screen can be used during the wait of
            // up to a minute.
            Bar.IsEnabled = true;
            HandleOpen(await Tf.LockThereAndOpenAsync(_cts.Token));
        }), primary: true);
        // Cancel also withdraws the pending phone request before closing.
        AddButton("Cancel", "Belrivel.SecondaryButton", () => { Tf.CancelPending(); Close(); }, cancel: true);
    }

    private async Task LegacyPinAsync(string pin)
    {
        // Success closes the dialog right away; the legacy Vault has no second key to ask.
        var result = await Task.Run(() => _s.UnlockLegacy(pin));
        if (result.Result == PinResult.Ok) { DialogResult = true; return; }
        ShowPinResult(result);
    }

    private async Task<bool> CheckPinAsync(string pin)
    {
        // CheckPin has an out parameter, which a lambda cannot pass back directly, so the result
        // and the key come back as a tuple from the worker thread.
        var (result, k) = await Task.Run(() => { var attempt = _s.CheckPin(pin, out var secret); return (attempt, secret); });
        // On a wrong PIN or a lockout _kPin stays as it was and the caller's next step does not
        // run.
        if (result.Result != PinResult.Ok) { ShowPinResult(result); return false; }
        // The previous PIN key is disposed only now that the new one is known to be good.
        _kPin?.Dispose();
        _kPin = k;
        _pinLen = pin.Length;
        return true;
    }

    private async Task UnlockPinAsync(string pin)
    {
        // The phone step runs only when the PIN was right.
        if (await CheckPinAsync(pin)) await UnlockPhoneAsync();
    }

    private async Task UnlockPhoneAsync()
    {
        // Retries rerun only the phone step; the PIN key from the earlier check is reused.
        var reply = await PhoneStepAsync(Tf.BeginUnlock, "Approve on your phone", ScanText, UnlockPhoneAsync);
        if (reply is null) return;
        using (reply)
        {
            StageWorking("Opening your Vault…");
            // HandleOpen decides what follows: the recovery code, the new-phone step, the "open
            // elsewhere" screen or an error.
            try { HandleOpen(await Tf.UnlockAsync(_kPin!, reply.KPhone, _cts.Token)); }
            catch (VaultException e)
            {
                // "Wrong phone" only names a wrong_phone; the rest say what really happened.
                StageMessage(e.Reason == "wrong_phone" ? "Wrong phone" : "The Vault did not open", VaultService.Describe(e.Reason),
                    ("Try again", () => Run(UnlockPhoneAsync)));
            }
        }
    }

    private async Task EnrolAsync()
    {
        // Passes itself as the retry, so a new code keeps the PIN already stored in _newPin.
        var reply = await PhoneStepAsync(Tf.BeginEnrol, "Protect the Vault with your phone",
            "In Belrivel on your phone, scan this code with the same scanner you used to pair it with this PC, then approve. Your phone then holds one of the two keys of your Vault.", EnrolAsync);
        if (reply is null) return;
        using (reply)
        {
            StageWorking("Protecting your Vault…");
            // Hands back the exact request PhoneStepAsync made together with the phone's reply,
            // plus the new PIN.
            try { HandleOpen(await Tf.EnrolAsync(_newPin!, _req!, reply, _cts.Token)); }
            catch (VaultException e)
            {
                StageMessage("The Vault was not set up", VaultService.Describe(e.Reason),
                    ("Try again", () => Run(EnrolAsync)));
            }
        }
    }

    // ---------- lost phone ----------

    private async Task LostPhonePinAsync(string pin)
    {
        // The PIN comes first; only after it is right is the recovery code asked for.
        if (await CheckPinAsync(pin)) StageLostPhoneCode();
    }

    /// <summary>
    /// A wrong code rebuilds the code screen and only then shows the message, since StageCode's
    /// Clear would wipe a status set earlier; other VaultExceptions reach Run. The code bytes are
    /// zeroed in every case.
    /// </summary>
    private void StageLostPhoneCode() =>
        StageCode("Type your recovery code", "The 26-character code you wrote down or printed when you set up the Vault.",
            async rc =>
            {
                try { StageWorking("Opening your Vault…"); HandleOpen(await Tf.RecoverLostPhoneAsync(_kPin!, rc, _cts.Token)); }
                catch (VaultException e) when (e.Reason == "wrong_code") { StageLostPhoneCode(); ShowStatus(VaultService.Describe(e.Reason), "Belrivel.Danger"); }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(rc); }
            });

    private void StageNewPhoneIntro()
    {
        // Shown after a lost-phone recovery, or by Finish while the Vault still waits for a new
        // phone.
        Clear();
        Heading("Protect your Vault with your new phone", "Your Vault is open, and your lost phone can no longer open it. To keep it protected, your new phone now becomes its second key. Install Belrivel on the new phone and pair it with this PC first (\"Sync with your phone\", on the Vault page), then choose Continue. You get a new recovery code at the end.");
        // The new phone must already be paired; NewPhoneEnrolAsync checks that first.
        AddButton("Continue", "Belrivel.PrimaryButton", () => Run(NewPhoneEnrolAsync), primary: true);
        // Moving to this PC only needs the PIN key, so it is offered only while that is at hand.
        if (_kPin != null && !_kPin.IsDisposed)
            AddButton("Use on this PC only", "Belrivel.SecondaryButton", () => Run(MakeLocalAsync));
        // "Later" closes with success: the Vault stays open without a new phone.
        AddButton("Later", "Belrivel.SecondaryButton", () => { DialogResult = true; }, cancel: true);
    }

    private async Task NewPhoneEnrolAsync()
    {
        // Checked here, not through NeedGroup, so the intro screen stays and only a status line
        // explains.
        if (!Tf.GroupReady) { ShowStatus(VaultService.Describe("not_paired"), "Belrivel.Danger"); return; }
        var reply = await PhoneStepAsync(Tf.BeginEnrol, "Scan with your new phone",
            ScanText, NewPhoneEnrolAsync);
        if (reply is null) return;
        using (reply)
        {
            try
            {
                StageWorking("Protecting your Vault with your new phone… Your Vault also gets a new key, so with many photos or files this takes a little while.");
                // The request made by PhoneStepAsync is taken into a local before the worker
                // thread starts.
                var req = _req!;
                // ReplacePhone is synchronous and runs on a worker thread; a VaultException from
                // it is caught below.
                var code = await Task.Run(() => Tf.ReplacePhone(req, reply));
                StageShowCode(code, () => { DialogResult = true; });
            }
            catch (VaultException e)
            {
                StageMessage("Your new phone was not added", VaultService.Describe(e.Reason),
                    ("Try again", () => Run(NewPhoneEnrolAsync)));
            }
        }
    }

    private async Task ForgotPinPhoneAsync()
    {
        // Needs the recovery code kept by SetRc16 and the PIN stored in _newPin, both set on the
        // two screens before this one.
        var reply = await PhoneStepAsync(Tf.BeginUnlock, "Approve on your phone", ScanText, ForgotPinPhoneAsync);
        if (reply is null) return;
        using (reply)
        {
            StageWorking("Setting your new PIN…");
            try { HandleOpen(await Tf.RecoverForgotPinAsync(_rc16!, reply.KPhone, _newPin!, _cts.Token)); }
            catch (VaultException e)
            {
                // The retry restarts the flow at the code screen, so a wrong code can be typed
                // again.
                StageMessage("The Vault did not open", VaultService.Describe(e.Reason),
                    ("Type the code again", () => { _flow = Flow.ForgotPin; Start(); }));
            }
        }
    }

    // ---------- change PIN / new code / rekey ----------

    private void StageChangePin()
    {
        Clear();
        // A local open Vault uses the local minimum (the hardware-bound question as in the local
        // forgot-PIN flow); every other Vault uses 6.
        int min = _s.LocalOpen ? VaultSession.MinLocalPinFor(_s.LocalHardwareBound != false) : 6;
        Heading("Change your Belrivel PIN", $"Type your current PIN, then a new one of {min} to 12 digits. You also get a new recovery code; the old one stops working.");
        var cur = VUi.Pw("Current PIN");
        var p1 = VUi.Pw("New PIN");
        var p2 = VUi.Pw("Repeat the new PIN");
        Body.Children.Add(VUi.Field("Current PIN", cur));
        Body.Children.Add(VUi.Field("New PIN", p1));
        Body.Children.Add(VUi.Field("Repeat the new PIN", p2));
        AddButton("Change PIN", "Belrivel.PrimaryButton", () => Run(async () =>
        {
            // The new PIN is checked before the current one is tried, so a rejected new PIN costs
            // no PIN try.
            string? bad = PinProblem(p1.Password, p2.Password, min);
            if (bad != null) { ShowStatus(bad, "Belrivel.Danger"); p2.Clear(); p1.Focus(); return; }
            string current = cur.Password;
            string next = p1.Password;
            // All three fields are cleared before the slow step, so nothing stays in them on
            // failure.
            cur.Clear(); p1.Clear(); p2.Clear();
            // The session checks the current PIN and issues the new recovery code in one call.
            var (result, code) = await Task.Run(() => _s.ChangePin(current, next));
            // Focus returns to the current PIN, the field that most likely caused the failure.
            if (result.Result != PinResult.Ok || code == null) { ShowPinResult(result); cur.Focus(); return; }
            StageShowCode(code, () => { DialogResult = true; });
        }), primary: true);
        AddButton("Cancel", "Belrivel.SecondaryButton", Close, cancel: true);
        Dispatcher.BeginInvoke(new System.Func<bool>(cur.Focus), DispatcherPriority.Input);
    }

    private async Task RenewKeyAsync(bool setAside = false)
    {
        // Set before StageWorking so the working screen has no Cancel and closing is blocked
        // during the rekey.
        _converting = true;
        StageWorking("Giving your Vault its new key… With many photos or files this takes a little while.");
        // A copy of the PIN key for this step, so the one held here stays as it is.
        var pin = SecretBytes.Copy(_kPin!.Bytes);
        // A rekey issues a new recovery code, shown before the dialog closes.
        try { StageShowCode(await Task.Run(() => _s.RenewVaultKey(pin, setAside)), () => { DialogResult = true; }); }
        catch (VaultException e) when (e.Reason == "items_unreadable" && !setAside)
        {
            StageMessage("Some items cannot be opened", VaultService.RekeyProblem(e.Reason, _s)
                + "\n\nBelrivel can set them aside: they are moved to a folder named \"unreadable-…\" in the Vault folder and kept there, never deleted. Then your Vault gets its new key. Nothing else changes.",
                ("Set them aside and renew", () => Run(() => RenewKeyAsync(setAside: true))));
        }
        catch (VaultException e)
        {
            // The retry keeps the same setAside value.
            StageMessage("Your Vault key was not renewed", VaultService.RekeyProblem(e.Reason, _s) + " Your Vault keeps its current key and works as before.",
                ("Try again", () => Run(() => RenewKeyAsync(setAside))));
        }
        finally { _converting = false; pin.Dispose(); }
    }

    private async Task NewCodeAsync(string pin)
    {
        // A null code with a good result counts as a failure, as in ChangePin.
        var (result, code) = await Task.Run(() => _s.NewRecoveryCode(pin));
        if (result.Result != PinResult.Ok || code == null) { ShowPinResult(result); return; }
        StageShowCode(code, () => { DialogResult = true; });
    }

    private async Task SetUpLocalAsync(string pin)
    {
        // The whole setup runs on a worker thread; the new recovery code is shown when it returns.
        StageWorking("Setting up your Vault on this PC…");
        try
        {
            var code = await Task.Run(() => _s.SetUpLocal(pin));
            // Records whether this was an upgrade of an older Vault or a first setup.
            Belrivel.Core.Analytics.Event("pw_vault_local_setup", new System.Collections.Generic.Dictionary<string, object> { ["upgrade"] = _flow == Flow.Upgrade });
            StageShowCode(code, () => { DialogResult = true; });
        }
        catch (VaultException e) when (e.Reason == "pin_short_no_tpm")
        {
            // Without a security chip this PC needs a longer PIN: ask again.
            StartLocalSetUp(10, VaultService.Describe(e.Reason));
        }
        catch (VaultException e)
        {
            // The retry restarts at the mode choice: Upgrade for a legacy Vault, SetUp otherwise.
            StageMessage("The Vault was not set up", VaultService.Describe(e.Reason), ("Try again", () => { _flow = _s.IsLegacy ? Flow.Upgrade : Flow.SetUp; Start(); }));
        }
    }

    private async Task LocalUnlockAsync(string pin)
    {
        try
        {
            // A wrong PIN or a lockout stays on the PIN screen through ShowPinResult.
            var result = await Task.Run(() => _s.UnlockLocal(pin));
            if (result.Result == PinResult.Ok) { DialogResult = true; return; }
            ShowPinResult(result);
        }
        catch (VaultException e) when (e.Reason == "device_key_missing")
        {
            // The PC's key for this Vault is gone, so the only way left is the
            // PIN-plus-recovery-code flow.
            StageMessage("This PC's key for your Vault is gone", VaultService.Describe(e.Reason),
                ("Use my recovery code", () => { _flow = Flow.LocalLostKey; Start(); }));
        }
    }

    private async Task ResetLocalPinAsync(string pin)
    {
        // Works on a copy so _rc16 stays intact for a retry from the code screen; the copy is
        // zeroed in finally.
        var rc = _rc16!.ToArray();
        StageWorking("Setting your new PIN… Your Vault also gets a new key, so with many photos or files this takes a little while.");
        try
        {
            // A local PIN reset also issues a new recovery code, shown next.
            var code = await Task.Run(() => _s.ResetLocalPin(rc, pin));
            StageShowCode(code, () => { DialogResult = true; });
        }
        catch (VaultException e)
        {
            // device_key_missing: the PC no longer has its key for this Vault either
            // (a chip reset, a reinstall) - the whole thing has to run without this PC.
            // Anything else sends the user back to type the code again.
            StageMessage("The Vault did not open", VaultService.Describe(e.Reason),
                e.Reason == "device_key_missing"
                    ? ("Use my PIN and recovery code", () => { _flow = Flow.LocalLostKey; Start(); })
                    : ("Type the code again", () => { _flow = Flow.LocalForgotPin; Start(); }));
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(rc); }
    }

    /// <summary>
    /// The first attempt passes no new PIN and keeps the one typed on the previous screen.
    /// </summary>
    private void StageLostKeyCode() =>
        StageCode("Type your recovery code", "The 26-character code you wrote down or printed when you set up the Vault.", rc => OpenLostKeyAsync(rc, null));

    /// <summary>
    /// Opens a this-PC Vault whose device key is gone with the PIN and the recovery code;
    /// this PC then gets a new key. A PIN too short for this PC asks for a new one.
    /// </summary>
    private async Task OpenLostKeyAsync(byte[] rc, string? newPin)
    {
        // The PIN typed on the first screen of the lost-key flow; an empty string if it is no
        // longer held.
        string pin = _pinText ?? "";
        // Tells finally whether the step is over or waits for a new PIN.
        bool askPin = false;
        StageWorking("Opening your Vault… This PC gets a new key for it, and with many photos or files this takes a little while.");
        try
        {
            // On success the Vault opens, this PC gets a new key and the new recovery code is
            // shown.
            StageShowCode(await Task.Run(() => _s.OpenLocalWithRecovery(pin, rc, newPin)), () => { DialogResult = true; });
        }
        catch (VaultException e) when (e.Reason is "pin_short" or "pin_short_no_tpm")
        {
            // The code was right, the PIN is just too short for this PC - ask for a new one.
            askPin = true;
            // The code was accepted but rc is zeroed in finally, so a separate copy is kept for
            // the retry with a new PIN.
            SetRc16(rc.ToArray());
            // pin_short needs 8 digits; pin_short_no_tpm (no security chip) needs 10.
            int min = e.Reason == "pin_short" ? 8 : 10;
            // The retry passes a fresh copy of the kept code and the new PIN. In that second call
            // newPin is not null, so unless it asks for a PIN again, its finally drops _pinText,
            // zeroes _rc16 and zeroes its own copy.
            StageNewPin("Choose a new PIN", VaultService.Describe(e.Reason) + $"\n\nChoose a new Belrivel PIN of {min} to 12 digits. Your Vault then opens with it on this PC only.",
                np => OpenLostKeyAsync(_rc16!.ToArray(), np), min);
        }
        catch (VaultException e) when (e.Reason == "wrong_pin_or_code")
        {
            // A wrong PIN or code restarts the flow at the PIN screen, so both are typed again.
            StageMessage("The Vault did not open", VaultService.Describe(e.Reason),
                ("Try again", () => { _flow = Flow.LocalLostKey; Start(); }));
        }
        finally
        {
            // The step is done for good: erase the PIN text. On the askPin path it
            // stays for the next try.
            if (!askPin)
            {
                // Clears the PIN text; the kept code is cleared only in a retry call, which
                // carries a new PIN.
                _pinText = null;
                if (newPin != null) SetRc16(null);
            }
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rc);
        }
    }

    private Task MakeLocalAsync()
    {
        // A PIN under 8 digits is too short for a this-PC-only Vault: ask for a new one first.
        if (_pinLen < 8) { AskLocalPin(8, VaultService.Describe("pin_short")); return Task.CompletedTask; }
        // Example: a 6-digit PIN gives _pinLen 6, below 8, so a new PIN is asked for; a 10-digit
        // PIN goes straight to the conversion with its current PIN.
        return ConvertToLocalAsync(null);
    }

    private void AskLocalPin(int min, string why)
    {
        // Each new PIN goes straight into the conversion, which can still ask for a longer one.
        StageNewPin("Choose a new PIN", why + $"\n\nChoose a new Belrivel PIN of {min} to 12 digits. Your Vault then opens with it on this PC only.", pin => ConvertToLocalAsync(pin), minLength: min);
    }

    private async Task ConvertToLocalAsync(string? newPin)
    {
        // The conversion works on a copy of the PIN key, disposed in finally, so _kPin stays as it
        // is for a retry or the new-phone intro.
        var k = SecretBytes.Copy(_kPin!.Bytes);
        int len = _pinLen;
        // Set before the working screen, so it has no Cancel, and held until the conversion ends.
        _converting = true;
        StageWorking("Moving your Vault to this PC only… It gets a new key, so with many photos or files this takes a little while.");
        try
        {
            // Runs on a worker thread; the PIN length goes along so the conversion can judge it
            // when no new PIN is given.
            var code = await Task.Run(() => Tf.ConvertToLocal(k, len, newPin));
            Belrivel.Core.Analytics.Event("pw_vault_to_local");
            // Cleared before the code is shown, so the code screen can be closed with its own
            // question.
            _converting = false;
            StageShowCode(code, () => { DialogResult = true; });
        }
        catch (VaultException e) when (e.Reason is "pin_short" or "pin_short_no_tpm")
        {
            // The PIN is too short for this PC: nothing was changed, ask for a new one.
            _converting = false;
            // Nothing changed, so a new PIN of 8 digits (or 10 without a security chip) is asked
            // for.
            AskLocalPin(e.Reason == "pin_short" ? 8 : 10, VaultService.Describe(e.Reason));
        }
        catch (VaultException e)
        {
            _converting = false;
            // The retry reuses the same new PIN, or none.
            StageMessage("Nothing was changed", VaultService.Describe(e.Reason) + " Your Vault is protected as before.",
                ("Try again", () => Run(() => ConvertToLocalAsync(newPin))));
        }
        finally
        {
            _converting = false;
            // The PIN key copy is disposed in every case.
            k.Dispose();
        }
    }

    private async Task UsePhoneEnrolAsync()
    {
        // Passes itself as the retry, so a new scan keeps the PIN key from the earlier check.
        var reply = await PhoneStepAsync(Tf.BeginEnrol, "Protect the Vault with your phone too",
            "In Belrivel on your phone, scan this code with the same scanner you used to pair it with this PC, then approve. Your phone then holds one of the two keys of your Vault.", UsePhoneEnrolAsync);
        if (reply is null) return;
        using (reply)
        {
            // Set before the working screen so it shows no Cancel and the window cannot close
            // during the conversion.
            _converting = true;
            StageWorking("Protecting your Vault with your phone… It gets a new key, so with many photos or files this takes a little while.");
            try
            {
                // Takes the PIN key, the request PhoneStepAsync just made and the phone's reply.
                var result = await Tf.ConvertToPhoneAsync(_kPin!, _req!, reply, _cts.Token);
                // The event is recorded only when the Vault actually opened in phone mode.
                if (result.Kind == OpenKind.Opened) Belrivel.Core.Analytics.Event("pw_vault_to_phone");
                // The conversion is over before the result is shown.
                _converting = false;
                // HandleOpen then shows the recovery code, the "open elsewhere" screen or the
                // error.
                HandleOpen(result);
            }
            catch (VaultException e)
            {
                _converting = false;
                StageMessage("Nothing was changed", VaultService.Describe(e.Reason) + " Your Vault stays on this PC only.",
                    ("Try again", () => Run(UsePhoneEnrolAsync)));
            }
            finally { _converting = false; }
        }
    }

    private void StageNoCode()
    {
        // A local Vault's keys are the PIN, this PC and the recovery code; a phone Vault's are the
        // PIN, the phone and the code. With only one of them left, erasing is all that is offered.
        if (_s.IsLocalMode)
        {
            StageErase("Without your recovery code", "Your Vault opens only with two of these three: your Belrivel PIN, this PC (your Windows account on it), your recovery code. With only one of them, nobody can open it, not even Belrivel. If you still know your PIN, use \"Unlock\".\n\nOtherwise you can erase the Vault on this PC and start again. A backup (.aegixvault, or .aegixpw for passwords) can be imported afterwards.");
            return;
        }
        StageErase("Without your recovery code", "Your Vault opens only with two of these three: your Belrivel PIN, your phone, your recovery code. With only one of them, nobody can open it, not even Belrivel. If you still have your phone, use \"Forgot PIN?\"; if you still know your PIN, use \"Lost your phone?\".\n\nOtherwise you can erase the Vault on this PC and start again. A backup (.aegixvault, or .aegixpw for passwords, from this PC or from Belrivel on your phone) can be imported afterwards.");
    }

    /// <summary>
    /// A legacy Vault has no recovery code, so a forgotten PIN leads straight to erasing.
    /// </summary>
    private void StageLegacyForgot()
        => StageErase("Forgot your PIN?", "This Vault was made before Belrivel Mobile protection, so a forgotten PIN cannot be recovered.\n\nYou can erase the Vault on this PC (passwords, photos, videos, files and notes) and start again. If you have a backup (.aegixvault, or .aegixpw for passwords), you can import it afterwards.");

    private void StageErase(string title, string text)
    {
        // Two Yes/No questions must both be answered Yes before anything is deleted.
        StageMessage(title, text, ("Erase the Vault…", () =>
        {
            if (VUi.Msg(this, "Erase the Vault on this PC? Passwords, photos, videos, files and notes are deleted.", "Erase the Vault", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            if (VUi.Msg(this, "This cannot be undone. Erase them now?", "Erase the Vault", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Files Belrivel set aside earlier are asked about separately, only when there are any.
            int aside = _s.SetAsideCopies().Count;
            // keepAside is true only when set-aside copies exist and the user answers No; with
            // none, everything is deleted without asking.
            bool keepAside = aside > 0 && VUi.Msg(this,
                $"Belrivel also kept {(aside == 1 ? "1 copy" : aside + " copies")} of Vault files it could not open earlier (set aside in the Vault folder). Delete {(aside == 1 ? "it" : "them")} too?\n\nYes deletes everything. No keeps {(aside == 1 ? "that copy" : "those copies")} (still encrypted).",
                "Erase the Vault", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes;
            try
            {
                // On an IOException or UnauthorizedAccessException the window stays open with a
                // status line.
                _s.EraseAll(keepAside);
                Belrivel.Core.Log.Write("vault", "erased by the user");
                // False tells the caller the Vault is gone, not opened.
                DialogResult = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowStatus("Could not erase everything yet: a file is in use. The Vault is already gone from Belrivel; Belrivel finishes erasing it when the file is free (at the latest at the next start).", "Belrivel.Danger");
            }
        }));
        // The erase action is the first button StageMessage adds, so only it is restyled as a
        // danger button.
        if (Bar.Children.Count > 0 && Bar.Children[0] is Button b) b.SetResourceReference(StyleProperty, "Belrivel.DangerButton");
    }

    /// <summary>
    /// Shows a new recovery code; "I have written it down" leads to typing back its last
    /// group before the step counts as done.
    /// </summary>
    private void StageShowCode(string code, Action done)
    {
        // Stays on screen until the code's last group has been typed back in StageTypeBack.
        Clear();
        // Keeps the window open through a session lock while the code is on screen.
        _showingCode = true;
        // Removing first keeps the handler attached once, also when "Show the code again" calls
        // this again.
        Closing -= ConfirmCloseWithoutCode; // a second code means the first was confirmed
        Closing += ConfirmCloseWithoutCode;
        // The wording depends on the mode, because the code's partner keys differ.
        bool local = _s.IsLocalMode;
        Heading("Your recovery code", local
            ? "Write this code down, or print it, and keep it somewhere safe away from this PC. You need it if you forget your PIN, or if this PC loses its key for the Vault (for example after Windows is reinstalled). Belrivel shows it only now."
            : "Write this code down, or print it, and keep it somewhere safe away from this PC. You need it if you lose your phone or forget your PIN. Belrivel shows it only now.");
        var codeText = new TextBlock { Text = code, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 6), TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas") };
        codeText.SetResourceReference(TextBlock.ForegroundProperty, "Belrivel.TextTitle");
        // The hyphens are separators, not characters of the code a screen reader should spell out.
        AutomationProperties.SetName(codeText, "Recovery code " + string.Join(" ", code.Where(c => c != '-')));
        Body.Children.Add(codeText);
        Body.Children.Add(VUi.Txt(local
            ? "Anyone with this code and your PIN, or with this code at this PC signed in to your Windows account, can open your Vault. Do not save it on this PC or send it to anyone."
            : "Anyone with this code and your PIN, or this code and your phone, can open your Vault. Do not save it on this PC or send it to anyone.", "Belrivel.Muted"));
        // Set when the step could not give the Vault a new key; rekey_pending is described as is,
        // any other reason gets the "did NOT get a new key" warning.
        string? fail = _s.LastRekeyError;
        if (fail != null)
        {
            var warn = VUi.Txt(fail == "rekey_pending"
                ? VaultService.Describe(fail)
                : "Your Vault did NOT get a new key this time: " + VaultService.RekeyProblem(fail, _s) + " It keeps its current key for now, and the Vault page asks you to renew it until that is done (\"Renew the key now\").", "Belrivel.Body");
            warn.FontWeight = FontWeights.SemiBold;
            warn.Margin = new Thickness(0, 8, 0, 0);
            Body.Children.Add(warn);
        }
        AddButton("Print", "Belrivel.SecondaryButton", () => PrintCode(code));
        // Leads to the typed check, not straight to done.
        AddButton("I have written it down", "Belrivel.PrimaryButton", () => StageTypeBack(code, done), primary: true);
    }

    /// <summary>
    /// Ends the code proof: the person must type the last group of the code. Wrong input
    /// stays here with the alert; never a bypass.
    /// </summary>
    private void StageTypeBack(string code, Action done)
    {
        Clear();
        // The expected answer is only the last group of the code; its length is shown in the
        // instruction.
        string last = Vault2fCrypto.LastGroup(code);
        Heading("Check your copy", $"Type the last group of your recovery code ({last.Length} characters), from what you wrote down or printed.");
        var box = VUi.Box("Last group of the recovery code");
        // Room for the group plus any grouping characters the user types.
        box.MaxLength = 12;
        box.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas");
        box.CharacterCasing = System.Windows.Controls.CharacterCasing.Upper;
        Body.Children.Add(VUi.Field("Last group", box));
        // Goes back to the code screen with the same done action, which re-attaches the close
        // question once.
        AddButton("Show the code again", "Belrivel.SecondaryButton", () => StageShowCode(code, done));
        AddButton("Done", "Belrivel.PrimaryButton", () =>
        {
            // Normalize re-groups the typed letters by itself, so dashes, spaces and case
            // typed as grouping (or not) count.
            string? normal = Belrivel.Passwords.Sync.SyncRecovery.Normalize(
                new string('0', 26 - last.Length) + box.Text);
            // Wrong input only shows a message; there is no way past this check except a correct
            // group or closing the window.
            if (normal == null || normal[(26 - last.Length)..] != last)
            {
                ShowStatus("That does not match. Look at your copy again, or show the code again.", "Belrivel.Danger");
                return;
            }
            // Detached before done runs, so a close that done starts is not asked about again.
            Closing -= ConfirmCloseWithoutCode;
            // The session records that the code was kept, before the done action runs.
            _s.ConfirmRecoveryCodeKept();
            _showingCode = false; // a relock while this question waited may run normally now
            // done either closes the dialog or, through Finish, moves to the new-phone step.
            done();
        }, primary: true);
        Dispatcher.BeginInvoke(new System.Func<bool>(box.Focus), DispatcherPriority.Input);
    }

    /// <summary>Asks before the window closes while the recovery code has not been checked.</summary>
    private void ConfirmCloseWithoutCode(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A close that follows success (DialogResult true) is not asked about.
        if (DialogResult == true) return;
        // Answering anything but Yes cancels the close and keeps the code screen.
        if (VUi.Msg(this, "Close without checking your copy of the recovery code? Belrivel will not show this code again (you can make a new one later from the Vault page).", "Recovery code", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            e.Cancel = true;
    }

    /// <summary>What a printer that does not print on paper does with the page; null for a paper printer.</summary>
    internal static string? VirtualPrinterKind(System.Printing.PrintQueue? q)
    {
        // A null queue counts as a paper printer.
        if (q is null) return null;
        // Each property is read in its own try, so one failing leaves the others usable; an
        // OutOfMemoryException is not caught.
        string name = ""; string driver = ""; string port = "";
        try { name = q.FullName ?? ""; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        try { driver = q.QueueDriver?.Name ?? ""; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        try { port = q.QueuePort?.Name ?? ""; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // The lookup itself works only on the three strings.
        return VirtualPrinterKind(name, driver, port);
    }

    /// <summary>PDF printers, XPS, OneNote, fax, "Send To" document writers, and queues printing to a file.</summary>
    internal static string? VirtualPrinterKind(string name, string driver, string port)
    {
        // Name and driver are searched together, in lower case, so a hint in either one counts;
        // the port is compared in upper case.
        string n = (name + "|" + driver).ToLowerInvariant();
        string p = port.Trim().ToUpperInvariant();
        // The checks are tried in order, and the first match wins: a queue whose driver name
        // contains "pdf" is reported as a PDF printer whatever its port says.
        if (n.Contains("pdf")) return "saves it as a PDF file";
        if (n.Contains("xps")) return "saves it as an XPS file";
        if (n.Contains("onenote")) return "puts it into OneNote, which may sync it to the cloud";
        if (n.Contains("fax")) return "sends it as a fax and keeps a copy";
        if (n.Contains("send to") || n.Contains("image writer") || n.Contains("document writer")) return "saves it as a file";
        // A port of FILE:, PORTPROMPT:, or a drive path such as "C:\OUT\CODE.PRN" (a letter, a
        // colon, a backslash) prints to a file.
        if (p == "FILE:" || p == "PORTPROMPT:" || (p.Length > 2 && p[1] == ':' && p[2] == '\\'))
            return "saves it as a file";
        // Null means the page is taken to go to paper, and no warning is shown.
        return null;
    }

    private void PrintCode(string code)
    {
        try
        {
            // Printing starts only after the user picks a printer in the standard dialog.
            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;
            string? virtualKind = VirtualPrinterKind(dlg.PrintQueue);
            // A virtual printer asks for a second confirmation; anything but Yes cancels the
            // print.
            if (virtualKind != null && VUi.Msg(this, $"\"{dlg.PrintQueue.FullName}\" does not print on paper: it {virtualKind}. Your recovery code would then be stored on this PC (or wherever that file goes), where anyone who gets the file and your PIN, or this PC, can open your Vault.\n\nPrint to it anyway?", "Recovery code", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The sheet is 120 units narrower than the printable area, but never narrower than
            // 300.
            double width = Math.Max(300, dlg.PrintableAreaWidth - 120);
            // White background and black text, whatever the app's theme.
            var sheet = new StackPanel { Margin = new Thickness(60), Width = width, Background = System.Windows.Media.Brushes.White };
            sheet.Children.Add(new TextBlock { Text = "Belrivel Vault recovery code", FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.Black });
            sheet.Children.Add(new TextBlock { Text = code, FontSize = 28, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"), Foreground = System.Windows.Media.Brushes.Black, Margin = new Thickness(0, 18, 0, 18) });
            // Names this PC and the day the page was printed, and the wording follows the mode, as
            // on screen.
            sheet.Children.Add(new TextBlock { Text = $"For the Belrivel Vault on {Environment.MachineName}, made {DateTime.Now:d MMMM yyyy}.\n\n" + (_s.IsLocalMode
                    ? "With your Belrivel PIN, or on this PC, this code opens your Vault."
                    : "With your Belrivel PIN or your phone, this code opens your Vault.")
                + " Keep this page somewhere safe and private.", FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Black });
            // The sheet is never shown in a window, so it is measured and arranged against the
            // page size here; PrintVisual needs a finished layout.
            var page = new System.Windows.Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
            sheet.Measure(page);
            sheet.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), sheet.DesiredSize));
            sheet.UpdateLayout();
            // Any failure shows a message asking the user to write the code down; the log gets
            // only the exception's type name, not the code.
            dlg.PrintVisual(sheet, "Belrivel recovery code");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowStatus("Could not print. Write the code down instead.", "Belrivel.Danger"); Belrivel.Core.Log.Write("vault", "print failed: " + ex.GetType().Name); }
    }
}
