using System.Text.RegularExpressions;

namespace Belrivel.Shield.Checker;

/// <summary>What <see cref="UpiCollectScam.Check"/> found: the finding's weight and reason, and whether it is
/// strong enough on its own to make the message a scam.</summary>
public sealed record UpiSignal(int Weight, string Reason, bool HighConfidence);

/// <summary>
/// UPI collect-request fraud: a "payment" that is really a request to pay, approved with the UPI PIN,
/// and the "I sent you money by mistake, please send it back" script that leads to the same request.
/// </summary>
public static class UpiCollectScam
{
    private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly Regex Collect = new(@"\b(collect request|payment request|money request|request(ed)? (for )?(money|payment)|approve (the |this |that )?(request|payment|collect))\b", I);
    // A UPI PIN only ever sends money, so any PIN step "to receive" is the trick itself.
    private static readonly Regex PinToReceive = new(@"\b(enter|put|type|use)\b.{0,25}\bpin\b.{0,40}\b(receive|get|credit|claim|accept)|\b(receive|get|credit|claim|accept)\b.{0,40}\b(enter|put|type|use)\b.{0,25}\bpin\b", I);
    // "You never need to enter your UPI PIN to receive money" is the bank's own warning, not the trick.
    private static readonly Regex NegatedPin = new(@"\b(never|no need to|(do not|don'?t|not) (need|have|required) to)\s+(need to\s+)?(enter|put|type|use)\b", I);
    private static readonly Regex QrToReceive = new(@"\bscan\b.{0,30}\bqr\b.{0,40}\b(receive|get|claim|credit)\b", I);
    private static readonly Regex Lure = new(@"\b(cashback|refund|reward|prize|won|winner|lottery|receive|credited|bonus)\b", I);
    private static readonly Regex Mistake = new(@"\b(by mistake|mistakenly|wrongly|accidentally|by error|wrong (number|upi|account|transfer))\b", I);
    private static readonly Regex SendBack = new(@"\b(send|return|refund|transfer|pay)\b.{0,25}\bback\b|\breturn (it|the money|the amount|my money)\b", I);
    private static readonly Regex Upi = new(@"\b(upi|gpay|google pay|phonepe|paytm|bhim)\b|@[a-z]{2,}\b(?!\.[a-z])", I);
    private static readonly Regex Money = new(@"(₹|\brs\.?|\binr)\s?\d|\b\d[\d,]{2,}|\b(money|amount|rupees?|cash|payment|funds?)\b", I);

    /// <summary>The strongest UPI collect signal in <paramref name="text"/>, or null when there is none.</summary>
    public static UpiSignal? Check(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        bool collect = Collect.IsMatch(text), upi = Upi.IsMatch(text), lure = Lure.IsMatch(text);
        if (PinToReceive.IsMatch(NegatedPin.Replace(text, " ")) && (upi || collect || lure))
            return new(5, "Asks for your UPI PIN to receive money - a UPI PIN only ever sends money", true);
        if (QrToReceive.IsMatch(text) && (upi || collect || lure))
            return new(5, "Asks you to scan a QR code to receive money - scanning a QR code only ever pays", true);
        if (collect && lure)
            return new(5, "A UPI collect request dressed up as money for you (cashback, refund or prize)", true);
        if (Mistake.IsMatch(text) && SendBack.IsMatch(text) && (collect || upi || Money.IsMatch(text)))
            return collect || upi
                ? new(4, "\"Sent by mistake, send it back\" - the wrong-transfer UPI scam", true)
                : new(3, "Says money was sent to you by mistake and asks for it back", false);
        if (collect)
            return new(3, "Mentions a UPI collect request - approving it sends money out of your account", false);
        return null;
    }
}
