/*
 * Keeps the seller details and terms printed on lifetime licence agreements, builds the agreement
 * data for one key licence, and e-mails a PDF of it that the caller renders. Settings live as
 * key/value rows in PlatformSettings, each key starting with the shared prefix. Reads fall back to
 * built-in values wherever a row is missing or blank. Saving writes every key, then re-reads
 * through GetSettingsAsync so the caller gets back what the document will actually use. GetAsync
 * totals a licence's verified, unrefunded payments and embeds the settings. EmailAsync runs
 * GetAsync first, so it applies the same checks before it validates and attaches the PDF.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The terms printed on every lifetime licence agreement, by language. Editable, so a
/// price or policy change doesn't need a new build.</summary>
public sealed class LifetimeAgreementService(AppDbContext db, IEmailSender email)
    : ILifetimeAgreementService
{
    /// <summary>
    /// Both the read and the save filter rows by this prefix, so a stored key looks like
    /// "agreement.company".
    /// </summary>
    private const string Prefix = "agreement.";
    /// <summary>
    /// This limits the decoded PDF bytes in EmailAsync, not the length of the Base64 text.
    /// </summary>
    private const int MaxPdfBytes = 3500000;

    /// <summary>
    /// The {plan}, {computers}, {phones} and {company} placeholders stay as literal text here,
    /// because no substitution happens in this class. Same() compares posted terms against this
    /// text after normalising to \n, so it has to keep \n line breaks.
    /// </summary>
    public const string DefaultTermsEn =
        "This is a lifetime licence: use Bisnesy with the features of the {plan} plan on {computers} computer(s) and {phones} phone(s), with no monthly fee.\n" +
        "Software updates for this edition are free for life.\n" +
        "One year of free customer support (phone and WhatsApp) from the date of this invoice.\n" +
        "Your data is kept on your own device, with automatic and manual backups; backups can also be uploaded to your own Google Drive.\n" +
        "Cloud sync (web sign-in, and syncing between devices) is a separate yearly add-on. Without it, data stays only on your devices and keeping backups is your responsibility.\n" +
        "The licence is for the buyer's business and may not be resold or shared. A device can be replaced by deactivating the old one first.\n" +
        "Refund guarantee: within 30 days of the verified payment, tell us the software is not working for you and the payment is refunded in full, no questions asked; the key is then switched off on every device. After 30 days the licence is not refundable.\n" +
        "The buyer is responsible for the correctness of the data they enter and for keeping the computer, Windows and power supply in working order.\n" +
        "{company} is not liable for indirect losses (lost profit or business) arising from use of the software; its liability is limited to the amount paid for this licence.\n" +
        "This agreement is governed by the laws of Bangladesh; any dispute is first settled by discussion, then in the courts of Dhaka.";

    /// <summary>
    /// This is the Bengali counterpart of the English default, with the same placeholders and the
    /// same role in Same().
    /// </summary>
    public const string DefaultTermsBn =
        "এটি লাইফটাইম লাইসেন্স: {plan} প্ল্যানের ফিচারসহ {computers}টি কম্পিউটার ও {phones}টি ফোনে বিজনেসি ব্যবহার করবেন, কোনো মাসিক ফি নেই।\n" +
        "এই সংস্করণের সফটওয়্যার আপডেট আজীবন ফ্রি।\n" +
        "এই ইনভয়েসের তারিখ থেকে এক বছর ফ্রি কাস্টমার সাপোর্ট (ফোন ও হোয়াটসঅ্যাপ)।\n" +
        "আপনার ডেটা আপনার নিজের ডিভাইসে থাকে, স্বয়ংক্রিয় ও ম্যানুয়াল ব্যাকআপসহ; ব্যাকআপ নিজের গুগল ড্রাইভেও রাখা যায়।\n" +
        "ক্লাউড সিঙ্ক (ওয়েবে লগইন ও ডিভাইসের মধ্যে সিঙ্ক) আলাদা বাৎসরিক অ্যাড-অন। এটি না নিলে ডেটা শুধু আপনার ডিভাইসেই থাকবে এবং ব্যাকআপ রাখার দায়িত্ব আপনার।\n" +
        "লাইসেন্সটি ক্রেতার ব্যবসার জন্য; পুনরায় বিক্রি বা শেয়ার করা যাবে না। পুরোনো ডিভাইস নিষ্ক্রিয় করে নতুন ডিভাইসে চালানো যাবে।\n" +
        "টাকা ফেরতের নিশ্চয়তা: পেমেন্ট যাচাইয়ের ৩০ দিনের মধ্যে সফটওয়্যারটি আপনার কাজে না লাগলে জানালেই কোনো প্রশ্ন ছাড়া পুরো টাকা ফেরত; তখন সব ডিভাইসে লাইসেন্সটি বন্ধ হয়ে যাবে। ৩০ দিনের পর লাইসেন্সের টাকা ফেরত হয় না।\n" +
        "এন্ট্রি করা তথ্যের সঠিকতা এবং কম্পিউটার, উইন্ডোজ ও বিদ্যুৎ সংযোগ সচল রাখার দায়িত্ব ক্রেতার।\n" +
        "সফটওয়্যার ব্যবহারের ফলে পরোক্ষ ক্ষতির (লাভ বা ব্যবসা হারানো) দায় {company}-এর নয়; দায় এই লাইসেন্সের পরিশোধিত টাকা পর্যন্ত সীমিত।\n" +
        "এই চুক্তি বাংলাদেশের আইন অনুযায়ী চলবে; কোনো বিরোধ প্রথমে আলোচনায়, না হলে ঢাকার আদালতে মীমাংসা হবে।";

    public async Task<LifetimeAgreementSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        // A single untracked query loads every prefixed row into a dictionary keyed by the full
        // key.
        var rows = await db.PlatformSettings.AsNoTracking()
            .Where(s => s.Key.StartsWith(Prefix))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A missing, empty or whitespace value counts as null, so the fallbacks below apply to
        // fields the save step cleared.
        string? Get(string k) => rows.TryGetValue(Prefix + k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        // Only "1" reads as true and any other non-blank value reads as false, while an absent row
        // gives the fallback. So showSignature and autoEmail start out true.
        bool GetBool(string k, bool fallback) => Get(k) is { } v ? v == "1" : fallback;

        // Only the company name, website and the two term texts have fallbacks. The other fields
        // stay null when unset.
        return new LifetimeAgreementSettingsDto(
            Get("company") ?? "BravoNex",
            Get("address"), Get("phone"), Get("email"),
            Get("website") ?? "product-site.example",
            Get("logo"), Get("signatory"), Get("signatoryTitle"), Get("signature"),
            GetBool("showSignature", true),
            Get("termsEn") ?? DefaultTermsEn, Get("termsBn") ?? DefaultTermsBn,
            GetBool("autoEmail", true));
    }

    public async Task<Result<LifetimeAgreementSettingsDto>> SaveSettingsAsync(
        LifetimeAgreementSettingsDto input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.CompanyName))
            return Error.Validation("Enter the company name.");
        // The 3800 limit is checked against the untrimmed input, and null counts as length 0.
        if ((input.TermsEn?.Length ?? 0) > 3800 || (input.TermsBn?.Length ?? 0) > 3800)
            return Error.Validation("The terms are too long.");
        // The only requirement is an '@'. An empty string skips the check and Clean later stores
        // it as null.
        if (input.Email is { Length: > 0 } mail && !mail.Contains('@'))
            return Error.Validation("Enter a valid e-mail.");

        // A pasted URL can end up inside the <img>/Content-ID of every outgoing e-mail,
        // so the logo/signature have to be this app's own files (what the upload returns).
        foreach (var u in (string?[])[input.LogoUrl, input.SignatureUrl])
        {
            if (u is { Length: > 0 } t && !(t.StartsWith("/") && !t.StartsWith("//") && !t.StartsWith("/\\")
                || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return Error.Validation("Upload the image instead of pasting a link.");
        }

        // Every key is written on each save, so a blank field is stored as null and the stored
        // value is cleared. Over-long text is cut by Clean rather than rejected.
        var values = new Dictionary<string, string?>
        {
            ["company"] = Clean(input.CompanyName, 120),
            ["address"] = Clean(input.Address, 300),
            ["phone"] = Clean(input.Phone, 40),
            ["email"] = Clean(input.Email, 120),
            ["website"] = Clean(input.Website, 120),
            ["logo"] = Clean(input.LogoUrl, 500),
            ["signatory"] = Clean(input.SignatoryName, 120),
            ["signatoryTitle"] = Clean(input.SignatoryTitle, 80),
            ["signature"] = Clean(input.SignatureUrl, 500),
            ["showSignature"] = input.ShowSignature ? "1" : "0",
            // Terms equal to the built-in text are stored as "unset" so a future
            // improvement to the default still reaches this deployment.
            ["termsEn"] = Same(input.TermsEn, DefaultTermsEn) ? null : input.TermsEn?.Trim(),
            ["termsBn"] = Same(input.TermsBn, DefaultTermsBn) ? null : input.TermsBn?.Trim(),
            ["autoEmail"] = input.AutoEmail ? "1" : "0",
        };

        // These rows are tracked, so setting existing.Value below is saved by SaveChangesAsync.
        var rows = await db.PlatformSettings.Where(s => s.Key.StartsWith(Prefix)).ToListAsync(ct);
        foreach (var (key, value) in values)
        {
            var k = Prefix + key;
            var existing = rows.FirstOrDefault(s => s.Key == k);
            // The first save inserts all 13 keys, and later saves update them in place.
            if (existing is null)
                db.PlatformSettings.Add(new PlatformSetting { Key = k, Value = value });
            else
                existing.Value = value;
        }
        // One SaveChanges call commits all the inserts and updates together.
        await db.SaveChangesAsync(ct);
        return Result.Success(await GetSettingsAsync(ct));
    }

    /// <summary>
    /// Clean turns blank input into null, then trims and cuts to max characters. For example, "
    /// Acme  " with max 3 becomes "Acm".
    /// </summary>
    private static string? Clean(string? v, int max)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim();
        return t.Length > max ? t[..max] : t;
    }
    /// <summary>Two texts are the same when they differ only in line endings — the
    /// settings page posts textareas with \r\n, which would otherwise pin a copy of the
    /// default forever and stop a wording improvement from reaching the deployment.</summary>
    private static bool Same(string? a, string b) =>
        string.IsNullOrWhiteSpace(a) || a.Trim().ReplaceLineEndings("\n") == b;

    public async Task<Result<LifetimeAgreementDto>> GetAsync(Guid licenseId, CancellationToken ct)
    {
        var license = await db.DesktopLicenses.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == licenseId, ct);
        // Only key-kind licences have an agreement.
        if (license is null || license.Kind != DesktopLicenseKind.Key)
            return Error.NotFound("Lifetime key not found.");
        // A licence counts as revoked if either its status or its revocation timestamp says so.
        if (license.Status == DesktopLicenseStatus.Revoked || license.RevokedAtUtc is not null)
            return Error.Conflict("This key was revoked (refunded or cancelled), so it has no agreement.");

        // This query is not run here. It is used as a subquery in the next query and lists the
        // payment ids that refund rows point to.
        var refunded = db.DesktopLicensePayments.AsNoTracking()
            .Where(r => r.LicenseId == licenseId && r.Purpose == DesktopPaymentPurpose.Refund
                        && r.RefundsPaymentId != null)
            .Select(r => r.RefundsPaymentId!.Value);
        // These are verified Purchase or Other payments that no refund points to, oldest
        // submission first.
        var paid = await db.DesktopLicensePayments.AsNoTracking()
            .Where(p => p.LicenseId == licenseId && p.Status == PaymentVerificationStatus.Verified
                        && (p.Purpose == DesktopPaymentPurpose.Purchase
                            || p.Purpose == DesktopPaymentPurpose.Other)
                        && !refunded.Contains(p.Id))
            .OrderBy(p => p.SubmittedAtUtc)
            .ToListAsync(ct);
        // The earliest purchase is chosen, or else the earliest other payment. It supplies the
        // method, reference, discount label and complimentary flag, and it can be null.
        var pay = paid.FirstOrDefault(p => p.Purpose == DesktopPaymentPurpose.Purchase)
                  ?? paid.FirstOrDefault();
        var plan = await db.Plans.AsNoTracking().Where(p => p.Code == license.PlanCode)
            .Select(p => p.Name).FirstOrDefaultAsync(ct) ?? license.PlanCode;
        // The totals cover every paid row, not just the chosen one. For example, 900 with a 100
        // discount plus 500 with no discount gives amount 1400 and discount 100, so the gross
        // passed below is 1500.
        decimal amount = paid.Sum(p => p.Amount), discount = paid.Sum(p => p.DiscountAmount);
        // If there is no chosen payment or it has no review time, the licence creation time is
        // used.
        var paidAt = pay?.ReviewedAtUtc ?? license.CreatedAtUtc;
        // The date is taken at a fixed +06:00 offset, so a review at 20:00 UTC lands on the next
        // day in the number. A key hint "ab-12" becomes "AB12".
        var docNo =
            $"LT-{paidAt.ToOffset(TimeSpan.FromHours(6)):yyMMdd}-{license.KeyHint.Replace("-", "").ToUpperInvariant()}";
        // The amounts are passed in the order gross (amount plus discount), discount, then net
        // amount.
        return Result.Success(new LifetimeAgreementDto(
            license.Id, docNo, paidAt, license.CustomerName, license.CustomerPhone,
            license.CustomerEmail, license.OrderRef,
            license.PlanCode, plan,
            DesktopProducts.Of(license.MaxDevices, license.MaxMobileDevices),
            license.MaxDevices, license.MaxMobileDevices, license.Entitlements,
            license.CloudServicesUntilUtc, license.KeyHint, amount + discount, discount,
            pay?.DiscountLabel, amount, pay?.MethodLabel, pay?.Reference,
            pay?.IsComplimentary == true, await GetSettingsAsync(ct)));
    }

    public async Task<Result> EmailAsync(Guid licenseId, EmailLifetimeAgreementInput input, CancellationToken ct)
    {
        // Rebuilding the document applies the not-found and revoked checks before anything is
        // sent.
        var doc = await GetAsync(licenseId, ct);
        if (doc.IsFailure) return Result.Failure(doc.Error);
        var d = doc.Value!;
        // A payment that nets to zero or less is refused unless it is marked complimentary.
        if (d.Amount <= 0 && !d.Complimentary)
            return Result.Failure(Error.Conflict("No verified payment is recorded for this key yet, so the invoice can't be sent."));

        // A typed recipient overrides the customer's stored e-mail, and the address is trimmed.
        var to = (string.IsNullOrWhiteSpace(input.To) ? d.CustomerEmail : input.To)?.Trim();
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@') || to.Length > 200)
            return Result.Failure(Error.Validation("This customer has no e-mail. Type one to send it to."));
        byte[] pdf;
        // A null value becomes "", which decodes to an empty array and is then rejected by the
        // length check.
        try { pdf = Convert.FromBase64String(input.PdfBase64 ?? ""); }
        catch (FormatException) { return Result.Failure(Error.Validation("The PDF could not be read.")); }
        if (pdf.Length == 0 || pdf.Length > MaxPdfBytes)
            return Result.Failure(Error.Validation("The PDF is empty or too large."));
        // This checks for the "%PDF" header and at least five bytes.
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F')
            return Result.Failure(Error.Validation("That file is not a PDF."));

        // Any locale other than exactly "bn", including null, gets English.
        var en = input.Locale != "bn";
        // The names are HTML-encoded because they are inserted into the HTML body.
        var customer = System.Net.WebUtility.HtmlEncode(d.CustomerName);
        var shop = System.Net.WebUtility.HtmlEncode(d.Seller.CompanyName);
        var subject = en
            ? $"Your Bisnesy Lifetime licence — invoice & agreement {d.DocumentNumber}"
            : $"বিজনেসি লাইফটাইম লাইসেন্স — ইনভয়েস ও চুক্তিপত্র {d.DocumentNumber}";
        var html = en
            ? $"<p>Dear {customer},</p><p>Thank you for buying Bisnesy Lifetime. Your invoice and agreement ({d.DocumentNumber}) is attached; please keep it safe.</p><p>We are here if you need anything.</p><p>— {shop}</p>"
            : $"<p>প্রিয় {customer},</p><p>বিজনেসি লাইফটাইম লাইসেন্স কেনার জন্য ধন্যবাদ। আপনার ইনভয়েস ও চুক্তিপত্র ({d.DocumentNumber}) সংযুক্ত করা হলো। যত্ন করে রেখে দিন।</p><p>যেকোনো প্রয়োজনে আমাদের জানাবেন।</p><p>— {shop}</p>";
        // The scope lasts until the method returns, so it covers the send below.
        using var _ = EmailLogScope.Begin(EmailLogSource.Other, "LifetimeAgreement");
        // Reply-To is set only when a seller e-mail is configured, and the attachment is named
        // after the document number.
        var ok = await email.SendAsync(new EmailMessage
        {
            To = new EmailAddress(to, d.CustomerName),
            Subject = subject,
            HtmlBody = html,
            ReplyTo = d.Seller.Email is { } re ? new EmailAddress(re, d.Seller.CompanyName) : null,
            Attachments = [new EmailAttachment($"{d.DocumentNumber}.pdf", "application/pdf", pdf)],
        }, ct);
        // A false result from the sender becomes a conflict error that asks the user to retry.
        return ok ? Result.Success() : Result.Failure(
            Error.Conflict("The e-mail could not be sent right now. Try again in a minute."));
    }
}
