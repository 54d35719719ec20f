/*
 * Holds a list of verified financial sites shipped in the code, a separate list of payment-gateway
 * domains, and a list of hosts the user added, kept in Settings under one key. Lookups against the
 * first two lists go through Under. Under accepts a host equal to a domain, or one ending in a dot
 * followed by that domain, ignoring case. For example, "onlinesbi.sbi.bank.in" falls under
 * "sbi.bank.in", but "mysbi.bank.in" does not, because the dot is required. SiteFor and
 * IsPaymentFlow scan their arrays on every call. The custom list is re-read from Settings on every
 * access, and both edit methods read it, change it and write the whole list back.
 */
namespace Belrivel.Shield.SafePay;

using Belrivel.Core;

/// <summary>One verified site: its tile name, category key, the page it opens at and the domains it owns.</summary>
public sealed record SafeSite(string Name, string Category, string StartUrl, string[] Domains)
{
    public string Host => new Uri(StartUrl).Host;
}

/// <summary>
/// Banks, UPI apps and card issuers, by trusted domain.
///
/// This list is deliberately small and deliberately manual, pinned in the app:
///
///   1. This list is shipped with the app. It is never fetched from a server.
///   2. A look-alike domain is never on this list. The match is against the END of the hostname, so
///      "onlinesbi.sbi.co.in-verify.com" does not match "sbi.co.in" the way a substring check would.
/// </summary>
public static class SafeSites
{
    /// <summary>The kinds of site, in display order.</summary>
    public static readonly (string Key, string Label)[] Categories =
    [
        ("bank",   "Banks"),
        ("upi",    "UPI and wallets"),
        ("card",   "Cards"),
        ("gov",    "Tax and government"),
        ("invest", "Investing"),
        ("intl",   "International banks"),
    ];

