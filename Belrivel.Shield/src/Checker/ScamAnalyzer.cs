/*
 * Scores a pasted message, link or email for scam signals and returns a verdict with reasons,
 * matched keys and advice. Check routes the input: a single clean link goes to AnalyzeUrl,
 * email-shaped text goes to the email analyzer, and anything else goes to AnalyzeText. Text
 * analysis runs the phrase table, UPI, rupee, phone and brand checks, and calls UrlFindings on
 * each extracted link, so link heuristics feed into message scores. Every path ends in Build or
 * Finish, which sum finding weights into a verdict and order the reasons. The static Country,
 * IsIndia and ThreatLookup delegates are shared state read on every call, so changing them changes
 * all later results.
 */
using System.Text.RegularExpressions;

namespace Belrivel.Shield.Checker;

/// <summary>Heuristic scam / fraud analyzer for India-focused messages and links.</summary>
public static class ScamAnalyzer
{
    /// <summary>Optional threat-list lookup supplied by the desktop app: host -> list tag ("ADS" for ad / tracking domains),
    /// or null when the host is not listed.</summary>
    public static Func<string, string?>? ThreatLookup { get; set; }
    /// <summary>
    /// Shared options for the phrase patterns: case-insensitive matching that does not depend on
    /// the current culture, so results are the same on every machine locale.
    /// </summary>
    private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Each entry holds a key, a weight, a user-facing reason and a pattern. Weights are summed in
    /// Build. Non-empty keys are gathered in Finish, and duplicate keys such as the two "invest"
    /// rows collapse to one there. TextFindings tests the entries in table order and records
    /// findings for only the first five that match (hidden characters count toward that limit), so
    /// moving an entry up or down can change which reasons appear.
    /// </summary>
    private static readonly (string Key, int Weight, string Reason, Regex Rx)[] Phrases =
    {
        ("kyc", 3, "KYC expiry/suspension threat", new(@"\bkyc\b.{0,30}\b(expire|expiry|expired|suspend|block|update|pending|verify)", I)),
        ("block", 3, "Threat that an account, SIM or card will be blocked", new(@"\b(account|a/c|sim|card|aadhaar|pan|upi|wallet|number)\b.{0,25}\b(block|blocked|suspend|suspended|deactivat|disabl|clos)", I)),
        ("otp", 4, "Asks you to share an OTP, PIN, CVV or password", new(@"\b(otp|one[- ]time password|pin|cvv|password)\b.{0,40}\b(share|send|tell|provide|enter|confirm|verify)|\b(share|send|tell|provide|enter)\b.{0,40}\b(otp|cvv|pin|password)\b", I)),
        ("lottery", 3, "Lottery / prize / winner lure", new(@"\b(lottery|lucky draw|jackpot|kbc|prize|winner|you have won|you've won|congratulations)\b", I)),
        ("refund", 2, "Refund / cashback / reward lure", new(@"\b(refund|cashback|reward point|reward|gift card|voucher)\b.{0,40}\b(claim|click|link|pending|expire|process)", I)),
        ("parcel", 3, "Parcel / customs fee lure", new(@"\b(customs|parcel|package|courier|shipment|consignment|delivery)\b.{0,40}\b(held|hold|pending|fee|duty|failed|redeliver|unpaid|address)", I)),
        ("power", 3, "Electricity disconnection threat", new(@"\b(electricity|power|bijli|connection|meter)\b.{0,40}\b(disconnect|cut|suspend|tonight|today|bill (not|un)paid)", I)),
        ("job", 3, "Part-time job / easy-earning lure", new(@"\b(part[- ]time|work from home|job offer|earn|earning|income)\b.{0,50}\b(daily|per day|₹|rs\.?|rupees|\d{3,})", I)),
        ("task", 3, "Task-earning (like/review) scam pattern", new(@"\b(task|tasks|like|likes|review|reviews|rating|subscribe)\b.{0,40}\b(earn|paid|payment|commission|₹|rs\.?)", I)),
        ("invest", 4, "Guaranteed-return investment / crypto doubling promise", new(@"\b(investment|invest|trading|stock|forex|crypto|bitcoin|usdt)\b.{0,50}\b(guarantee|guaranteed|assured|double|2x|3x|\d{2,3}\s?%|daily return|profit)", I)),
        ("invest", 4, "Money-doubling promise", new(@"\b(double|triple)\b.{0,20}\b(money|bitcoin|crypto|investment|amount)\b", I)),
        ("fee", 4, "Asks for an upfront fee", new(@"\b(processing fee|registration fee|activation fee|refundable (deposit|fee)|advance (fee|payment)|token amount|security deposit)\b", I)),
        ("pay", 3, "Asks you to pay an amount", new(@"\b(pay|send|transfer)\b\s*(rs\.?|₹|inr|\$|£|€|usd|gbp|eur)\s*\d", I)),
        ("", 2, "Pressure to act immediately", new(@"\b(urgent|immediately|within 24 hours|within 2 hours|today only|last chance|final (notice|warning|reminder)|act now|hurry)\b", I)),
        ("", 2, "Pushes you to tap a link", new(@"\b(click|tap|open)\b.{0,15}\b(here|link|below|now)\b", I)),
        ("kyc", 2, "Asks you to verify or update account details", new(@"\b(verify|update|confirm|validate)\b.{0,20}\b(account|details|identity|pan|aadhaar|kyc|card)\b", I)),
        ("gov", 2, "Impersonates a government agency", new(@"\b(income tax|it dept|it department|traffic challan|e-?challan|trai|dot|telecom department|cbi|police|ncb|customs|rbi|sebi|epfo|irs|hmrc|dvla|dmv|social security)\b", I)),
        ("arrest", 4, "\"Digital arrest\" / legal-threat scam pattern", new(@"\b(digital arrest|arrest warrant|money laundering|narcotics|drugs in your parcel|court summons|legal action)\b", I)),
        ("remote", 4, "Asks you to install a remote-access app", new(@"\b(anydesk|teamviewer|quick ?support|screen shar(e|ing)|remote access)\b", I)),
        ("apk", 3, "Asks you to install an app from a link", new(@"\b(apk|install (this|the) app|download (this|the) app)\b", I)),
        ("", 2, "Moves the conversation to WhatsApp/Telegram", new(@"\b(whatsapp|telegram)\b.{0,30}\b(\+?\d[\d\s-]{8,}|contact|message|join)", I)),
        ("", 3, "Too-good-to-be-true offer", new(@"\b(free recharge|free data|free gift|free iphone|free laptop|scholarship approved|loan approved|pre-?approved loan|instant loan)\b", I)),
        ("", 3, "Unpaid road-toll lure", new(@"\b(unpaid|outstanding|overdue)\b.{0,25}\b(tolls?(?![- ]?free)|e-?zpass)\b|\b(tolls?(?![- ]?free)|e-?zpass)\b.{0,40}\b(unpaid|outstanding|overdue|late fee|violation)", I)),
        ("", 4, "Asks for payment in gift cards", new(@"\b(pay|payment|paid|settle)\b.{0,25}\b(with|in|using|by|via)\s+(an?\s+|the\s+)?(\w+\s+)?(gift|itunes|google play|steam)\s?cards?\b|\b(send|share|text|read)\b.{0,20}\bgift\s?card\s+(codes?|numbers?|pins?)\b", I)),
        ("", 3, "Fake virus alert / tech-support scam", new(@"\b(your|the)\s+(computer|pc|device|phone|mobile|iphone|laptop)\b.{0,30}\b(infected|hacked|compromised|virus(es)?|malware)\b|\b(virus|malware|trojan)\b.{0,20}\b(detected|found)\b.{0,60}\b(call|contact|support)\b", I)),
        ("", 2, "\"Unusual activity\" alert - a common bank / account impersonation opener", new(@"\b(unusual|suspicious|unauthori[sz]ed)\b.{0,15}\b(activity|sign[- ]?in|log[- ]?in|login|transaction|payment|charge)\b", I)),
        ("", 4, "Asks you to open an attachment on a computer - a common way to plant malware", new(@"\b(open|download|view|run|extract|unzip)\b.{0,40}\b(attachment|attached file|file|archive|zip|document|statement)\b.{0,40}\b(on|from|using)\s+(a\s+|your\s+|the\s+)?(computer|pc|laptop|desktop|windows)\b", I)),
        ("", 3, "\"Statement of account\" / invoice for the finance department - a malware-attachment lure", new(@"\b(statement of accounts?|account statement|outstanding invoice|pending invoice|payment advice|remittance advice)\b.{0,120}\b(finance|accounts?|accounting)\s+(manager|director|department|dept|team|head)\b|\b(finance|accounts?|accounting)\s+(manager|director|department|dept|team|head)\b.{0,120}\b(statement of accounts?|account statement|invoice|payment advice|remittance advice)\b", I)),
        ("", 2, "Tells some readers not to open it - reverse psychology to make you curious", new(@"\b(if|when)\s+you\s+are\s+not\s+(from|in|part of)\b.{0,60}\b(do not|don'?t|not to)\s+open\b", I)),
        ("", 2, "Names an archive or program file (zip, exe, js...) - attachments like this often carry malware", new(@"\w\.(zip|rar|7z|iso|img|js|jse|vbs|vbe|wsf|hta|lnk|exe|scr|bat|cmd|ps1|msi)\b(?![.\w/-])", I)),
    };

