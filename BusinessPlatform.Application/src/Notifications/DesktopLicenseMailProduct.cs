using System.Buffers;
using System.Globalization;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// One product a customer bought, as it reads in the delivery email — “1 computer
/// and 1 phone”.
/// </summary>
public sealed record DesktopLicenseMailProduct(string ProductName, int Computers, int Phones)
{
    /// <summary>“1 computer and 1 phone” — the seats the licence keys cover.</summary>
    public string Seats(bool bangla) => bangla
        ? OfBangla([(Computers, "টি কম্পিউটার"), (Phones, "টি ফোন")])
        : Seats();

    /// <summary>Which desktop build(s) to point the customer at next.</summary>
    public string CallToAction(bool bangla) => bangla
        ? Pick("উইন্ডোজ ও অ্যান্ড্রয়েডের Cytanex নামান",
            "Cytanex অ্যান্ড্রয়েড অ্যাপ নিন",
            "উইন্ডোজের Cytanex নামান")
        : CallToAction();

    public string CallToAction() => Pick("Download Cytanex for Windows & Android",
        "Get the Cytanex Android app", "Download Cytanex for Windows");

    /// <summary>
    /// Phones decide first: any phone picks Android or both, and zero phones always gives the
    /// Windows wording, even with zero computers.
    /// </summary>
    private string Pick(string both, string phonesOnly, string windows) =>
        Phones > 0 ? (Computers > 0 ? both : phonesOnly) : windows;

    /// <summary>
    /// Joins whichever seat kinds are present with Bangla “ও”. Each count is written
    /// in Bengali digits ahead of the caller's suffix (“১টি কম্পিউটার”).
    /// </summary>
    private static string OfBangla((int Count, string Suffix)[] parts)
    {
        var used = parts.Where(p => p.Count > 0).Select(p => BanglaDigits.Of(p.Count) + p.Suffix).ToList();
        // The trailing "ে" is the locative ending after the last seat; with no seats it falls back
        // to "আপনার ডিভাইসে".
        return used.Count > 0 ? string.Join(" ও ", used) + "ে" : "আপনার ডিভাইসে";
    }

    // Counts with the English plural, built from the seat kinds actually present.
    public string Seats() => Of([(Computers, s => s == 1 ? "computer" : "computers"),
        (Phones, s => s == 1 ? "phone" : "phones")]);

    private static string Of((int Count, Func<int, string> Word)[] parts)
    {
        // Zero or negative counts are dropped, so 1 computer and 0 phones reads "1 computer".
        var used = parts.Where(p => p.Count > 0).Select(p => $"{p.Count} {p.Word(p.Count)}").ToList();
        return used.Count > 0 ? string.Join(" and ", used) : "your devices";
    }
}

/// <summary>
/// ASCII digits to Bengali (০-৯).
/// </summary>
public static class BanglaDigits
{
    /// <summary>
    /// Null becomes an empty string; numbers are formatted invariantly so only ASCII digits reach
    /// the mapping.
    /// </summary>
    public static string Of(object? value) =>
        Of(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Maps each ASCII digit by offset from '০', so "12" becomes "১২"; length is unchanged and
    /// every other character is copied as is.
    /// </summary>
    public static string Of(string text) => string.Create(text.Length, text, static (span, src) =>
    {
        for (var i = 0; i < src.Length; i++)
            span[i] = src[i] is >= '0' and <= '9' ? (char)('০' + (src[i] - '0')) : src[i];
    });
}