    /// <summary>
    /// SiteFor returns the first entry with any matching domain, so if two entries ever claimed
    /// overlapping domains, the one listed earlier would win. Each Category value should be one of
    /// the keys in Categories, or the site belongs to no listed kind. Broad parent domains such as
    /// "amazon.in", "airtel.in", "dbs.com" or "sc.com" make every subdomain of them resolve to that
    /// entry. The sub-groups inside this array are the Categories, in the same order.
    /// </summary>
    public static readonly SafeSite[] All =
    [
        // Indian banks, public sector
        new("State Bank of India",        "bank", "https://onlinesbi.sbi.bank.in/",                                                                                              ["sbi.bank.in", "onlinesbi.sbi", "sbi.co.in"]),
        new("Punjab National Bank",       "bank", "https://ibanking.pnb.bank.in/",                                                                                               ["pnb.bank.in", "netpnb.com"]),
        new("Bank of Baroda",             "bank", "https://bobibanking.bankofbaroda.bank.in/",                                                                                   ["bankofbaroda.bank.in", "bankofbaroda.in", "bankofbaroda.co.in", "bankofbaroda.com"]),
        new("Canara Bank",                "bank", "https://online.canarabank.bank.in/?module=login",                                                                             ["canarabank.bank.in"]),
        new("Union Bank of India",        "bank", "https://www.unionbankonline.bank.in/",                                                                                        ["unionbankonline.bank.in", "unionbankofindia.bank.in", "unionbankportal.bank.in", "unionbankofindia.co.in"]),
        new("Bank of India",              "bank", "https://starconnectcbs.bankofindia.bank.in/",                                                                                 ["bankofindia.bank.in", "bankofindia.co.in"]),
        new("Indian Bank",                "bank", "https://online.indianbank.bank.in/RetailBanking/",                                                                            ["indianbank.bank.in"]),
        new("Central Bank of India",      "bank", "https://centeez.cboi.bank.in/",                                                                                               ["cboi.bank.in", "centralbank.bank.in"]),
        new("Indian Overseas Bank",       "bank", "https://netbanking.iob.bank.in/ibanking/html/index.html",                                                                     ["iob.bank.in"]),
        new("UCO Bank",                   "bank", "https://ebanking.uco.bank.in/",                                                                                               ["uco.bank.in"]),
        new("Bank of Maharashtra",        "bank", "https://www.mahaconnect.bank.in/",                                                                                            ["mahaconnect.bank.in", "bankofmaharashtra.bank.in"]),
        new("Punjab & Sind Bank",         "bank", "https://psbunic.punjabandsind.bank.in/PSB/#/nliLanding",                                                                      ["punjabandsind.bank.in"]),
        new("IDBI Bank",                  "bank", "https://inet.idbi.bank.in/",                                                                                                  ["idbi.bank.in", "idbibank.in", "idbibank.co.in"]),
        // Indian banks, private sector
        new("HDFC Bank",                  "bank", "https://now.hdfc.bank.in/retail-app/",                                                                                        ["hdfc.bank.in", "hdfcbank.com"]),
        new("ICICI Bank",                 "bank", "https://retailnetbanking.icici.bank.in/login-page",                                                                           ["icici.bank.in", "icicibank.com"]),
        new("Axis Bank",                  "bank", "https://omni.axis.bank.in/axisretailbanking/",                                                                                ["axis.bank.in", "axisbank.com", "axisbank.co.in"]),
        new("Kotak Mahindra Bank",        "bank", "https://netbanking.kotak.bank.in/knb2/",                                                                                      ["kotak.bank.in", "kotak.com"]),
        new("IndusInd Bank",              "bank", "https://indusnet.indusind.bank.in/login",                                                                                     ["indusind.bank.in", "indusind.com"]),
        new("Yes Bank",                   "bank", "https://yesonline.yes.bank.in/",                                                                                              ["yes.bank.in", "yesbank.in"]),
        new("IDFC FIRST Bank",            "bank", "https://my.idfcfirst.bank.in/login",                                                                                          ["idfcfirst.bank.in", "idfcfirstbank.com"]),
        new("Federal Bank",               "bank", "https://fednet.federal.bank.in/",                                                                                             ["federal.bank.in", "federalbank.co.in", "fednetbank.com"]),
        new("South Indian Bank",          "bank", "https://sibernet.southindianbank.bank.in/",                                                                                   ["southindianbank.bank.in", "southindianbank.com"]),
        new("Karnataka Bank",             "bank", "https://moneyclick.kbl.bank.in/BankAwayRetail/AuthenticationController?__START_TRAN_FLAG__=Y",                                ["karnatakabank.bank.in", "kbl.bank.in", "ktk.bank.in", "ktkbank.com", "karnatakabank.com"]),
        new("Karur Vysya Bank",           "bank", "https://inb.kvb.bank.in/",                                                                                                    ["kvb.bank.in", "karurvysya.bank.in"]),
        new("City Union Bank",            "bank", "https://online.cub.bank.in/RetailBanking/",                                                                                   ["cub.bank.in", "cityunionbank.bank.in", "cityunionbank.com"]),
        new("RBL Bank",                   "bank", "https://online.rbl.bank.in/corp/AuthenticationController?FORMSGROUP_ID__=AuthenticationFG&__START_TRAN_FLAG__=Y&__FG_BUTTONS__=LOAD&ACTION.LOAD=Y&AuthenticationFG.LOGIN_FLAG=1&BANK_ID=176", ["rbl.bank.in", "rblbank.com"]),
        new("Bandhan Bank",               "bank", "https://netbanking.bandhan.bank.in/",                                                                                         ["bandhan.bank.in", "bandhanbank.com"]),
        new("AU Small Finance Bank",      "bank", "https://netbanking.au.bank.in/drb/",                                                                                          ["au.bank.in", "aubank.in"]),
        new("Equitas Small Finance Bank", "bank", "https://ib.equip.equitas.bank.in/login",                                                                                      ["equitas.bank.in", "equitasbank.com"]),
        new("DBS Bank India (digibank)",  "bank", "https://internet-banking.dbs.bank.in/",                                                                                       ["dbs.bank.in", "dbs.com"]),
        new("Standard Chartered India",   "bank", "https://retail.sc.bank.in/in/nfs/login.htm",                                                                                  ["sc.bank.in", "sc.com"]),
        new("HSBC India",                 "bank", "https://www.hsbc.bank.in/security/",                                                                                          ["hsbc.bank.in", "hsbc.co.in"]),
        new("Airtel Payments Bank",       "bank", "https://www.airtelpayments.bank.in/login",                                                                                    ["airtelpayments.bank.in", "airtel.in"]),

        // UPI and wallets
        new("Paytm",      "upi", "https://paytm.com/",                                            ["paytm.com"]),
        new("Amazon Pay", "upi", "https://www.amazon.in/amazonpay/home",                          ["amazon.in", "amazonpay.in"]),

        // Cards
        new("SBI Card",   "card", "https://www.sbicard.com/en/personal/login.page",              ["sbicard.com"]),

        // Tax and government
        new("Income Tax e-Filing",        "gov", "https://eportal.incometax.gov.in/iec/foservices/#/login", ["incometax.gov.in", "incometaxindia.gov.in"]),
        new("GST Portal",                 "gov", "https://services.gst.gov.in/services/login",              ["gst.gov.in"]),
        new("EPFO Member Portal",         "gov", "https://unifiedportal-mem.epfindia.gov.in/memberinterface/", ["epfindia.gov.in", "epfo.gov.in"]),
        new("Aadhaar (UIDAI)",            "gov", "https://myaadhaar.uidai.gov.in/",                         ["uidai.gov.in"]),
        new("PAN - Protean (NSDL)",       "gov", "https://onlineservices.proteantech.in/paam/endUserRegisterContact.html", ["proteantech.in", "protean-tinpan.com"]),
        new("PAN - UTIITSL",              "gov", "https://www.pan.utiitsl.com/PAN/",                        ["utiitsl.com"]),
        new("TRACES (TDS)",               "gov", "https://www.tdscpc.gov.in/app/login.xhtml",               ["tdscpc.gov.in"]),

        // Investing
        new("Zerodha Kite",               "invest", "https://kite.zerodha.com/",                            ["zerodha.com"]),
        new("Groww",                      "invest", "https://groww.in/login",                               ["groww.in"]),
        new("CDSL Easi / Easiest",        "invest", "https://web.cdslindia.com/myeasitoken/home/login",     ["cdslindia.com"]),
        new("NSDL IDeAS / SPEED-e",       "invest", "https://eservices.nsdl.com/",                          ["nsdl.com", "nsdl.co.in"]),
        new("CAMS (myCAMS)",              "invest", "https://mycams.camsonline.com/",                       ["camsonline.com"]),
        new("KFintech Investor",          "invest", "https://mfs.kfintech.com/investor/",                   ["kfintech.com"]),
        new("MF Central",                 "invest", "https://app.mfcentral.com/investor/signin",            ["mfcentral.com"]),

        // International banks
        new("Chase",                      "intl", "https://secure.chase.com/",                                                        ["chase.com"]),
        new("Bank of America",            "intl", "https://secure.bankofamerica.com/login/sign-in/signOnV2Screen.go",                 ["bankofamerica.com"]),
        new("Wells Fargo",                "intl", "https://connect.secure.wellsfargo.com/auth/login/present?origin=cob&LOB=CONS",    ["wellsfargo.com"]),
        new("Citi",                       "intl", "https://www.citi.com/",                                                            ["citi.com", "citibank.com"]),
        new("Capital One",                "intl", "https://verified.capitalone.com/auth/signin",                                      ["capitalone.com"]),
        new("HSBC UK",                    "intl", "https://www.hsbc.co.uk/online/dashboard/",                                         ["hsbc.co.uk"]),
        new("Barclays",                   "intl", "https://bank.barclays.co.uk/olb/authlogin/loginAppContainer.do",                   ["barclays.co.uk"]),
        new("Lloyds Bank",                "intl", "https://online.lloydsbank.co.uk/personal/logon/login.jsp",                         ["lloydsbank.co.uk", "lloydsbank.com"]),
        new("NatWest",                    "intl", "https://www.onlinebanking.natwest.com/Default.aspx",                               ["natwest.com"]),
        new("PayPal",                     "intl", "https://www.paypal.com/signin",                                                    ["paypal.com"]),
        new("Wise",                       "intl", "https://wise.com/login",                                                           ["wise.com"]),
    ];