    /// <summary>
    /// Invisible characters that are removed before any matching, so a word split by them still
    /// reads as the plain word.
    /// </summary>
    private static readonly Regex Invisible = new(@"[\u200B-\u200D\u2060-\u2064\uFEFF\u00AD\u180E]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs a letter on both sides, so invisible characters between words or at the ends of the
    /// text do not count as hiding something inside a word.
    /// </summary>
    private static readonly Regex InvisibleInWord = new(@"[A-Za-z][\u200B-\u200D\u2060-\u2064\uFEFF\u00AD\u180E]+[A-Za-z]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Traffic-fine wording. TextFindings uses it only when at least one link in the message is not
    /// an official government URL.
    /// </summary>
    private static readonly Regex Challan = new(@"\b(e-?challan|challan|traffic\s+(violation|fine|offen[cs]e|rule)s?|(violation|offen[cs]e|fine|penalty)\s+(of|for|under)\s+(the\s+)?(traffic|motor\s+vehicles?)|over-?speeding|rto\s+(fine|challan|penalty))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex UpiId = new(@"\b[a-z0-9.\-_]{2,}@(ybl|paytm|okaxis|okhdfcbank|okicici|oksbi|upi|apl|ibl|axl|jupiteraxis|fbl|kotak|barodampay|yapl|ptyes|ptaxis|pthdfc|ptsbi|icici|hdfcbank|sbi|axisbank|airtel|freecharge|idfcbank|indus|ikwik|naviaxis|slice|superyes|timecosmos|waaxis|wahdfcbank|waicici|wasbi)\b(?!\.[a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The first branch takes ten-digit numbers starting with 6 to 9, with an optional +91 prefix.
    /// The second takes international numbers that start with "+" and a country code.
    /// </summary>
    private static readonly Regex Phone = new(@"(\+91[\s-]?)?[6-9]\d{4}[\s-]?\d{5}|\+[1-9]\d{0,2}[\s-]?\(?\d{2,4}\)?[\s-]?\d{3,4}[\s-]?\d{3,4}", RegexOptions.CultureInvariant);
    private static readonly Regex UrlRx = new(@"(?:https?://|www\.)[^\s<>""'()\[\]]+|(?<![\w@.])(?:[a-z0-9-]+\.)+(?:com|in|net|org|info|xyz|top|club|online|site|app|link|click|me|co|io|ly|gd|gl|to|tk|ml|ga|cf|gq|buzz|icu|work|live|shop|store|vip|pro|win|bid|loan|cc|ws|biz|cn|ru|su|vc)(?![\w-])(?:/[^\s<>""'()\[\]]*)?", I);
    // Don't flag "do not share your OTP" as the sender asking for it.
    private static readonly Regex BenignOtp = new(@"\b(do not|don'?t|never|dont)\s+(share|disclose|reveal)", I);
    // "Do not share your OTP" is telling you to withhold it - mask those spans from sharing scoring.
    private static readonly Regex NegatedShare = new(@"\b(do not|don'?t|never|dont)\s+(share|disclose|reveal)\b[^.!\n]{0,60}", I);
    /// <summary>
    /// Sharing wording followed by a secret and then a recipient word such as "to" or "with". It is
    /// tested only after negated spans are masked, so it catches a real request that sits next to a
    /// "do not share" warning.
    /// </summary>
    private static readonly Regex OtpShareTo = new(@"\b(share|send|tell|provide|enter|confirm)\b.{0,40}\b(otp|cvv|pin|password)\b.{0,40}\b(to|on|at|with)\b", I);
    /// <summary>
    /// A numeric amount written after "rs" or "inr". The ₹ sign is checked separately in
    /// TextFindings.
    /// </summary>
    private static readonly Regex RupeeAmount = new(@"\b(rs|inr)\.?\s?\d", I);
    /// <summary>
    /// Anchored at the end of the host, so it matches only when the whole host or its final labels
    /// are an official suffix. For example, "echallan.parivahan.gov.in" matches through
    /// gov\.[a-z]{2}. It is case-sensitive, and callers lowercase hosts first.
    /// </summary>
    private static readonly Regex OfficialGov = new(@"(^|\.)(nic\.in|gov|mil|gov\.[a-z]{2}|gouv\.[a-z]{2}|gob\.[a-z]{2}|go\.(jp|kr|id|th)|gc\.ca|europa\.eu)$", RegexOptions.CultureInvariant);
    private static readonly Regex BareIp = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Four or more digits in a row. UrlFindings applies it to the host without its TLD.
    /// </summary>
    private static readonly Regex DigitRun = new(@"\d{4,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Plain substring match with no word boundaries. "myaccounts" matches on "account". It runs on
    /// lowercased labels, so it needs no case option.
    /// </summary>
    private static readonly Regex BaitWords = new(@"(login|signin|verify|secure|update|account|kyc|wallet|bank|otp|reward|claim|prize)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared against the host exactly or as a parent domain, so a subdomain of a listed
    /// shortener also counts.
    /// </summary>
    private static readonly string[] Shorteners = { "bit.ly", "tinyurl.com", "cutt.ly", "rb.gy", "t.ly", "is.gd", "v.gd", "goo.gl", "ow.ly", "buff.ly", "shorturl.at", "tiny.cc", "rebrand.ly", "t.co", "s.id", "surl.li", "u.to", "clck.ru", "qr.ae", "bl.ink", "lnkd.in", "short.io", "tny.im" };

    /// <summary>
    /// Ordinal comparison is enough here because every TLD passed in comes from a lowercased host.
    /// </summary>
    private static readonly HashSet<string> RiskyTlds = new(StringComparer.Ordinal)
    {
        "tk", "ml", "ga", "cf", "gq", "xyz", "top", "buzz", "icu", "club", "work", "click", "link", "vip", "win",
        "bid", "loan", "cc", "ws", "su", "ru", "cn", "zip", "mov", "cfd", "sbs", "rest", "quest", "cyou",
    };

    /// <summary>Country code (ISO 3166-1 alpha-2, lower-case), e.g. "in", "us", "gb". Empty if unknown.
    /// Drives the country-appropriate fraud-reporting lines. Defaults to India; tests override it.</summary>
    public static Func<string> Country { get; set; } = () => "in";

    /// <summary>Whether to give India-specific advice. Defaults to true; tests override it.</summary>
    public static Func<bool> IsIndia { get; set; } = () => true;

    /// <summary>URL fragments of known scam-link patterns.</summary>
    internal static readonly string[] MaliciousUrlPatterns =
    {
        "bit.ly/rto-", "tinyurl.com/echallan", "v.gd/rto", "cutt.ly/rto", "rto-gov.in", "echallan-vahan.in", "vahan-parivahan.info",
        "sbi-alert", "icici-update", "hdfc-kyc", "axis-verify", "paytm-kyc", "phonepe-offer", "googlepay-reward", "dhl-delivery-failed",
        "fedex-parcel", "bluedart-missed", "lottery-winner", "kbc-winner", "amazon-offer-claim", "jio-gift", "airtel-reward", "vi-offer",
        ".tk/", ".ml/", ".ga/", ".cf/", ".gq/", "apkpure.download", "happymod.", "apkmirror.fake",
    };

    /// <summary>Brand → official domains. Used to spot brand names sitting on the wrong domain (lookalike phishing).</summary>
    internal static readonly (string Brand, string[] Domains)[] Brands =
    {
        ("sbi", new[] { "sbi.co.in", "onlinesbi.sbi", "onlinesbi.com", "yonobusiness.sbi", "sbicard.com", "sbilife.co.in", "sbimf.com", "sbi" }),
        ("hdfc", new[] { "hdfcbank.com", "hdfcbank.net", "hdfc.com", "hdfclife.com", "hdfcergo.com", "hdfcsec.com", "hdfcfund.com" }),
        ("icici", new[] { "icicibank.com", "iciciprulife.com", "icicilombard.com", "icicidirect.com", "icicipruamc.com" }),
        ("axis", new[] { "axisbank.com", "axisbank.co.in", "axismf.com" }),
        ("kotak", new[] { "kotak.com", "kotaksecurities.com", "kotaklife.com" }),
        ("pnb", new[] { "pnbindia.in", "netpnb.com" }),
        ("paytm", new[] { "paytm.com", "paytmbank.com", "paytmmoney.com", "p.paytm.me", "paytm.me" }),
        ("phonepe", new[] { "phonepe.com", "phon.pe" }),
        ("gpay", new[] { "google.com", "pay.google.com", "g.co", "goo.gle" }),
        ("googlepay", new[] { "google.com", "pay.google.com" }),
        ("bhim", new[] { "bhimupi.org.in", "npci.org.in" }),
        ("irctc", new[] { "irctc.co.in", "irctc.com" }),
        ("epfo", new[] { "epfindia.gov.in", "epfo.gov.in", "unifiedportal-mem.epfindia.gov.in" }),
        ("incometax", new[] { "incometax.gov.in", "incometaxindia.gov.in", "incometaxindiaefiling.gov.in" }),
        ("indiapost", new[] { "indiapost.gov.in", "indiapost.in" }),
        ("india post", new[] { "indiapost.gov.in" }),
        ("airtel", new[] { "airtel.in", "airtel.com", "airtelbank.com" }),
        ("jio", new[] { "jio.com", "jiomart.com", "jiocinema.com", "jiosaavn.com" }),
        ("vi ", new[] { "myvi.in" }),
        ("bsnl", new[] { "bsnl.co.in", "bsnl.in" }),
        ("amazon", new[] { "amazon.in", "amazon.com", "amzn.to", "amzn.in", "primevideo.com", "amazonpay.in", "amazon.co.uk", "amazon.de", "amazon.fr", "amazon.it", "amazon.es", "amazon.nl", "amazon.se", "amazon.pl", "amazon.ca", "amazon.com.au", "amazon.co.jp", "amazon.ae", "amazon.sa", "amazon.sg", "amazon.com.mx", "amazon.com.br", "amazon.com.tr", "amazon.com.be", "amazon.eg", "amzn.eu", "a.co" }),
        ("flipkart", new[] { "flipkart.com", "fkrt.it", "fkrt.co", "flipkart.in" }),
        ("myntra", new[] { "myntra.com" }),
        ("netflix", new[] { "netflix.com", "nflx.it" }),
        ("whatsapp", new[] { "whatsapp.com", "wa.me", "whatsapp.net" }),
        ("facebook", new[] { "facebook.com", "fb.com", "fb.me", "facebook.net" }),
        ("instagram", new[] { "instagram.com", "ig.me" }),
        ("microsoft", new[] { "microsoft.com", "live.com", "office.com", "outlook.com", "msft.it", "microsoftonline.com", "microsoft365.com" }),
        ("apple", new[] { "apple.com", "icloud.com" }),
        ("dhl", new[] { "dhl.com", "dhl.co.in", "dhl.de", "dhl.co.uk", "dhl.fr", "dhl.nl", "dhl.com.au", "dhl.ca" }),
        ("fedex", new[] { "fedex.com" }),
        ("bluedart", new[] { "bluedart.com" }),
        ("delhivery", new[] { "delhivery.com" }),
        ("uidai", new[] { "uidai.gov.in", "myaadhaar.uidai.gov.in" }),
        ("aadhaar", new[] { "uidai.gov.in" }),
        ("parivahan", new[] { "parivahan.gov.in", "echallan.parivahan.gov.in" }),
        ("echallan", new[] { "parivahan.gov.in", "echallan.parivahan.gov.in" }),
        ("rbi", new[] { "rbi.org.in" }),
        ("sebi", new[] { "sebi.gov.in" }),
        ("npci", new[] { "npci.org.in" }),
        ("zerodha", new[] { "zerodha.com", "kite.zerodha.com" }),
        ("groww", new[] { "groww.in" }),
        ("upstox", new[] { "upstox.com" }),
        ("binance", new[] { "binance.com" }),
        ("wazirx", new[] { "wazirx.com" }),
        ("coindcx", new[] { "coindcx.com" }),
        ("paypal", new[] { "paypal.com", "paypal.me" }),
        ("usps", new[] { "usps.com", "usps.gov" }),
        ("royalmail", new[] { "royalmail.com" }),
        ("hmrc", new[] { "gov.uk" }),
        ("wellsfargo", new[] { "wellsfargo.com" }),
        ("bankofamerica", new[] { "bankofamerica.com" }),
        ("coinbase", new[] { "coinbase.com" }),
    };

    // ---------------------------------------------------------------- public API

    public static string StripInvisible(string s) => Invisible.Replace(s, "");

    /// <summary>
    /// Verdict values other than Suspicious and Scam fall through to the safe label.
    /// </summary>
    public static string Label(Verdict v) => v switch { Verdict.Suspicious => "Suspicious", Verdict.Scam => "Scam", _ => "Looks safe" };

    /// <summary>
    /// Same mapping as Label. Any verdict that is not Suspicious or Scam gets the reassuring line.
    /// </summary>
    public static string Headline(Verdict v) => v switch
    {
        Verdict.Suspicious => "Some warning signs. Verify before you act.",
        Verdict.Scam => "Strong scam signals. Treat this as a fraud attempt.",
        _ => "No known scam patterns detected.",
    };

    public static IReadOnlyList<string> ExtractUrls(string text) =>
        UrlRx.Matches(text).Select(m => m.Value.TrimEnd('.', ',', ';', ':', '!', '?')).Where(u => u.Length > 4).Distinct().ToList();

    /// <summary>Analyse a pasted message, link, or email. Dispatch order: link -> email -> text.</summary>
    public static CheckResult Check(string input)
    {
        // A null input is treated as empty, so every later step can assume a string.
        var raw = (input ?? "").Trim();
        if (raw.Length == 0)
            return new CheckResult(Verdict.Safe, 0, new[] { "Nothing to check." }, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), "text", Array.Empty<string>());

        // Input is cut to its first 20,000 characters before any regex work. Text past that point
        // is never scored.
        if (raw.Length > 20000) raw = raw[..20000]; // bound the work done on pasted content
        var cleaned = StripInvisible(raw);
        var urls = ExtractUrls(cleaned);
        // Link mode needs three things: the input contained no invisible characters, it is a
        // single whitespace-free token, and exactly one link was extracted. If invisible
        // characters were present, the input goes to text analysis instead, where the
        // hidden-character finding can fire.
        if (cleaned == raw && Regex.Split(raw, @"\s+").Length == 1 && urls.Count == 1)
            return AnalyzeUrl(raw);
        // Email detection comes before text, so an email-shaped paste never reaches the phrase
        // table through AnalyzeText.
        if (EmailScamAnalyzer.LooksLikeEmail(raw))
            return EmailScamAnalyzer.Analyze(raw);
        // The untrimmed-of-invisibles text is passed on, because AnalyzeText needs the original
        // characters to detect hidden ones.
        return AnalyzeText(raw);
    }

    /// <summary>Analyse a message body: the text findings plus the UPI collect-request check, which also sets a verdict floor
    /// and switches to UPI-specific advice when it fires.</summary>
    public static CheckResult AnalyzeText(string text)
    {
        var raw = text.Trim();
        // Blank text is sent back to Check, which returns the fixed "Nothing to check." Safe
        // result.
        if (raw.Length == 0) return Check(raw);
        // The phrase count is not needed here, because Build scores only by weights and link
        // presence.
        var (findings, urls, _) = TextFindings(raw);
        var upi = UpiCollectScam.Check(StripInvisible(raw));
        // Inserting at index 0 puts the UPI reason first among findings of equal weight, since
        // Finish breaks weight ties by original position.
        if (upi != null) findings.Insert(0, new(upi.Weight, upi.Reason, "upi"));
        var result = Build(findings, urls, false, "text");
        if (upi != null)
        {
            // A high-confidence collect-request match forces at least Scam. Any other match forces
            // at least Suspicious.
            var floor = upi.HighConfidence ? Verdict.Scam : Verdict.Suspicious;
            // The verdict is only raised, never lowered. The score and reasons keep their summed
            // values even when the floor is applied.
            if (result.Verdict < floor) result = result with { Verdict = floor };
            // When the UPI check fires, it replaces the general advice entirely, and the
            // replacement is chosen from the verdict after the floor.
            result = result with { Advice = UpiAdviceFor(result.Verdict) };
        }
        return result;
    }

    internal static IReadOnlyList<string> UpiAdviceFor(Verdict v)
    {
        // Read once per call so both branches below see the same value, even if a test swaps the
        // delegate.
        var India = IsIndia();
        var lines = new List<string>
        {
            "Do not approve the collect request and do not enter your UPI PIN - a UPI PIN only ever sends money; you never need it to receive money.",
            "Someone says they sent you money by mistake? Check your bank app or statement, not the message. A real wrong transfer is reversed by the sender's bank - never \"send it back\" through a request they raise.",
            "Decline the request in your UPI app and block the sender.",
        };
        // Only a Scam verdict adds reporting routes and the already-paid line. Suspicious gets a
        // single verify-by-phone line instead.
        if (v == Verdict.Scam)
        {
            // The SMS route follows Country() and not IsIndia, so the two delegates can disagree
            // and produce mixed advice.
            lines.Add(SmsReportLine());
            // Outside India the bank line is followed by the national reporting line without its
            // own "call your bank" clause, so the bank is not mentioned twice.
            lines.Add(India
                ? "If you already approved it or entered your PIN, call 1930 and your bank immediately - fast action can freeze the money."
                : "If you already approved it or entered your PIN, call your bank immediately - fast action can stop the payment. " + ReportingLineNoBank());
        }
        else lines.Add("When in doubt, call the number printed on your bank card or passbook, never the one in the message.");
        return lines;
    }

    /// <summary>Analyse a single link.</summary>
    public static CheckResult AnalyzeUrl(string url)
    {
        // A single link always yields one URL, so in Build any finding of weight 4 or more on its
        // own makes the link Scam.
        var u = url.Trim();
        return Build(UrlFindings(u), new[] { u }, true, "link");
    }

    /// <summary>Lower-case host of a link (scheme optional), or null if it cannot be read.</summary>
    public static string? HostOf(string url)
    {
        if (!Uri.TryCreate(url.Contains("://") ? url : "http://" + url, UriKind.Absolute, out var uri)) return null;
        // A trailing dot is removed so "site.com." and "site.com" give the same host.
        var host = uri.Host.ToLowerInvariant().TrimEnd('.');
        return host.Length != 0 ? host : null;
    }

    internal static bool IsOfficialGovUrl(string url)
    {
        var host = HostOf(url);
        if (host == null) return false;
        // Takes the text after the last dot. For a host with no dot, LastIndexOf returns -1 and
        // the whole host becomes the TLD.
        var tld = host[(host.LastIndexOf('.') + 1)..];
        // An official suffix alone is not enough: for example, "x.gov.cn" matches gov\.[a-z]{2}
        // but is rejected because "cn" is in the risky set.
        return OfficialGov.IsMatch(host) && !RiskyTlds.Contains(tld);
    }

    /// <summary>Returns the findings for a message body, the links found in it, and the count of scam phrasings
    /// (plus hidden characters and the e-challan lure) that fired.</summary>
    internal static (List<Finding> Findings, IReadOnlyList<string> Urls, int Risk) TextFindings(string raw)
    {
        var findings = new List<Finding>();
        var risk = 0;

        // Checked on the raw text, because the stripped copy below no longer contains the
        // characters.
        var inWord = InvisibleInWord.IsMatch(raw);
        var cleaned = StripInvisible(raw);
        // Hidden characters count as one scam phrasing, so they can enable the link, phone and
        // brand combination checks that need risk above zero.
        if (inWord) { findings.Add(new(3, "Hidden invisible characters inside words - a trick to slip past scam filters")); risk++; }

        // Example: "Do not share your OTP with anyone." matches BenignOtp, and masking leaves no
        // "share ... OTP ... to" request, so the OTP row is skipped. Adding "Share OTP to the
        // agent" after a full stop keeps that request unmasked, so the row stays active.
        var benignOtp = BenignOtp.IsMatch(cleaned) && !OtpShareTo.IsMatch(NegatedShare.Replace(cleaned, " "));
        foreach (var (key, w, reason, rx) in Phrases)
        {
            // Only the OTP row is suppressed. Other rows that mention a PIN or password still run.
            if (benignOtp && key == "otp") continue;
            if (!rx.IsMatch(cleaned)) continue;
            // Findings stop once five phrasings have counted. For example, with hidden characters
            // already at risk 1, only four phrase rows can add reasons. Later matches still raise
            // risk.
            if (risk < 5) findings.Add(new(w, reason, key));
            // Risk counts every match, including rows past the five-finding limit, so the
            // combination checks below see the full count.
            risk++;
        }

        var upi = UpiId.Match(cleaned);
        // Only the first UPI ID in the text is reported.
        if (upi.Success) findings.Add(new(3, $"Contains a UPI ID ({upi.Value}) - a request to pay someone", "upi"));

        // The rupee note is skipped when the "Asks you to pay" phrase row already fired, so the
        // same amount does not add weight twice.
        if (cleaned.Contains('₹') || RupeeAmount.IsMatch(cleaned))
            if (!findings.Any(f => f.Reason.StartsWith("Asks you to pay", StringComparison.Ordinal)))
                findings.Add(new(1, "Mentions a rupee amount"));

        var urls = ExtractUrls(cleaned);
        // Only the first five links get link heuristics, but all extracted links are returned and
        // counted below.
        foreach (var u in urls.Take(5)) findings.AddRange(UrlFindings(u));

        // This counts links that are not official government URLs. Both checks
        // below need at least one such link.
        var nonGovLinks = urls.Count(u => !IsOfficialGovUrl(u)); // links aimed at a non-gov site
        // Both halves are needed: fine wording with only official government links does not
        // trigger this finding.
        if (nonGovLinks > 0 && Challan.IsMatch(cleaned))
        {
            findings.Add(new(4, "Traffic fine / e-challan message with a link that is not a government site - real e-challans are paid only on echallan.parivahan.gov.in or the mParivahan app", "challan"));
            // Raising risk here lets the smishing finding below fire even when no phrase row
            // matched.
            risk++;
        }
        // Example: one non-government link plus any one phrase match adds 3. Together with that
        // phrase's own weight, this often crosses the Suspicious threshold.
        if (nonGovLinks > 0 && risk > 0) findings.Add(new(3, "A link combined with scam wording (the classic smishing pattern)"));
        // Three or more links are needed; two do not count.
        if (urls.Count > 2) findings.Add(new(1, "Contains several links"));
        // A phone number adds weight only when some scam phrasing is also present.
        if (Phone.IsMatch(cleaned) && risk > 0) findings.Add(new(1, "Gives a phone number to call back"));

        // Lookalike brands are redundant when a lookalike link finding is already firing.
        foreach (var (brand, _) in Brands)
        {
            // Brand names of three characters or fewer are skipped, which also excludes the padded
            // three-character entry.
            if (brand.Length <= 3) continue;
            // Needs the brand in the text, at least one link and some scam phrasing. The brand is
            // matched as a substring ignoring case.
            if (!cleaned.Contains(brand, StringComparison.OrdinalIgnoreCase) || urls.Count == 0 || risk <= 0) continue;
            // If any link already produced a lookalike finding, the loop stops without adding a
            // mention.
            if (findings.Any(f => f.Reason.Contains("lookalike", StringComparison.OrdinalIgnoreCase))) break;
            var b = brand.Trim();
            // The first letter is uppercased for display; the rest is shown as stored.
            findings.Add(new(1, $"Mentions {char.ToUpperInvariant(b[0])}{b[1..]} - verify only through the official app"));
            // At most one brand mention is added, for the first qualifying brand in table order.
            break;
        }
        return (findings, urls, risk);
    }

    /// <summary>URL/domain heuristics.</summary>
    internal static List<Finding> UrlFindings(string raw)
    {
        var findings = new List<Finding>();
        var u = raw.Trim();
        var lower = u.ToLowerInvariant();
        // Unparseable links or links with no host return a single weight-1 finding, and no other
        // heuristics run.
        if (!Uri.TryCreate(u.Contains("://") ? u : "http://" + u, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return new() { new(1, "Unreadable link: " + u) };

        var host = uri.Host.ToLowerInvariant().TrimEnd('.');
        // Long links are shown as 57 characters plus "...", 60 in total, in the no-flags reason.
        var shown = u.Length > 60 ? u[..57] + "..." : u;

        // Known scam-link fragments.
        var malicious = MaliciousUrlPatterns.FirstOrDefault(p => lower.Contains(p, StringComparison.Ordinal));
        if (malicious != null) findings.Add(new(6, $"Matches a known scam link pattern (\"{malicious}\")"));

        // The ASCII (punycode) form of the host is what the threat lookup expects. If reading it
        // throws, the plain host is used.
        string idnHost;
        try { idnHost = uri.IdnHost.ToLowerInvariant().TrimEnd('.'); }
        catch { idnHost = host; }
        // Runs only when a lookup delegate is set and it returns a non-null tag for the host.
        if (ThreatLookup?.Invoke(idnHost) is { } tag)
        {
            // Ad or tracking tags add only weight 1. Any other tag adds weight 6, which alone
            // reaches Scam when a link is present.
            if (string.Equals(tag, "ADS", StringComparison.OrdinalIgnoreCase)) findings.Add(new(1, $"{host} is an ad / tracking domain on the Belrivel list"));
            else findings.Add(new(6, $"Listed in the Belrivel threat list ({ThreatFeed.Label(tag)}): {host}", "listed"));
        }

        // Matches the shortener itself or any subdomain of it, never a host that merely ends with
        // the same letters.
        if (Shorteners.Any(s => host == s || host.EndsWith("." + s, StringComparison.Ordinal)))
            findings.Add(new(2, $"Shortened link ({host}) hides the real destination"));

        // Flags an ACE label anywhere in the host, or any non-ASCII character left in the host
        // string.
        if (host.StartsWith("xn--", StringComparison.Ordinal) || host.Contains(".xn--", StringComparison.Ordinal) || host.Any(c => c > 127))
            findings.Add(new(3, "Punycode domain (xn--) - can imitate a real name with foreign characters"));

        // Covers dotted IPv4 hosts and bracketed or parsed IPv6 hosts.
        if (BareIp.IsMatch(host) || host.StartsWith('[') || uri.HostNameType == UriHostNameType.IPv6)
            findings.Add(new(3, "Link points to a bare IP address, not a named website"));

        // Query and fragment are cut off first, so an "@" inside parameters does not trigger this;
        // one in the scheme, host or path still does.
        var beforePath = u.Split('?')[0].Split('#')[0];
        if (beforePath.Contains('@')) findings.Add(new(3, "Contains '@' - the part before it is a decoy, the real site is after it"));

        var parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var tld = parts.Length > 0 ? parts[^1] : "";
        var govTrusted = OfficialGov.IsMatch(host) && !RiskyTlds.Contains(tld);
        // Four or more labels trigger this, for example "a.b.c.com". Official government hosts are
        // exempt, since they are often deep.
        if (parts.Length >= 4 && !govTrusted) findings.Add(new(2, $"Excessive subdomains ({host}) - a common disguise"));
        if (RiskyTlds.Contains(tld)) findings.Add(new(2, $"Uses a .{tld} domain, frequently abused for scam sites"));
        if (uri.Scheme == "http" && u.Contains("://")) findings.Add(new(1, "Not HTTPS - the connection is unencrypted"));
        // Two or more hyphens anywhere in the host, counted across all labels.
        if (host.Count(c => c == '-') >= 2) findings.Add(new(1, "Many hyphens in the domain name"));
        // All labels except the TLD, so "pay12345.com" gives "pay12345", which triggers the
        // digit-run finding.
        var sld = string.Join('.', parts.Take(Math.Max(0, parts.Length - 1)));
        if (DigitRun.IsMatch(sld)) findings.Add(new(1, "Long digit runs in the domain"));
        // Catches links ending in ".apk" or with ".apk" just before a query string.
        if (lower.EndsWith(".apk", StringComparison.Ordinal) || lower.Contains(".apk?", StringComparison.Ordinal))
            findings.Add(new(4, "Downloads an APK file - never install apps from links", "apk"));

        // Brand impersonation: brand in host or path, host not the brand's own domain.
        var hostLabels = host.Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        // The path part is everything after the first occurrence of the host in the lowercased
        // link. If the host text is not found, it is empty.
        var pathPart = lower[(lower.IndexOf(host, StringComparison.Ordinal) is var at && at >= 0 ? at + host.Length : lower.Length)..];
        foreach (var (brand, domains) in Brands)
        {
            // Spaces are removed so a two-word brand can match a single label. The trim drops the
            // padding on the short entry, which then fails the length check.
            var br = brand.Trim().Replace(" ", "");
            if (br.Length < 3) continue;
            // A label that equals, starts with or ends with the brand counts. For example,
            // "sbi-kyc.xyz" splits into "sbi", "kyc" and "xyz" and hits on "sbi". TLD labels are
            // included, so a brand-run TLD host such as "onlinesbi.sbi" is accepted through its
            // own domain list.
            bool inWholeLabel = hostLabels.Any(t => t == br || t.StartsWith(br, StringComparison.Ordinal) || t.EndsWith(br, StringComparison.Ordinal));
            // Path matches need brands of five or more characters, to keep short names from
            // matching ordinary path text.
            bool inPath = br.Length >= 5 && pathPart.Contains(br, StringComparison.Ordinal);
            // A host passes when it equals an official domain or is a subdomain of one.
            if ((inWholeLabel || inPath) && !domains.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal)))
            {
                var where = inWholeLabel ? "domain" : "path";
                // A brand in the domain weighs 4; a brand only in the path weighs 2. The first
                // listed domain is shown as the real site.
                findings.Add(new(inWholeLabel ? 4 : 2, $"Lookalike: \"{brand.Trim()}\" in the {where} but the site is not {domains[0]}", "lookalike"));
                // Only the first impersonated brand in table order is reported.
                break;
            }
        }

        // Government impersonation by domain label (the TLD itself is not checked).
        var labels = parts.Take(Math.Max(0, parts.Length - 1)).ToList();
        // Example: "gov-refund.com" has label "gov-refund", so it is flagged. "x.gov.in" also has
        // a "gov" label, but it passes because it matches an official suffix with a TLD that is
        // not risky.
        if (labels.Any(l => l.Contains("gov", StringComparison.Ordinal) || l == "nic") && (!OfficialGov.IsMatch(host) || RiskyTlds.Contains(tld)))
            findings.Add(new(3, "Pretends to be a government site (real ones use an official domain such as .gov.in, .nic.in, .gov.uk or .gov)", "gov"));

        // Bait words are searched across all labels except the TLD, joined with dots, so a word
        // split over two labels does not match.
        if (BaitWords.IsMatch(string.Join('.', labels))) findings.Add(new(2, "Domain uses bait words like login/verify/kyc/reward"));
        // This zero-weight placeholder keeps the list non-empty. Finish drops it from the reasons,
        // so a clean link shows Build's empty-reason text instead.
        if (findings.Count == 0) findings.Add(new(0, $"Link {shown} shows no structural red flags"));
        return findings;
    }

    // ---------------------------------------------------------------- scoring

    /// <summary>Sums the finding weights into a verdict: a score of 7 or more, or a strong finding alongside a link, is Scam;
    /// 3 or more is Suspicious; anything lower is Safe.</summary>
    static CheckResult Build(List<Finding> findings, IReadOnlyList<string> urls, bool linkOnly, string mode)
    {
        // Example: weights 3 and 2 give a score of 5. That is Suspicious without a strong finding,
        // and Scam if any single weight is 4 or more and a link is present.
        var score = findings.Sum(f => f.Weight);
        var strongFind = findings.Any(f => f.Weight >= 4);

        // The thresholds are 7 for Scam and 3 for Suspicious. A strong finding only changes the
        // verdict when at least one link was found.
        var verdict = score >= 7 || (strongFind && urls.Count > 0) ? Verdict.Scam : score >= 3 ? Verdict.Suspicious : Verdict.Safe;
        // The advice depends only on the verdict and whether the input was a single link. Notes
        // are empty on this path.
        return Finish(verdict, score, findings, urls, mode, AdviceFor(verdict, linkOnly), Array.Empty<string>(), linkOnly ? "No structural red flags in this link" : "No known scam patterns found");
    }

    /// <summary>Materialise a final CheckResult from a verdict, an adjusted score, the raw findings, the urls,
    /// the input mode and the advice block.</summary>
    internal static CheckResult Finish(Verdict verdict, int score, List<Finding> findings, IReadOnlyList<string> urls, string mode, IReadOnlyList<string> advice, IReadOnlyList<string> notes, string emptyReason)
    {
        // Zero-weight findings are dropped. The rest are sorted by weight, highest first, with
        // ties kept in the order they were added. Reasons with identical text are collapsed.
        var reasons = findings
            .Select((f, i) => (f, i))
            .Where(x => x.f.Weight > 0)
            .OrderByDescending(x => x.f.Weight)
            .ThenBy(x => x.i)
            .Select(x => x.f.Reason)
            .Distinct()
            .ToList();
        // The fallback reason is used only when no finding had positive weight.
        if (reasons.Count == 0) reasons.Add(emptyReason);

        // Keys come only from weighted findings with a non-empty key, and each key appears once.
        var keys = findings
            .Where(f => f.Weight > 0 && f.Key.Length > 0)
            .Select(f => f.Key)
            .Distinct()
            .ToList();

        // The score is passed through unchanged, so callers can supply an adjusted score that
        // differs from the sum of the findings.
        return new(verdict, score, reasons, advice, urls, keys, mode, notes);
    }

    /// <summary>The right fraud reporting line for the given (or current) country. India, and an empty country, get the 1930
    /// helpline + cybercrime.gov.in; the US, UK, Canada and Australia get their national reporting point; any other country gets
    /// a generic "local police / national fraud service" line.</summary>
    public static string ReportingLine(string? country = null)
    {
        // A null argument falls back to the current Country() value. Matching ignores case, and an
        // empty code gets the India line.
        switch ((country ?? Country()).ToLowerInvariant())
        {
            case "in" or "":
                return "Call 1930 (National Cyber Crime Helpline, 24x7) or report at cybercrime.gov.in.";
            case "us":
                return "Report it to the US Federal Trade Commission at reportfraud.ftc.gov, and call your bank if money left your account.";
            case "gb":
                return "Report it to Action Fraud on 0300 123 2040 or at actionfraud.police.uk (in Scotland, call Police Scotland on 101).";
            case "ca":
                return "Report it to the Canadian Anti-Fraud Centre on 1-888-495-8501 or at antifraudcentre-centreantifraude.ca.";
            case "au":
                return "Report it to Scamwatch at scamwatch.gov.au, and to ReportCyber at cyber.gov.au if you lost money or data.";
            default: // EU / rest of world
                return "Report it to your local police or your country's national cyber-crime / fraud reporting service, and call your bank if money was taken.";
        }
    }

    // ReportingLine without its trailing "call your bank" clause.
    internal static string ReportingLineNoBank()
    {
        // Always uses the current country, because it calls ReportingLine without an argument.
        var line = ReportingLine();
        // Only lines containing this exact clause are shortened. For example, the US line is cut
        // after its website and ends with a full stop, while the India and Australia lines come
        // back unchanged.
        var at = line.IndexOf(", and call your bank", StringComparison.Ordinal);
        return at >= 0 ? line[..at].TrimEnd('.') + "." : line;
    }

    // The country-appropriate route for reporting an unwanted SMS.
    private static string SmsReportLine() => Country().ToLowerInvariant() switch
    {
        "in" or "" => "Report it: forward the SMS to 1909, report at sancharsaathi.gov.in, or file at cybercrime.gov.in / call 1930.",
        "us" or "gb" or "ca" => "Forward the text to 7726 (SPAM) so your mobile operator can block the sender.",
        _ => "Use your messaging app's \"Report spam\" option so your operator can block the sender.",
    };

    /// <summary>
    /// The link flag only changes the first Suspicious line. Scam and safe advice are the same for
    /// links and messages.
    /// </summary>
    public static IReadOnlyList<string> AdviceFor(Verdict v, bool link)
    {
        // IsIndia chooses the wording, while the SMS and reporting lines follow Country(), so each
        // is read separately.
        var India = IsIndia();
        // Any verdict other than Scam or Suspicious gets the two-line safe advice, which still
        // warns that a clean score is no guarantee.
        return v switch
        {
            Verdict.Scam => new[]
            {
                "Do not tap the link, call back, or reply.",
                India ? "Never share an OTP, PIN, CVV, UPI PIN or password - banks and government offices never ask for them." : "Never share a one-time code, PIN, CVV or password - banks and government offices never ask for them.",
                "Do not pay any \"fee\" to receive a refund, prize, parcel or job.",
                SmsReportLine(),
                India ? "If you already paid or shared details, call 1930 and your bank immediately - fast action can freeze the money." : "If you already paid or shared details, call your bank immediately - fast action can stop the payment. " + ReportingLineNoBank(),
            },
            Verdict.Suspicious => new[]
            {
                link ? "Do not open it from this message. Type the official address yourself or use the official app." : "Do not act from this message. Open the official app or type the website yourself.",
                "Genuine organisations do not threaten immediate suspension or ask for OTPs.",
                India ? "Check the sender: real banks use registered sender IDs (e.g. VM-HDFCBK), not personal mobile numbers." : "Check the sender: banks text from their usual name or short code, not from a personal mobile number.",
                "When in doubt, call the number printed on your card or bill, never the one in the message.",
            },
            _ => new[]
            {
                "No known scam patterns found - but a clean score is not a guarantee.",
                India ? "Still never share OTPs or pay unknown UPI IDs, and prefer the official app over any link." : "Still never share one-time codes or pay someone you don't know, and prefer the official app over any link.",
            },
        };
    }
}
