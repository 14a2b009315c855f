/*
 * Reads and writes per-business settings kept as key/value rows, where every value is a string.
 * Navigation and print updates are partial: each supplied field is coerced or whitelisted, then
 * staged through SetAsync, and nothing is stored until the single SaveChangesAsync at the end of
 * the update. Readers go the other way, turning stored strings back into typed values with static
 * helpers that fall back to a default when a value is missing or malformed. Hidden routes pass
 * through the same Normalize and unhidable filter on both write and read.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Per-tenant key/value settings stored as <see cref="BusinessSetting"/> rows.
/// </summary>
public sealed partial class SettingsService : ISettingsService
{
    /// <summary>
    /// SetAsync only stages changes on this context, so every public update has to finish with
    /// SaveChangesAsync on it.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IEntitlementService _entitlements;
    private readonly ICurrentUser _currentUser;

    /// <summary>
    /// Uses the months:interest format that ParseEmiPlans reads, so it parses to the plans (3, 0),
    /// (6, 5) and (12, 10).
    /// </summary>
    private const string DefaultEmiPlans = "3:0;6:5;12:10";
    public const int DefaultMaxReturnDays = 15;

    public SettingsService(AppDbContext db, IEntitlementService entitlements, ICurrentUser currentUser)
    {
        _db = db; _entitlements = entitlements; _currentUser = currentUser;
    }

    // Current feature toggles plus whether the caller owns the business.
    private async Task<(bool MembershipEnabled, bool EmiEnabled, bool ProfitEnabled, bool IsOwner)> CurrentAsync(CancellationToken ct)
    {
        // Reads the settings DTO first, then loads the current business without tracking purely
        // for the owner check. EnableEmi and ShowPosProfit are compared with true, so a null value
        // counts as off.
        var dto = await GetAsync(ct);
        var me = await _db.Businesses.AsNoTracking().FirstOrDefaultAsync(b => b.Id == _db.CurrentBusinessId, ct);
        return (dto.EnableMembership, dto.EnableEmi == true,
            dto.ShowPosProfit == true, IsOwner(me));
    }

    /// <summary>
    /// An unset caller id is rejected before the comparison, so it can never match a business whose
    /// OwnerUserId is also empty.
    /// </summary>
    private bool IsOwner(Business? business)
        => business is not null && _currentUser.UserId != Guid.Empty
           && business.OwnerUserId == _currentUser.UserId;

    /// <summary>
    /// These routes are dropped both when saving and when parsing, so a stored row that lists them
    /// still leaves them visible.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> UnhidableRoutes =
        new(System.StringComparer.OrdinalIgnoreCase) { "/dashboard", "/settings" };

    /// <summary>
    /// The limit is checked after invalid entries, unhidable routes and duplicates are removed, so
    /// none of those count toward it.
    /// </summary>
    private const int MaxHiddenRoutes = 200;

    public async Task<NavigationSettingsDto> GetNavigationAsync(CancellationToken ct)
    {
        // Looks up the row by key alone. When there is none, csv is null and ParseHiddenRoutes
        // returns an empty list.
        var csv = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == "nav.hidden").Select(s => s.Value).FirstOrDefaultAsync(ct);
        return new NavigationSettingsDto(ParseHiddenRoutes(csv));
    }

    public async Task<Result<NavigationSettingsDto>> UpdateNavigationAsync(NavigationSettingsDto input, CancellationToken ct)
    {
        // A null list is treated as empty, which clears every hidden route. The seen set is
        // case-insensitive, so "/Sales" and "/sales" collapse to whichever came first. Invalid
        // entries are skipped silently rather than failing the request.
        var clean = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var raw in input.HiddenRoutes ?? System.Array.Empty<string>())
        {
            var route = Normalize(raw);
            if (route is null || UnhidableRoutes.Contains(route)) continue;
            if (seen.Add(route)) clean.Add(route);
        }

        // Returns before anything is staged, so a rejected update leaves the stored value
        // unchanged.
        if (clean.Count > MaxHiddenRoutes)
            return Error.Validation("Too many hidden menu entries.");

        // An ordinal sort makes the stored string identical for the same set in any input order.
        // An empty list is stored as an empty string.
        clean.Sort(System.StringComparer.Ordinal);
        await SetAsync("nav.hidden", string.Join(',', clean), ct);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new NavigationSettingsDto(clean));
    }

    /// <summary>CSV → canonical routes: trimmed and normalised, dashboard/settings never.</summary>
    internal static IReadOnlyList<string> ParseHiddenRoutes(string? csv)
    {
        // No de-duplication happens here. The parser relies on writes having stored distinct
        // routes and reapplies only validation and the unhidable filter.
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
        var clean = new System.Collections.Generic.List<string>();
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var route = Normalize(part);
            if (route is not null && !UnhidableRoutes.Contains(route)) clean.Add(route);
        }
        return clean;
    }

    /// <summary>
    /// A menu entry is its href path: "/" plus [A-Za-z0-9/_-]; no query, fragment or dots, so no
    /// traversal or injection sneaks through. Trailing slash dropped (same destination).
    /// </summary>
    private static string? Normalize(string? raw)
    {
        // Example: " /sales/ " gives "/sales", while "/" stays "/" because of the length-1 case.
        // "/a?b", "sales" and anything over 100 characters after trimming give null. Only ASCII
        // letters and digits pass, so accented letters are rejected.
        var r = raw?.Trim();
        if (string.IsNullOrEmpty(r) || r.Length > 100 || r[0] != '/') return null;
        foreach (var ch in r)
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '/' || ch == '-' || ch == '_')) return null;
        return r.Length == 1 ? r : r.TrimEnd('/');
    }

    /// <summary>
    /// Queries the database with tracking, so assigning Value on an existing row marks it modified,
    /// and a new key adds a row. Neither reaches storage until the caller saves.
    /// </summary>
    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        var row = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is null) _db.BusinessSettings.Add(new BusinessSetting { Key = key, Value = value });
        else row.Value = value;
    }

    /// <summary>
    /// Example: caps 0101 with flag 0010 on gives 0111, and with flag 0100 off gives 0001. This
    /// also works for multi-bit flags.
    /// </summary>
    private static BusinessCapabilities WithFlag(BusinessCapabilities caps, BusinessCapabilities flag, bool on)
        => on ? (caps | flag) : (caps & ~flag);

    /// <summary>
    /// &amp;&amp; binds tighter than ?:, so both the lookup and the parse must succeed.
    /// bool.TryParse accepts "true" and "false" in any case, and anything else yields the fallback.
    /// </summary>
    private static bool Bool(System.Collections.Generic.IReadOnlyDictionary<string, string> bag, string key, bool fallback)
        => bag.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// A stored number that parses but matches no defined CreditLimitPolicy member also falls back
    /// to Warn, as does non-numeric text.
    /// </summary>
    private static CreditLimitPolicy ParseCreditPolicy(string raw)
        => int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) && Enum.IsDefined((CreditLimitPolicy)n)
            ? (CreditLimitPolicy)n
            : CreditLimitPolicy.Warn;

    /// <summary>
    /// Uses the invariant culture with NumberStyles.Integer, so "42" parses, but "1,000" and "4.5"
    /// fall back.
    /// </summary>
    private static int Int(System.Collections.Generic.IReadOnlyDictionary<string, string> bag, string key, int fallback)
        => bag.TryGetValue(key, out var v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : fallback;

    /// <summary>
    /// Example: " INV- " gives "INV" and "SO - -" gives "SO". Whitespace-only input gives the
    /// fallback.
    /// </summary>
    private static string Prefix(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().TrimEnd('-', ' ');

    /// <summary>
    /// Example: -3 and 0 give 0, 30 stays 30, and 5000 is capped at 3650.
    /// </summary>
    internal static int ClampReturnDays(int days) => days <= 0 ? 0 : Math.Min(days, 3650);

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts thousands separators and exponents, so
    /// "1,234.5" reads as 1234.5.
    /// </summary>
    private static decimal Dec(System.Collections.Generic.IReadOnlyDictionary<string, string> bag, string key, decimal fallback)
        => bag.TryGetValue(key, out var v) && decimal.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;

    /// <summary>
    /// Whitespace-only counts as missing. A value that is present is returned untrimmed.
    /// </summary>
    private static string? Str(System.Collections.Generic.IReadOnlyDictionary<string, string> bag, string key, string? fallback)
        => bag.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

    // emi.plans: a single string like "3:0;6:5;12:10" — months:interest%, semicolon-separated.
    private static IReadOnlyList<EmiPlanDto> ParseEmiPlans(string raw)
    {
        var list = new System.Collections.Generic.List<EmiPlanDto>();
        // Example: "12:10; 3:0;bad;6:5" gives (3, 0), (6, 5), (12, 10). Segments that do not split
        // into exactly two parseable pieces are skipped, and duplicate month counts are kept.
        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = part.Split(':');
            if (pieces.Length == 2
                && int.TryParse(pieces[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var months)
                && decimal.TryParse(pieces[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var interest))
            {
                list.Add(new EmiPlanDto(months, interest));
            }
        }
        // OrderBy is stable, so plans with equal months keep their stored order.
        return list.OrderBy(p => p.Months).ToList();
    }

    // delivery.fleet: trimmed, length-capped, duplicate number plates (case-insensitive) and
    // empty rows dropped, capped so a crafted payload can't bloat the settings row.
    private static readonly System.Text.Json.JsonSerializerOptions FleetJson = new(JsonSerializerDefaults.Web);

    private static IReadOnlyList<DeliveryVehicle> ParseFleet(string? raw)
    {
        // Blank input and a JSON "null" both become an empty fleet. Malformed JSON is caught and
        // also yields an empty fleet, but only JsonException is caught.
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<DeliveryVehicle>();
        try { return CleanFleet(JsonSerializer.Deserialize<List<DeliveryVehicle>>(raw, FleetJson) ?? new List<DeliveryVehicle>()); }
        catch (JsonException) { return Array.Empty<DeliveryVehicle>(); }
    }

    /// <summary>
    /// Each field is sanitized first. A blank vehicle number becomes "" and that row is dropped.
    /// GroupBy keeps the first row per plate case-insensitively, so "AB-1" and "ab-1 " leave one
    /// vehicle, and at most 40 distinct vehicles survive.
    /// </summary>
    private static List<DeliveryVehicle> CleanFleet(IEnumerable<DeliveryVehicle> fleet)
        => fleet.Select(v => new DeliveryVehicle(Sanitize(v.VehicleNo, 60) ?? "", Sanitize(v.DriverName, 80), Sanitize(v.DriverPhone, 30), Sanitize(v.Carrier, 80)))
                .Where(v => v.VehicleNo.Length > 0).GroupBy(v => v.VehicleNo, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Take(40).ToList();

    /// <summary>
    /// Blank input gives null. Otherwise the value is trimmed and cut to max characters, so "
    /// ABCDEFG " with max 3 gives "ABC".
    /// </summary>
    internal static string? Sanitize(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];

    /// <summary>
    /// OneOf lowercases its input before matching, so entries in these lists must be lowercase to
    /// be reachable.
    /// </summary>
    private static string[] LabelSizes { get; } = { "roll-100x150", "roll-100x100", "roll-75x100", "roll-75x50", "a6", "a4-4", "a4-6", "a4-8", "a4-10" };
    private static string[] LabelStyles { get; } = { "standard", "compact", "detailed" };
    private static string[] A4Templates { get; } = { "classic", "letterhead", "bold", "modern", "minimal", "khata", "memo", "traditional" };
    private static string[] ReturnNotices { get; } = { "policy", "noreturn", "custom" };
    private static string[] ThermalTemplates { get; } = { "classic", "ornate", "plain", "qrslip" };
    private static string[] PrintLanguages { get; } = { "auto", "bn", "en" };
    private static string[] ReportTemplates { get; } = { "modern", "classic", "minimal" };

    /// <summary>Whitelist helper — anything outside the known set falls back to the safe default.</summary>
    private static string OneOf(string? value, string[] allowed, string fallback)
    {
        // Example: " Modern " matches as "modern", while null or "fancy" gives the fallback. The
        // comparison after lowercasing is exact.
        var v = value?.Trim().ToLowerInvariant();
        return v is not null && allowed.Contains(v) ? v : fallback;
    }

    /// <summary>Strict <c>#rrggbb</c> check — anything else becomes "use your theme color".</summary>
    private static string? HexColor(string? value)
    {
        // Example: " #A1B2C3 " gives "#a1b2c3", while "#abc" or "red" gives null, which the caller
        // stores as "".
        var v = value?.Trim();
        return v is { Length: 7 } && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit) ? v.ToLowerInvariant() : null;
    }

    /// <summary>Cap user free text before it reaches every printed bill.</summary>
    private static string Clip(string? value, int max)
    {
        // Null becomes "", and text is trimmed before the length cut, so surrounding spaces never
        // use up the limit.
        var v = value?.Trim() ?? "";
        return v.Length <= max ? v : v[..max];
    }

    public async Task<Result<InvoicePrintSettingsDto>> UpdatePrintSettingsAsync(InvoicePrintSettingsDto input, CancellationToken ct)
    {
        // Loaded with tracking so that a SignatureUrl change is saved in the same SaveChangesAsync
        // as the setting rows.
        var me = await _db.Businesses.FirstOrDefaultAsync(b => b.Id == _db.CurrentBusinessId, ct);
        if (me is null) return Error.NotFound("Business not found.");

        // A null value leaves the signature alone, blank text clears it to null, and anything else
        // is stored trimmed.
        if (input.SignatureUrl is not null)
        {
            me.SignatureUrl = string.IsNullOrWhiteSpace(input.SignatureUrl) ? null : input.SignatureUrl.Trim();
        }

        // A null field leaves its stored row untouched. These comparisons are exact and
        // case-sensitive, so "a5" is stored as "A4", and anything other than "thermal" is stored
        // as "regular".
        if (input.DefaultPrintType is not null) await SetAsync("print.defaultType", input.DefaultPrintType == "thermal" ? "thermal" : "regular", ct);
        if (input.RegularPageSize is not null) await SetAsync("print.regular.pageSize", input.RegularPageSize == "A5" || input.RegularPageSize == "A5L" || input.RegularPageSize == "CUSTOM" ? input.RegularPageSize : "A4", ct);
        // Example: 50 is stored as "80" and 400 as "300". Invariant formatting keeps the text
        // readable by the Int helper.
        if (input.PaperWidthMm is { } widthMm) await SetAsync("print.regular.widthMm", ClampPaperMm(widthMm).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.PaperHeightMm is { } heightMm) await SetAsync("print.regular.heightMm", ClampPaperMm(heightMm).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.ThermalPageSize is not null) await SetAsync("print.thermal.pageSize", input.ThermalPageSize == "80mm" ? "80mm" : "58mm", ct);
        if (input.ThermalPrintMode is not null) await SetAsync("print.thermal.mode", input.ThermalPrintMode == "usb" ? "usb" : "bluetooth", ct);

        // The bool overload writes "true" or "false", which is exactly what bool.TryParse in Bool
        // reads back.
        if (input.ShowBusinessLogo is { } logo) await SetAsync("print.show.logo", logo, ct);
        if (input.ShowBankQr is { } bankQr) await SetAsync("print.show.bankQr", bankQr, ct);
        if (input.ShowPhone is { } phone) await SetAsync("print.show.phone", phone, ct);
        if (input.ShowAddress is { } address) await SetAsync("print.show.address", address, ct);
        if (input.ShowEmail is { } email) await SetAsync("print.show.email", email, ct);
        if (input.ShowBankAccount is { } bankAccount) await SetAsync("print.show.bankAccount", bankAccount, ct);
        if (input.ShowRegistrationNo is { } regNo) await SetAsync("print.show.registrationNo", regNo, ct);
        if (input.ShowPartyBalance is { } partyBalance) await SetAsync("print.show.partyBalance", partyBalance, ct);
        if (input.ShowItemUnit is { } itemUnit) await SetAsync("print.show.itemUnit", itemUnit, ct);
        if (input.ShowNotes is { } showNotes) await SetAsync("print.show.notes", showNotes, ct);
        if (input.ShowSignature is { } showSignature) await SetAsync("print.show.signature", showSignature, ct);
        if (input.ShowCashier is { } showCashier) await SetAsync("print.show.cashier", showCashier, ct);
        if (input.ShowCustomerContact is { } showCustContact) await SetAsync("print.show.customerContact", showCustContact, ct);
        if (input.ShowCustomerPhone is { } showCustPhone) await SetAsync("print.show.customerPhone", showCustPhone, ct);
        if (input.ShowCustomerAddress is { } showCustAddress) await SetAsync("print.show.customerAddress", showCustAddress, ct);
        if (input.HideBranding is { } hideBranding) await SetAsync("print.hideBranding", hideBranding, ct);
        // Free text here is only trimmed, and an empty string is stored as is, clearing the value.
        if (input.BankQrUrl is not null) await SetAsync("print.bankQrUrl", input.BankQrUrl.Trim(), ct);
        if (input.TermsText is not null) await SetAsync("print.terms", input.TermsText.Trim(), ct);
        if (input.BankAccountText is not null) await SetAsync("print.bankAccountText", input.BankAccountText.Trim(), ct);

        if (input.ShowSocialLinks is { } social) await SetAsync("print.show.social", social, ct);
        if (input.Facebook is not null) await SetAsync("social.facebook", input.Facebook.Trim(), ct);
        if (input.Instagram is not null) await SetAsync("social.instagram", input.Instagram.Trim(), ct);
        if (input.WhatsApp is not null) await SetAsync("social.whatsapp", input.WhatsApp.Trim(), ct);
        if (input.Website is not null) await SetAsync("social.website", input.Website.Trim(), ct);
        if (input.SocialQrTarget is not null)
        {
            // The target is lowercased, and any value outside the four known targets is stored as
            // "".
            var t = input.SocialQrTarget.Trim().ToLowerInvariant();
            await SetAsync("social.qrTarget", t is "facebook" or "instagram" or "whatsapp" or "website" ? t : "", ct);
        }

        // Template / design choices are whitelisted — anything else (including a crafted value)
        // falls back to the safe base design.
        if (input.A4Template is not null) await SetAsync("print.template.a4", OneOf(input.A4Template, A4Templates, "classic"), ct);
        if (input.ThermalTemplate is not null) await SetAsync("print.template.thermal", OneOf(input.ThermalTemplate, ThermalTemplates, "classic"), ct);
        if (input.ReportTemplate is not null) await SetAsync("print.template.report", OneOf(input.ReportTemplate, ReportTemplates, "modern"), ct);
        if (input.BrandColor is not null) await SetAsync("print.brandColor", HexColor(input.BrandColor) ?? "", ct);

        // Label printer.
        if (input.LabelSize is not null) await SetAsync("print.label.size", OneOf(input.LabelSize, LabelSizes, "roll-100x150"), ct);
        if (input.LabelStyle is not null) await SetAsync("print.label.style", OneOf(input.LabelStyle, LabelStyles, "standard"), ct);
        if (input.LabelShowItems is { } lItems) await SetAsync("print.label.showItems", lItems, ct);
        if (input.LabelShowLogo is { } lLogo) await SetAsync("print.label.showLogo", lLogo, ct);
        if (input.LabelShowCodWording is { } lCod) await SetAsync("print.label.showCodWording", lCod, ct);

        // Watermark + footer.
        if (input.ShowWatermark is { } wm) await SetAsync("print.watermark", wm, ct);
        // Example: 0 is stored as "2" and 50 as "30".
        if (input.WatermarkOpacity is { } wmo) await SetAsync("print.watermarkOpacity", Math.Clamp(wmo, 2, 30).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.FooterMessage is not null) await SetAsync("print.footerMessage", Clip(input.FooterMessage, 255), ct);

        // Pharmacy bills.
        if (input.DrugLicenceNo is not null) await SetAsync("print.drugLicenceNo", Clip(input.DrugLicenceNo.Trim(), 60), ct);

        // Receipt presentation.
        if (input.ReceiptTitle is not null) await SetAsync("print.receiptTitle", Clip(input.ReceiptTitle, 40), ct);
        if (input.ShowBarcode is { } barcode) await SetAsync("print.show.barcode", barcode, ct);

        if (input.ShowVerifyQr is { } verifyQr) await SetAsync("print.show.verifyQr", verifyQr, ct);
        if (input.ShowReturnPolicy is { } returnPolicy) await SetAsync("print.show.returnPolicy", returnPolicy, ct);
        if (input.ReturnNotice is not null) await SetAsync("print.returnNotice", OneOf(input.ReturnNotice, ReturnNotices, "policy"), ct);
        // Line breaks are flattened to spaces before clipping, so the notice stays on one line of
        // at most 160 characters.
        if (input.ReturnNoticeText is not null) await SetAsync("print.returnNoticeText", Clip(input.ReturnNoticeText.ReplaceLineEndings(" "), 160), ct);
        // TaglineLines runs before Clip, so the 300-character limit includes the newlines joining
        // the kept lines.
        if (input.MemoTagline is not null) await SetAsync("print.memoTagline", Clip(TaglineLines(input.MemoTagline), 300), ct);

        // Wrap-up.
        if (input.ShowAmountInWords is { } aiw) await SetAsync("print.show.amountInWords", aiw, ct);
        if (input.PrintLanguage is not null) await SetAsync("print.language", OneOf(input.PrintLanguage, PrintLanguages, "auto"), ct);

        // All staged rows and the business change go out in this one call. An exception before
        // this point leaves nothing saved.
        await _db.SaveChangesAsync(ct);
        // Re-reads the settings so the caller sees the coerced values that were stored rather than
        // its own input.
        return Result.Success(await GetPrintSettingsAsync(ct));
    }

    /// <summary>
    /// ReplaceLineEndings normalises \r\n and \r to \n first, so one split catches every kind of
    /// break. Example: "a\r\n\r\n b \nc\nd" gives "a\nb\nc".
    /// </summary>
    private static string TaglineLines(string value)
        => string.Join('\n', value.ReplaceLineEndings("\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3));

    /// <summary>
    /// Example: 50 gives 80, 210 stays 210, and 400 gives 300.
    /// </summary>
    private static int ClampPaperMm(int mm)
        => Math.Clamp(mm, 80, 300);

    private Task SetAsync(string key, bool value, CancellationToken ct) => SetAsync(key, value ? "true" : "false", ct);
}