    /// <summary>
    /// Payment gateways (UPI, 3-D Secure, payment processors) that a bank payment passes through.
    /// These are registered domains other than the bank's own, so they are listed separately.
    /// </summary>
    public static readonly string[] PaymentFlowDomains =
    [
        // Payment processors
        "razorpay.com", "rzp.io",
        "payu.in",
        "ccavenue.com",
        "billdesk.com",
        "paytmpayments.com", "paytm.in",
        "cashfree.com",
        "juspay.in", "juspay.io",

        // UPI / NPCI
        "npci.org.in", "bhimupi.org.in", "phonepe.com", "wibmo.com",

        // 3-D Secure
        "enstage-sas.com", "enstage.com", "arcot.com", "fssnet.co.in",
    ];

    /// <summary>
    /// Single settings key shared by Custom, AddCustom and RemoveCustom; if it is renamed, lists
    /// already saved under the old key are no longer read by any of them.
    /// </summary>
    private const string CustomKey = "safepay.custom";

    /// <summary>
    /// Sites the user added themselves, kept in settings rather than shipped with the app.
    /// </summary>
    public static IReadOnlyList<string> Custom
        => Settings.Get<List<string>>(CustomKey, []);

    /// <summary>
    /// Stores the host exactly as passed, with no trimming or lower-casing, and with no check that
    /// it parses as a hostname. IsCustom later compares against these stored strings verbatim apart
    /// from case.
    /// </summary>
    public static void AddCustom(string host)
    {
        // Reads the stored list fresh rather than going through Custom, so the add builds on what
        // is currently saved and gets a mutable List to change.
        var list = Settings.Get<List<string>>(CustomKey, []);
        // Duplicates are judged case-insensitively: with "example.org" already stored, adding
        // "Example.ORG" changes nothing.
        if (list.Contains(host, StringComparer.OrdinalIgnoreCase))
        {
            // Returning here skips the Settings.Set call, so a duplicate add writes nothing.
            return;
        }
        // New hosts go to the end, so the list keeps the order in which the user added them.
        list.Add(host);
        // The whole list is written back under CustomKey; until this call the addition exists only
        // in the local copy.
        Settings.Set(CustomKey, list);
    }

