/*
 * Tests ScamAnalyzer.Check, which works out from the input itself whether it is plain text, a link
 * or an e-mail and reports that in Mode. It returns a Safe, Suspicious or Scam verdict together
 * with signal keys, found URLs and advice. UpiCollectScam.Check is also called on its own; it
 * returns null when a text carries no UPI trick.
 */
using Belrivel.Shield.Checker;

namespace Belrivel.Tests.Shield;

public class ScamCheckerTests
{
    [Fact]
    public void Text_check_flags_a_kyc_scam_and_passes_a_real_bank_otp()
    {
        // A KYC-expiry threat with an http link scores as Scam in text mode and carries the kyc
        // key.
        var scam = ScamAnalyzer.Check("Dear SBI customer, your KYC has expired and your account will be blocked today. Update your KYC now: http://sbi-kyc-update.in/verify");
        Assert.Equal(Verdict.Scam, scam.Verdict);
        Assert.Equal("text", scam.Mode);
        Assert.Contains("kyc", scam.Keys);
        // A bare host inside text counts as a URL and is reported as written, without a scheme
        // added.
        Assert.Equal(["sbi-kyc-update.info"], ScamAnalyzer.Check("Update your SBI KYC today at sbi-kyc-update.info").Urls);

        // A genuine bank OTP message, which itself warns against sharing the OTP, must stay Safe;
        // this guards against false alarms.
        var safe = ScamAnalyzer.Check("123456 is your OTP for a transaction of Rs 1,250.00 at AMAZON on your HDFC Bank card ending 4321. Valid for 10 mins. Do not share this OTP with anyone. - HDFC Bank");
        Assert.Equal(Verdict.Safe, safe.Verdict);
    }

    [Fact]
    public void Upi_collect_request_is_a_scam_with_upi_advice_and_a_plain_wrong_transfer_claim_is_suspicious()
    {
        // A cashback lure that asks the reader to approve a collect request and enter the UPI PIN
        // must be Scam, carry the upi key and include the UPI PIN advice.
        var collect = ScamAnalyzer.Check("Congratulations! You got a cashback of Rs 2,000 from PhonePe. Approve the collect request and enter your UPI PIN to receive the money.");
        Assert.Equal(Verdict.Scam, collect.Verdict);
        Assert.Contains("upi", collect.Keys);
        Assert.Contains(collect.Advice, a => a.Contains("UPI PIN only ever sends money"));

        // Nothing else in the text scores, so the UPI signal alone sets the verdict floor.
        var mistake = ScamAnalyzer.Check("Hello, I sent 3000 to your number by mistake, please send it back.");
        Assert.Equal(Verdict.Suspicious, mistake.Verdict);
        Assert.Null(UpiCollectScam.Check("Lunch at 1? I will send the photos back tonight."));
        // The bank's own warning is not the trick it warns about.
        Assert.Null(UpiCollectScam.Check("Never share your UPI PIN. You do not need to enter your UPI PIN to receive money. - SBI"));
        // A QR code, an e-mail address or a mistake with no money in sight is no UPI trick.
        foreach (var harmless in new[] { "Scan the QR code on the box to get the warranty card.",
                     "I sent the invoice to ravi@gmail.com by mistake, please send it back.",
                     "I took your umbrella by mistake, will send it back tomorrow." })
        {
            var r = ScamAnalyzer.Check(harmless);
            Assert.DoesNotContain("upi", r.Keys);
            Assert.NotEqual(Verdict.Scam, r.Verdict);
        }
    }

    [Fact]
    public void Link_check_blocks_a_bank_lookalike_but_not_the_bank_itself()
    {
        // A URL on its own switches to link mode. A host that joins a bank name with kyc and
        // verify words is flagged as a lookalike and a Scam, while the bank's own host stays Safe.
        var fake = ScamAnalyzer.Check("https://hdfcbank-kyc-verify.com/login");
        Assert.Equal("link", fake.Mode);
        Assert.Equal(Verdict.Scam, fake.Verdict);
        Assert.Contains("lookalike", fake.Keys);

        Assert.Equal(Verdict.Safe, ScamAnalyzer.Check("https://www.hdfcbank.com/").Verdict);
    }

    [Fact]
    public void Email_check_flags_a_phishing_mail()
    {
        // Header lines, then a blank line, then a body make the input an e-mail. Here the sender's
        // domain does not match the name shown, and the body links to an http host.
        var mail = string.Join("\n",
            "From: \"PayPal Security\" <service@paypa1-support.xyz>",
            "To: you@example.com",
            "Subject: Urgent: your account has been suspended",
            "",
            "Dear customer, we noticed unusual activity on your account. Your account will be suspended within 24 hours.",
            "Click here to verify your account now: http://paypal-account-verify.xyz/login");
        var r = ScamAnalyzer.Check(mail);
        Assert.Equal("email", r.Mode);
        Assert.Equal(Verdict.Scam, r.Verdict);
    }
}
