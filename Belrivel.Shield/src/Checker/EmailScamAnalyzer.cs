/*
 * Scores a pasted e-mail for phishing by splitting off a header block, then judging the sender
 * address, Reply-To and Return-Path domains, recorded SPF/DKIM/DMARC results, HTML link targets,
 * body wording and named attachments. Parse turns the raw text into a Headers record plus body,
 * and Analyze walks each section in turn, appending weighted findings and notes and raising a
 * senderLow flag when the sender itself looks forged. Link, wording and URL checks are delegated
 * to ScamAnalyzer, and brand-to-official-host data comes from ScamAnalyzer.Brands. The summed
 * weights, the strong-finding rule and senderLow then pick the verdict, and AdviceFor supplies the
 * matching actions.
 */
using System.Text.RegularExpressions;

namespace Belrivel.Shield.Checker;

/// <summary>
/// E-mail phishing analysis. An e-mail is not a sentence with a bad URL in it - the forensic
/// signal is in the <b>headers</b>: who the mail really comes from (the display name is free,
/// the address is not), whether the sending domain is on a free mail service while the content
/// claims to be a bank/courier/tax office, whether Reply-To / Return-Path point somewhere else,
/// and what SPF/DKIM/DMARC recorded when the message passed through the receiving server.
///
/// The message can be pasted whole (headers + body, e.g. "View original" / "Show original" in
/// Gmail) or just the body. Body links and text go through the shared phishing engine, with
/// HTML links compared against their visible text (a link that <i>says</i>
/// netbanking.sbi.in but points to sbi-verify.in is the classic trick).
/// </summary>
public static class EmailScamAnalyzer
{
    /// <summary>
    /// Shared option set for the case-insensitive patterns below; CultureInvariant keeps matching
    /// independent of the current culture.
    /// </summary>
    private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// IsFreeMail matches these by exact domain or by dot-suffix, so a subdomain of a listed
    /// provider also counts. Ordinal comparison is enough because Address.Domain is already
    /// lower-cased.
    /// </summary>
    private static readonly HashSet<string> FreeMail = new(StringComparer.Ordinal)
    {
        "gmail.com", "googlemail.com", "yahoo.com", "yahoo.in", "yahoo.co.in", "ymail.com",
        "rocketmail.com", "outlook.com", "hotmail.com", "live.com", "msn.com", "rediffmail.com",
        "rediff.com", "protonmail.com", "proton.me", "pm.me", "aol.com", "icloud.com", "me.com",
        "mail.com", "zoho.com", "zohomail.in", "yandex.com", "yandex.ru", "gmx.com", "gmx.de",
        "mail.ru", "tutanota.com", "tuta.io", "sify.com", "in.com",
    };
    /// <summary>
    /// Fallback used by ClaimedBrand only when no ScamAnalyzer.Brands entry matches; the matched
    /// text, in its original casing, becomes the claim.
    /// </summary>
    private static readonly Regex Claim = new(@"\b(bank|banking|rbi|sbi|hdfc|icici|axis|kotak|pnb|canara|union bank|yes bank|idfc|indusind|paytm|phonepe|gpay|google pay|upi|npci|income ?tax|it dept|it department|gst|epfo|pf office|uidai|aadhaar|pan card|nsdl|police|cyber ?cell|cbi|customs|court|govt|government|ministry|india ?post|speed ?post|dhl|fedex|bluedart|blue dart|delhivery|dtdc|ekart|amazon|flipkart|myntra|netflix|microsoft|paypal|lottery|kbc|irctc|sebi|electricity|bses|tata power|adani|airtel|jio|vodafone)\b", I | RegexOptions.CultureInvariant);
    /// <summary>
    /// Bare address with no angle brackets. ParseAddress falls back to it, and Analyze uses it to
    /// find an address hidden inside a display name.
    /// </summary>
    private static readonly Regex Addr = new(@"[A-Za-z0-9._%+\-']+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// "Name &lt;addr&gt;" with optional quotes around the name; group 1 is the lazily matched
    /// name, group 2 the address, which may not contain whitespace or brackets.
    /// </summary>
    private static readonly Regex NameAddr = new(@"^\s*""?(.*?)""?\s*<\s*([^<>\s]+@[^<>\s]+)\s*>\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Header field name: a letter, up to 60 more name characters, then a colon followed by
    /// whitespace or end of line. "Note:text" fails because nothing separates the colon from the
    /// value.
    /// </summary>
    private static readonly Regex HeaderLine = new(@"^[A-Za-z][A-Za-z0-9-]{0,60}:(\s|$)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the href value up to a quote, whitespace or '&gt;'; group 2 is the inner HTML,
    /// which may span lines because of Singleline.
    /// </summary>
    private static readonly Regex Anchor = new(@"<a\b[^>]*?href\s*=\s*[""']?([^""'\s>]+)[^>]*>(.*?)</a>", I | RegexOptions.Singleline);
    /// <summary>
    /// Any tag; removed from anchor text and from the body in StripHtml.
    /// </summary>
    private static readonly Regex Tag = new(@"<[^>]+>", RegexOptions.CultureInvariant);
    /// <summary>
    /// Risky file names. The lookbehind rejects a start right after '/' or a word character, and
    /// the lookahead rejects a following word character, '/', '?' or '=', so "setup.exe?x=1" or a
    /// path segment inside a URL does not match.
    /// </summary>
    private static readonly Regex FileName = new(@"(?<![/\w])([A-Za-z0-9][A-Za-z0-9 _()\-]{0,60}\.(apk|xapk|exe|scr|js|jse|vbs|vbe|wsf|bat|cmd|ps1|msi|hta|htm|html|shtml|iso|img|lnk|jar|zip|rar|7z|gz|tgz))(?![\w/?=])", I | RegexOptions.CultureInvariant);
    /// <summary>
    /// Yields key=result pairs; Parse lower-cases both and keeps only the first result per key.
    /// </summary>
    private static readonly Regex AuthToken = new(@"\b(spf|dkim|dmarc)\s*=\s*(pass|fail|softfail|none|neutral|temperror|permerror|policy|bestguesspass)\b", I | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only consulted when the display name names no brand and the address is on free mail.
    /// </summary>
    private static readonly Regex OfficialSounding = new(@"\b(bank|official|support|security|alert|notice|helpdesk|service|team|department|dept)\b", I | RegexOptions.CultureInvariant);

    /// <summary>
    /// Declared order, most telling first. Everyday mail lures - the ones a user *recognises*
    /// as an email scam - with the finding reason that explains them.
    /// </summary>
    private static readonly (int Weight, string Reason, Regex Re)[] EmailLures =
    {
        (2, "\"Mailbox full / storage quota\" lure",       new Regex(@"\b(mailbox|mail box|inbox|storage|quota)\b.{0,30}\b(full|exceeded|limit|almost full|upgrade)", I | RegexOptions.CultureInvariant)),
        (2, "\"Your password is about to expire\" lure",   new Regex(@"\bpassword\b.{0,30}\b(expire|expires|expired|expiry|reset required)", I | RegexOptions.CultureInvariant)),
        (2, "\"Unusual sign-in\" lure",                    new Regex(@"\b(unusual|suspicious|unrecognised|unrecognized|new)\b.{0,20}\b(sign[- ]?in|log[- ]?in|login|activity|device)\b", I | RegexOptions.CultureInvariant)),
        (2, "Invoice / payment-overdue lure",              new Regex(@"\b(invoice|receipt|purchase order|payment)\b.{0,40}\b(attached|overdue|failed|declined|pending|enclosed|due)", I | RegexOptions.CultureInvariant)),
        (2, "Asks you to verify or re-activate your account", new Regex(@"\b(verify|confirm|validate|re-?activate)\b.{0,20}\b(your )?(e-?mail|email address|mailbox|account)\b", I | RegexOptions.CultureInvariant)),
        (2, "Tax / order refund lure",                     new Regex(@"\b(refund|tax refund|income tax refund)\b.{0,40}\b(approved|due|waiting|process|claim)", I | RegexOptions.CultureInvariant)),
        (1, "Generic greeting (\"Dear customer\") instead of your name", new Regex(@"^\s*(dear|hello|hi)\s+(customer|user|member|client|valued customer|account holder|sir/madam|sir or madam)\b", I | RegexOptions.Multiline | RegexOptions.CultureInvariant)),
    };
    /// <summary>
    /// Second-level suffixes that Registrable treats as part of the public suffix, so
    /// "x.example.co.in" reduces to "example.co.in" instead of "co.in".
    /// </summary>
    private static readonly HashSet<string> TwoPart = new(StringComparer.Ordinal)
    {
        "co.in", "gov.in", "nic.in", "org.in", "net.in", "ac.in", "edu.in", "firm.in", "gen.in",
        "ind.in", "res.in", "co.uk", "org.uk", "gov.uk", "ac.uk", "com.au", "co.nz", "com.sg",
        "co.jp", "com.br",
    };

    /// <summary>Does the pasted text look like an e-mail (headers inside)? Used by auto-detect.</summary>
    public static bool LooksLikeEmail(string text)
    {
        // Only the first 4000 characters are inspected, which bounds the regex work on long
        // pastes; headers sit at the top anyway.
        var head = text.Length > 4000 ? text[..4000] : text;
        // Leading '>' or whitespace is allowed so quoted or forwarded headers still count; the
        // value after the colon must be non-empty.
        var fromLine = Regex.IsMatch(head, @"(?im)^[>\s]*from\s*:\s*\S") ;
        // A second common header is required, so a single body line that starts with "From:" does
        // not make the text count as an e-mail.
        var others = Regex.IsMatch(head, @"(?im)^[>\s]*(subject|to|reply-to|date|received|authentication-results)\s*:\s*\S");
        return fromLine && others;
    }

    // ------------------------------------------------------------ model + analysis -----------

    /// <summary>DisplayName (maybe empty) + e-mail address.</summary>
    public sealed record Address(string Name, string Email)
    {
        /// <summary>
        /// Text after the last '@', lower-cased and without a trailing dot, or "" when there is no
        /// '@'; callers test Length &gt; 0 before using it.
        /// </summary>
        public string Domain
        {
            get
            {
                var at = Email.LastIndexOf('@');
                return at < 0 ? "" : Email[(at + 1)..].ToLowerInvariant().TrimEnd('.');
            }
        }
        /// <summary>
        /// Shows "Name &lt;email&gt;", or just the address when the name is blank; used in the From
        /// note and in finding texts.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
    }

    /// <summary>
    /// Auth holds lower-case "key=value" entries, at most one per key; Attachments is capped at 10
    /// entries by Parse.
    /// </summary>
    private sealed record Headers(
        Address? From, Address? ReplyTo, Address? ReturnPath, string? Subject,
        List<string> Auth, List<string> Attachments);

    /// <summary>
    /// Runs the checks in a fixed order: sender, Reply-To and Return-Path, authentication, links,
    /// wording, attachments, verdict. The later wording and verdict steps read lists and flags
    /// filled by the earlier ones.
    /// </summary>
    public static CheckResult Analyze(string raw)
    {
        // CRLF and lone CR become LF first, so Parse can split on '\n' and recognise the blank
        // line that ends the headers.
        var text = raw.Replace("\r\n", "\n").Replace('\r', '\n');
        var (h, body, hadHeaders) = Parse(text);

        var findings = new List<Finding>();
        var notes = new List<string>();

        // -------- the sender: who is this really from -------------------------------------
        var from = h.From;
        var fromDomain = from?.Domain ?? "";
        // Marks the sender itself as forged or misleading. Together with any lure wording it
        // forces a Scam verdict even when the summed weight is low.
        var senderLow = false;

        if (from is null)
            notes.Add("No From: line found - paste the headers too (Outlook: View message source; Gmail: More → Show original) for the sender and SPF/DKIM checks.");
        else
        {
            notes.Add($"From: {from}");

            // Display name showing another address ("support@paypal.com" <paypal-secure@mail.ru>)
            var nameHost = Addr.Match(from.Name);
            // Only a different address is flagged; a display name that equals the real address,
            // ignoring case, passes.
            if (nameHost.Success && !string.Equals(nameHost.Value, from.Email, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new(4, $"Display name shows \"{nameHost.Value.ToLowerInvariant()}\" but the real sender is {from.Email}"));
                senderLow = true;
            }

            // The claim comes from the display name only; a brand that appears only in the subject
            // is checked separately at weight 2.
            var claim = ClaimedBrand(from.Name);
            var freeMail = IsFreeMail(fromDomain);

            if (claim is null && freeMail && ClaimedBrand(h.Subject ?? "") is { } bs)
                findings.Add(new(2, $"Subject mentions \"{bs.Trim()}\" but the mail comes from a free {fromDomain} address"));

            if (claim is not null)
            {
                var official = OfficialHostsFor(claim);
                // Accepts the official host itself or any subdomain of it; "mail.o" passes, while
                // "o-verify.in" does not.
                var okDomain = official.Any(o => fromDomain == o || fromDomain.EndsWith("." + o, StringComparison.Ordinal));
                // Free mail takes precedence: a brand claim from a free address gets weight 4
                // whether or not official hosts are known.
                if (freeMail)
                {
                    findings.Add(new(4, $"Claims to be \"{claim.Trim()}\" but is sent from a free {fromDomain} address - no bank, courier or government office writes from one"));
                    senderLow = true;
                }
                else if (official.Length > 0 && !okDomain)
                {
                    // Runs only when official hosts are known. A match from the Claim fallback
                    // usually has no Brands entry, so only the free-mail rule applies to it.
                    findings.Add(new(3, $"Says \"{claim.Trim()}\" but the address is @{fromDomain}, not the official {official[0]}", "lookalike"));
                    senderLow = true;
                }
            }
            else if (freeMail && OfficialSounding.IsMatch(from.Name))
                findings.Add(new(2, $"An official-sounding name (\"{from.Name[..Math.Min(from.Name.Length, 40)]}\") on a free {fromDomain} address"));

            // Look-alike, non-Latin and URL-engine checks on the sender domain run only when it is
            // non-empty.
            if (fromDomain.Length > 0)
                findings.AddRange(SenderDomainFindings(fromDomain));
        }

        // -------- Reply-To / Return-Path destination --------------------------------------
        var replyTo = h.ReplyTo;
        // Compared by registrable domain, so a Reply-To on another subdomain of the sender's own
        // domain is not flagged.
        if (replyTo is not null && from is not null && replyTo.Domain.Length > 0 && !SameRegistrable(replyTo.Domain, fromDomain))
        {
            // Weight 4 when replies leave a non-free sending domain for a free mail address,
            // otherwise 3; only the 4 case sets senderLow.
            var sev = IsFreeMail(replyTo.Domain) && !IsFreeMail(fromDomain) ? 4 : 3;
            findings.Add(new(sev, $"Replies go to a different domain (Reply-To {replyTo.Email}) than the sender ({fromDomain})"));
            if (sev >= 4) senderLow = true;
        }
        var rp = h.ReturnPath;
        // Skipped when the sender is itself free mail, and weighted only 1 because bulk senders
        // commonly use a separate bounce domain.
        if (rp is not null && from is not null && rp.Domain.Length > 0
            && !SameRegistrable(rp.Domain, fromDomain) && !IsFreeMail(fromDomain))
            findings.Add(new(1, $"Bounce address (Return-Path) is on {rp.Domain}, not {fromDomain} - normal for newsletters, also common in spoofing"));

        // -------- SPF/DKIM/DMARC from Authentication-Results ------------------------------
        if (h.Auth.Count > 0)
        {
            // Stays true only if every recorded result is pass or bestguesspass.
            var allPass = true;
            foreach (var a in h.Auth)
            {
                // Entries are the "key=value" strings built in Parse; splitting on the first '='
                // keeps the result intact.
                var eq = a.Split('=', 2);
                var name = eq[0]; var result = eq.Length > 1 ? eq[1] : "";
                if (result is "pass" or "bestguesspass") continue;
                if (result is "fail" or "permerror")
                {
                    allPass = false;
                    // A DMARC failure weighs 5 and an SPF or DKIM failure 4, so either one alone
                    // counts as a strong finding in the verdict.
                    findings.Add(new(name == "dmarc" ? 5 : 4, $"{name.ToUpperInvariant()} check FAILED ({a}) - the sender address is very likely forged"));
                    senderLow = true;
                }
                else
                {
                    allPass = false;
                    // Softfail, none, neutral, temperror and policy each weigh 1.
                    findings.Add(new(1, $"{name.ToUpperInvariant()}: {result} - the sender domain does not vouch for this message"));
                }
            }
            notes.Add("Authentication: " + string.Join("  ", h.Auth.Select(x => x.ToUpperInvariant())));
            // Added whenever every recorded result passes, even when fewer than three mechanisms
            // were recorded.
            if (allPass) notes.Add("SPF, DKIM and DMARC all pass - the sending domain is genuine (that still does not make the content honest).");
        }
        else if (hadHeaders)
            notes.Add("No Authentication-Results header found, so SPF/DKIM/DMARC could not be checked.");

        // -------- links: where they really go, plus HTML link/text mismatch ----------------
        var hrefs = new List<string>();
        // Anchors are searched in the whole text, headers included, and only the first 30 are
        // examined.
        foreach (Match m in Anchor.Matches(text).Take(30))
        {
            var url = m.Groups[1].Value.Trim();
            // Mailto, tel and fragment links have no host to compare, so they are skipped.
            if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) || url.StartsWith('#'))
                continue;
            hrefs.Add(url);
            // Tags are removed from the visible text, and its first URL is taken as what the
            // reader believes they are clicking.
            var shown = ScamAnalyzer.ExtractUrls(Tag.Replace(m.Groups[2].Value, "").Trim()).FirstOrDefault();
            var shownHost = shown is null ? null : ScamAnalyzer.HostOf(shown);
            var realHost = ScamAnalyzer.HostOf(url);
            // Flagged only when both hosts are known and their registrable domains differ; link
            // text like "Click here" yields no shown host, so it is not flagged.
            if (shownHost is not null && realHost is not null && !SameRegistrable(shownHost, realHost))
                findings.Add(new(4, $"Link text says {shownHost} but actually goes to {realHost}"));
        }

        // -------- wording: subject + body ---------------------------------------------------
        var bodyText = string.Join("\n", new[] { h.Subject, StripHtml(body) }.Where(x => x is not null));
        // Subject and tag-stripped body are scanned together; the engine returns findings, the
        // bare URLs it found and a lure count.
        var (textFindings, bareUrls, lures) = ScamAnalyzer.TextFindings(bodyText);
        findings.AddRange(textFindings);

        // Every distinct link target, used for the verdict and passed on to the result.
        var urls = hrefs.Concat(bareUrls).Distinct().ToList();
        // HTML targets not already among the bare URLs get their own URL checks, at most five,
        // keeping only positive-weight findings.
        foreach (var u in hrefs.Distinct().Where(h2 => !bareUrls.Contains(h2)).Take(5))
            findings.AddRange(ScamAnalyzer.UrlFindings(u).Where(f => f.Weight > 0));

        var totalLures = 0;
        foreach (var (weight, reason, re) in EmailLures)
        {
            // Lures are tested in declared order against the same subject-plus-body text.
            if (!re.IsMatch(bodyText)) continue;
            // A reason already present is not added twice, but the match still counts toward
            // totalLures.
            if (!findings.Any(f => f.Reason == reason)) findings.Add(new(weight, reason));
            totalLures++;
        }
        // Adds the lure count reported by the shared engine to the e-mail-specific ones.
        totalLures += lures;

        // Applies only when the links exist solely as HTML hrefs, with no bare URL in the visible
        // text, and some lure wording matched.
        if (hrefs.Count > 0 && bareUrls.Count == 0 && totalLures > 0)
            findings.Add(new(3, "Links combined with phishing wording (the classic phishing pattern)"));

        // -------- attachments ---------------------------------------------------------------
        foreach (var a in h.Attachments)
        {
            // Extension after the last dot, lower-cased; a name without a dot gives "" and falls
            // to severity 0.
            var ext = a.LastIndexOf('.') is >= 0 and var i ? a[(i + 1)..].ToLowerInvariant() : "";
            // Executables, scripts and disk images weigh 4, HTML pages 3 and archives 2; any other
            // extension is ignored.
            var sev = ext switch
            {
                "apk" or "xapk" or "exe" or "scr" or "js" or "jse" or "jar" or "vbs" or "vbe" or "wsf" or "bat" or "cmd" or "ps1"
                    or "msi" or "hta" or "iso" or "img" or "lnk" => 4,
                "htm" or "html" or "shtml" => 3,
                "zip" or "rar" or "tgz" or "7z" or "gz" => 2,
                _ => 0,
            };
            if (sev == 0) continue;
            // Explains the file type in the finding; every severity-4 type except the Android
            // packages uses the default wording.
            var what = ext switch
            {
                "apk" or "xapk" => "an Android installer - never install apps sent by e-mail",
                "htm" or "html" or "shtml" => "an HTML page that can host a fake login form",
                "zip" or "rar" or "tgz" or "7z" or "gz" => "an archive that can hide an installer or script",
                _ => "a program / script file",
            };
            findings.Add(new(sev, $"Attachment \"{a}\" is {what}"));
        }

        // -------- verdict -------------------------------------------------------------------
        var risk = findings.Sum(f => f.Weight);
        // Any weight of 4 or more, such as a failed SPF check, counts as strong.
        var strongFinding = findings.Any(f => f.Weight >= 4);
        // Rules in order. Total 7 or more is Scam. A strong finding plus any link or attachment is
        // Scam. A forged-looking sender plus lure wording is Scam. Otherwise 3 or more is
        // Suspicious, and below that Safe. Example: a corporate sender whose Reply-To is free mail
        // (4, senderLow) and a "password expires" lure (2) give 6, yet the third rule makes it
        // Scam.
        var v = risk >= 7 ? Verdict.Scam
              : strongFinding && (urls.Count > 0 || h.Attachments.Count > 0) ? Verdict.Scam
              : senderLow && totalLures > 0
                  ? Verdict.Scam
              : risk >= 3 ? Verdict.Suspicious
              : Verdict.Safe;

        // Hands verdict, score, findings, links and notes to the shared finisher under the "email"
        // category, with the text shown when nothing was found.
        return ScamAnalyzer.Finish(v, risk, findings, urls, "email", AdviceFor(v), notes,
            "No known phishing patterns in the sender, links or wording");
    }

    /// <summary>Verdict-specific actions. E-mail scams are usually reported/closed, not paid.</summary>
    public static IReadOnlyList<string> AdviceFor(Verdict v)
    {
        // The regional flag chooses the reporting and helpline wording in the Scam and Suspicious
        // advice.
        var india = ScamAnalyzer.IsIndia();
        return v switch
        {
            Verdict.Scam => new[]
            {
                "Do not reply, do not open any attachment and do not tap any link in it.",
                "If it claims to be your bank, a courier or a government office, type the official website address yourself (or use the official app) and check there.",
                "Never send an OTP, PIN, CVV, card number or password by e-mail - no bank or government office asks for them this way.",
                india
                    ? "Report it: use \"Report phishing\" in Gmail/Outlook, forward it to CERT-In at incident@cert-in.org.in, and file at cybercrime.gov.in or call 1930."
                    : "Report it: use \"Report phishing\" in Gmail/Outlook. " + ScamAnalyzer.ReportingLineNoBank(),
                india
                    ? "If you already entered details or paid, call 1930 and your bank right away - quick action can freeze the money."
                    : "If you already entered details or paid, call your bank right away - quick action can stop the payment.",
            },
            Verdict.Suspicious => new[]
            {
                "Do not act from this e-mail. Reach the organisation through its official website or app, not through these links.",
                "Check the sender's real address - a bank never writes from Gmail, Yahoo or a look-alike domain.",
                "For the SPF/DKIM/DMARC check, paste the full headers (Outlook: View message source; Gmail: More → Show original).",
                india
                    ? "Report phishing to the brand's own abuse address (listed on its official site) or to CERT-In at incident@cert-in.org.in."
                    : "Report phishing to the brand's own abuse address (listed on its official site) or with your mail app's \"Report phishing\" button.",
            },
            _ => new[]
            {
                "No known phishing patterns found - a clean score is not proof that the mail is genuine.",
                "Still open links only after checking the real address, and never send OTPs or card details by e-mail.",
            },
        };
    }

    // ------------------------------------------------------------ parsing helpers ------------

    private static (Headers Headers, string Body, bool HadHeaders) Parse(string text)
    {
        // header block = from the top, until the first blank line, if it looks like real headers
        var lines = text.Split('\n');
        // Header lines after unfolding; a continuation line is joined onto the header it belongs
        // to.
        var unfolded = new List<string>();
        // Declared outside the loop so that after it, i is the index of the line that ended the
        // header block.
        var i = 0;
        for (; i < lines.Length; i++)
        {
            var l = lines[i];
            // A blank line ends the header block.
            if (string.IsNullOrWhiteSpace(l)) break;
            // Header lines are stored trimmed; an indented line extends the previous header, and
            // any other line ends the block.
            if (HeaderLine.IsMatch(l)) unfolded.Add(l.Trim());
            else if ((l.StartsWith(' ') || l.StartsWith('\t')) && unfolded.Count > 0)
                unfolded[^1] += " " + l.Trim();
            else break;
        }
        // At least one of these names must be present for the top lines to count as real headers.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "from", "subject", "to", "received", "date", "return-path", "message-id" };
        var names = unfolded.Select(u => u.Split(':')[0].Trim().ToLowerInvariant()).ToList();
        // Needs two or more header-shaped lines, one of them known; otherwise the whole text is
        // treated as body and i goes back to 0.
        var hadHeaders = unfolded.Count >= 2 && names.Any(known.Contains);
        if (!hadHeaders) { unfolded.Clear(); i = 0; }
        // Skipping i + 1 lines drops the header block together with the line that ended it.
        var body = hadHeaders ? string.Join("\n", lines.Skip(i + 1)) : text;

        // All values of a header, in order, with the name and colon removed; header names match
        // ignoring case.
        List<string> Get(string name) => unfolded
            .Where(u => string.Equals(u.Split(':')[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
            .Select(u => u[(u.IndexOf(':') + 1)..].Trim()).ToList();
        // Returns the first value of a header. Without a header block it searches the whole text
        // for a "Name: value" line, allowing '>', whitespace or '*' in front, so pasted or
        // forwarded headers are still found.
        string? Hdr(string name)
        {
            if (!hadHeaders)
            {
                var m = Regex.Match(text, @"(?im)^[>\s*]*" + Regex.Escape(name) + @"\s*:\s*(.+)$");
                return m.Success ? m.Groups[1].Value.Trim() : null;
            }
            return Get(name).FirstOrDefault();
        }

        // A missing header gives null; a value with no address in it also ends as null through
        // ParseAddress.
        Address? From(string? v) => v is null ? null : ParseAddress(v);

        var from = From(Hdr("From"));
        var replyTo = From(Hdr("Reply-To"));
        // Falls back to the Sender header, but only when a real header block was found.
        var returnPath = From(Hdr("Return-Path") ?? (hadHeaders ? Get("Sender").FirstOrDefault() : null));
        var subject = Hdr("Subject");
        // Subjects are capped at 200 characters.
        if (subject is { Length: > 200 }) subject = subject[..200];

        // authentication = Authentication-Results + the old Received-SPF fallback
        var auth = new List<string>();
        // Sources are Authentication-Results, then ARC results, then Received-SPF, whose values
        // get an "spf=" prefix so that AuthToken can read them. Without a header block, only
        // Authentication-Results lines found anywhere in the text are used.
        foreach (var ar in hadHeaders ? Get("Authentication-Results").Concat(Get("ARC-Authentication-Results")).Concat(Get("Received-SPF").Select(x => "spf=" + x))
                                      : Regex.Matches(text, @"(?im)^[>\s]*(authentication-results|arc-authentication-results)\s*:\s*(.+)$").Select(m => m.Groups[2].Value))
            foreach (Match m in AuthToken.Matches(ar))
            {
                var key = m.Groups[1].Value.ToLowerInvariant();
                var val = m.Groups[2].Value.ToLowerInvariant();
                // The first result per key wins, so the Authentication-Results verdict takes
                // precedence over ARC and Received-SPF.
                if (!auth.Any(a => a.StartsWith(key + "=", StringComparison.Ordinal)))
                    auth.Add(key + "=" + val);
            }

        // attachments can only be told from the pasted text: (filename="x.apk", name="x.apk") decls + bare file names
        var attachments = new List<string>();
        // MIME name and filename parameters; the value runs up to a quote, semicolon or newline.
        foreach (Match m in Regex.Matches(text, @"(?i)(?:filename|name)\s*\*?=\s*""?([^"";\n]+)""?"))
        {
            var a = m.Groups[1].Value.Trim();
            // Kept only if the whole value is a risky file name, so a long phrase that merely ends
            // in ".zip" is not taken.
            if (FileName.Match(a) is { Success: true } fm && fm.Length == a.Length && !attachments.Contains(a))
                attachments.Add(a);
        }
        // Spans of URLs in the text, so that file names inside links are not reported; IndexOf
        // finds only the first occurrence of each URL.
        var urlSpans = ScamAnalyzer.ExtractUrls(text).Select(u => (I: text.IndexOf(u, StringComparison.Ordinal), u.Length)).Where(s => s.I >= 0).ToList();
        // Bare risky file names anywhere outside those URL spans are added too, without
        // duplicates.
        foreach (Match m in FileName.Matches(text))
            if (!urlSpans.Any(s => m.Index >= s.I && m.Index < s.I + s.Length))
            {
                var n = m.Groups[1].Value.Trim();
                if (!attachments.Contains(n)) attachments.Add(n);
            }

        // At most the first 10 attachment names are kept.
        return (new Headers(from, replyTo, returnPath, subject, auth, attachments.Take(10).ToList()), body, hadHeaders);
    }

    /// <summary>
    /// Accepts "Name &lt;addr&gt;" or any text that contains a bare address; returns null when no
    /// address is found. The address is always lower-cased.
    /// </summary>
    public static Address? ParseAddress(string v)
    {
        var s = v.Trim();
        var na = NameAddr.Match(s);
        if (na.Success) return new(na.Groups[1].Value.Trim().Trim('"', '\'', ' '), na.Groups[2].Value.Trim().ToLowerInvariant());
        var m = Addr.Match(s);
        if (!m.Success) return null;
        var name = s.Replace(m.Value, "").Trim().Trim('"', '\'', '<', '>', ',', ' ', '(', ')');
        return new(name, m.Value.ToLowerInvariant());
    }

    private static string StripHtml(string s)
    {
        // Text without both angle brackets is returned unchanged.
        if (!s.Contains('<') || !s.Contains('>')) return s;
        // Line-break tags become newlines first, so the greeting lure, which anchors at line
        // start, still works on HTML bodies.
        var t = Regex.Replace(s, @"(?i)<br\s*/?>|</p>|</div>|</tr>", "\n");
        t = Tag.Replace(t, " ");
        // Entities are decoded only after the tags are removed, so a decoded "<" cannot be
        // mistaken for a tag.
        return t.Replace("&nbsp;", " ").Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">")
                .Replace("&quot;", "\"").Replace("&#39;", "'");
    }

    /// <summary>
    /// An empty domain is never free mail.
    /// </summary>
    private static bool IsFreeMail(string domain) =>
        domain.Length > 0 && FreeMail.Any(f => domain == f || domain.EndsWith("." + f, StringComparison.Ordinal));

    /// <summary>
    /// Exact match first, else compares the Registrable form of both hosts.
    /// </summary>
    public static bool SameRegistrable(string a, string b) => a == b || Registrable(a) == Registrable(b);

    /// <summary>Rough eTLD+1 (payments.secure.example.co.in -> example.co.in).</summary>
    public static string Registrable(string host)
    {
        // Labels are lower-cased, with a trailing dot and empty labels dropped; two labels or
        // fewer are returned as they are.
        var labels = host.ToLowerInvariant().TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length <= 2) return string.Join('.', labels);
        var two = string.Join('.', labels[^2..]);
        // Example: "a.b.example.com" gives "example.com", while "secure.bank.co.in" gives
        // "bank.co.in" because "co.in" is in TwoPart.
        return TwoPart.Contains(two) ? string.Join('.', labels[^3..]) : two;
    }

    /// <summary>First known brand or authority named in a display name / subject, or null.</summary>
    private static string? ClaimedBrand(string? s)
    {
        // Brands entries are tried first, skipping any shorter than three characters, with word
        // boundaries and case ignored; the trimmed entry is returned. Only then does the Claim
        // fallback run.
        if (string.IsNullOrWhiteSpace(s)) return null;
        foreach (var (b, _) in ScamAnalyzer.Brands)
        {
            var d = b.Trim();
            if (d.Length >= 3 && Regex.IsMatch(s, @"\b" + Regex.Escape(d) + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return d;
        }
        var m = Claim.Match(s);
        return m.Success ? m.Value : null;
    }

    private static string[] OfficialHostsFor(string claim)
    {
        // Compares each trimmed entry ordinally with the lower-cased claim, so only lower-case
        // entries can match. No match returns an empty array, which skips the look-alike
        // comparison in Analyze.
        var low = claim.Trim().ToLowerInvariant();
        foreach (var (b, hosts) in ScamAnalyzer.Brands)
            if (b.Trim() == low) return hosts;
        return Array.Empty<string>();
    }

    /// Lookalike / punycode / shortener findings on the sender's own domain.
    private static List<Finding> SenderDomainFindings(string domain)
    {
        var list = new List<Finding>();
        // Any character above 127 means the domain is not plain ASCII.
        if (domain.Any(c => c > 127))
            list.Add(new(3, $"Sender domain \"{domain}\" contains non-Latin characters that imitate a real name"));

        // Runs the URL engine on a synthetic URL for the domain, then rewrites the link-oriented
        // reasons so they refer to the sender.
        foreach (var f in ScamAnalyzer.UrlFindings("https://" + domain + "/").Where(f => f.Weight > 0))
            list.Add(f with
            {
                Reason = f.Reason.Replace("Link points", "Sender domain points").Replace("Uses a", "Sender uses a")
                                 .Replace("Lookalike:", "Look-alike sender domain:").Replace("Listed in the Belrivel threat list", "Sender domain is on the Belrivel threat list"),
            });

        var labels = domain.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // The last label, the top-level domain, is dropped before comparing.
        var body = labels.Take(Math.Max(0, labels.Length - 1)).ToList();
        // Folds look-alike pairs and digits back to letters. With a brand entry "acme",
        // "acrne-login.com" collapses to "acme-login".
        var collapsed = string.Join('.', body.Select(l => l.Replace("rn", "m").Replace("vv", "w").Replace("cl", "d")
            .Replace('0', 'o').Replace('1', 'l').Replace('3', 'e').Replace('4', 'a').Replace('5', 's').Replace('7', 't')
            .Replace('8', 'b').Replace('|', 'l')));
        // Runs only if folding changed something and no look-alike finding already exists.
        if (collapsed != string.Join('.', body) && !list.Any(f => f.Reason.Contains("Look-alike", StringComparison.Ordinal)))
            foreach (var (b, hosts) in ScamAnalyzer.Brands)
            {
                // Spaces are removed so a multi-word brand can match a single domain token.
                var brand = b.Trim().Replace(" ", "");
                if (brand.Length < 3) continue;
                // A token matches when it equals the brand, the brand plus "bank", or starts with
                // the brand and is at most four characters longer; a domain on the brand's
                // official hosts is exempt.
                if (collapsed.Split('.', '-').Any(t => t == brand || t == brand + "bank" || (t.StartsWith(brand, StringComparison.Ordinal) && t.Length <= brand.Length + 4))
                    && !hosts.Any(o => domain == o || domain.EndsWith("." + o, StringComparison.Ordinal)))
                {
                    list.Add(new(4, $"Sender domain \"{domain}\" imitates {b.Trim()} with swapped characters (real: {hosts[0]})", "lookalike"));
                    // Only the first matching brand is reported.
                    break;
                }
            }
        return list;
    }
}