    /// <summary>
    /// Removes every stored spelling of the host, not only the first. With ["a.com", "A.com"]
    /// stored, removing "a.com" leaves an empty list.
    /// </summary>
    public static void RemoveCustom(string host)
    {
        // Same fresh read as in AddCustom, so the removal works on the current saved list.
        var list = Settings.Get<List<string>>(CustomKey, []);
        // RemoveAll returns how many entries it dropped; a count of 0 means the host was not
        // stored, in any letter case.
        if (list.RemoveAll(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            // Writing only after something was removed means a call for an unknown host leaves
            // Settings unchanged.
            Settings.Set(CustomKey, list);
        }
    }

    /// <summary>True when <paramref name="host"/> is the domain or a subdomain of it.</summary>
    public static bool Under(string host, string domain)
        => string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>The SafePay entry this hostname belongs to, or null if it is not one of ours.</summary>
    public static SafeSite? SiteFor(string host)
        => All.FirstOrDefault(s => s.Domains.Any(d => Under(host, d)));

    /// <summary>
    /// Uses the same suffix rule as SiteFor, so "api.razorpay.com" and "razorpay.com" return true,
    /// while "razorpay.com-pay.net" and "myrazorpay.com" return false. These gateway hosts never
    /// produce a SafeSite entry.
    /// </summary>
    public static bool IsPaymentFlow(string host)
        => PaymentFlowDomains.Any(d => Under(host, d));

    public static bool IsCustom(string host)
        => Custom.Any(c => string.Equals(c, host, StringComparison.OrdinalIgnoreCase));
}
