/*
 * Handles a courier's webhook call and turns it into an HTTP status plus response headers. The
 * courier account is found by id and provider, the JSON body is parsed and the token is compared.
 * A registration handshake is answered at once. Otherwise the consignment id, invoice reference
 * and status are read from the provider's own field names. The matching consignment row gets the
 * status applied and saved, and the change is then passed on to the sale inside a tenant override
 * for the account's business. The file also finds or creates the account that cash on delivery is
 * collected into, and holds small trimming helpers.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Courier;

public sealed partial class CourierDispatchService : ICourierDispatchService
{
    /// <summary>A carrier's fraud report as it is cached.</summary>
    private sealed record CachedScore(CourierScore? Score);

    /// <summary>A carrier's webhook: an unknown reference stores nothing and still acknowledges.</summary>
    public async Task<(int Status, IReadOnlyDictionary<string, string> Body)> HandleWebhookAsync(
        CourierProvider provider, Guid accountId, string? bearerOrSignature, string? queryToken,
        string body, CancellationToken ct)
    {
        // Query filters are bypassed, so the account is matched on id and provider alone; it is
        // only read, hence no tracking.
        CourierAccount? account = await _db.CourierAccounts.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId && a.Provider == provider, ct);
        if (account is null) return (404, NoHeaders);
        System.Text.Json.Nodes.JsonObject? json;
        // Malformed text throws JsonException, and valid JSON that is not an object, such as an
        // array, becomes null through `as`; both end in 400.
        try { json = System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject; }
        catch (System.Text.Json.JsonException) { json = null; }
        if (json is null) return (400, NoHeaders);

        // The token goes in exactly as read — Redx's `?token=` first, else the header — and an absent one just fails the comparison.
        string? token = provider == CourierProvider.RedX ? queryToken ?? bearerOrSignature : bearerOrSignature;
        if (!CourierSecrets.SameToken(token, account.WebhookToken)) return (401, NoHeaders);

        // Pathao's registration handshake carries no shape or reference, so it is answered before extraction, echoing the stored secret.
        if (provider == CourierProvider.Pathao && CourierHttp.Str(json["event"]) == "webhook_integration")
            return (202, new Dictionary<string, string> { ["X-Pathao-Merchant-Webhook-Integration-Secret"] = account.WebhookToken });
        // The status falls through alternative fields: a body without "order_status_slug" uses
        // "order_status", then "event". An unrecognised provider yields three nulls, so the
        // reference lookup below is skipped.
        var (rowId, reference, status) = provider switch
        {
            CourierProvider.Steadfast => (CourierHttp.Str(json["consignment_id"]),
                CourierHttp.Str(json["invoice"]),
                CourierHttp.Str(json["status"]) ?? CourierHttp.Str(json["delivery_status"])),
            CourierProvider.Pathao => (CourierHttp.Str(json["consignment_id"]),
                CourierHttp.Str(json["merchant_order_id"]),
                CourierHttp.Str(json["order_status_slug"]) ?? CourierHttp.Str(json["order_status"])
                    ?? CourierHttp.Str(json["event"])),
            CourierProvider.RedX => (CourierHttp.Str(json["tracking_number"]),
                CourierHttp.Str(json["invoice_number"]), CourierHttp.Str(json["status"])),
            _ => ((string?)null, (string?)null, (string?)null)
        };

        // A null key skips the consignment-key lookup and leaves matching to the reference.
        string? key = CourierImportService.CanonicalKey(rowId);
        // With filters off, both lookups are scoped to the account's business by hand.
        Guid biz = account.BusinessId;
        Domain.Courier.CourierConsignment? row = key is null ? null : await _db.CourierConsignments.IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.BusinessId == biz && c.Courier == provider && c.ConsignmentKey == key, ct);
        // A miss on the canonical key still tries the reference, so a row recorded under it is found rather than left unmatched.
        row ??= string.IsNullOrEmpty(reference) ? null : await _db.CourierConsignments.IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.BusinessId == biz && c.Courier == provider && c.InvoiceNo == reference, ct);
        // An unmatched webhook still gets 200, so nothing is stored yet the call is acknowledged.
        if (row is null)
            return (200, NoHeaders);

        Apply(row, status);
        // The status is saved before propagation, so it is committed even if the sale update that
        // follows throws.
        await _db.SaveChangesAsync(ct);
        // The override sets the tenant to the account's business only for the propagation call and
        // ends when the block is disposed.
        using (TenantOverride.Begin(biz))
            await PropagateToSaleAsync(row, ct);
        return (200, NoHeaders);
    }

    /// <summary>The financial account a courier's cash-on-delivery lands in: the courier's own active one, else the oldest
    /// active "{Provider} COD" account, else a newly created one — remembered on the courier account either way.</summary>
    private static async Task<Guid?> CollectionAccountAsync(AppDbContext scopedDb, IServiceProvider sp,
        CourierConsignment row, CancellationToken ct)
    {
        // A consignment with no linked courier account gets no collection account.
        if (row.CourierAccountId is not { } courierAccountId) return null;
        CourierAccount? courier = await scopedDb.CourierAccounts.FirstOrDefaultAsync(a => a.Id == courierAccountId, ct);
        if (courier is null) return null;
        // A remembered account is reused only while it still exists and is active; otherwise
        // lookup falls through to the name search.
        if (courier.CollectionAccountId is { } existing
            && await scopedDb.FinancialAccounts.AnyAsync(f => f.Id == existing && f.IsActive, ct))
            return existing;

        string name = $"{courier.Provider} COD";
        // When several active accounts share the name, ordering by creation time picks the oldest.
        Guid? named = await scopedDb.FinancialAccounts
            .Where(f => f.Name == name && f.IsActive)
            .OrderBy(f => f.CreatedAtUtc)
            .Select(f => (Guid?)f.Id)
            .FirstOrDefaultAsync(ct);
        if (named is null)
        {
            // The payment service is resolved from the provider at call time; a failed creation
            // returns null and leaves the courier account unchanged.
            IPaymentService payments = sp.GetRequiredService<IPaymentService>();
            Result<FinancialAccountDto> created = await payments.CreateAccountAsync(
                new SaveFinancialAccount(name, FinancialAccountType.MobileWallet, null, 0m, false, true, null, false, null, null), ct);
            if (created.IsFailure) return null;
            named = created.Value.Id;
        }
        // Storing the id lets the next call take the fast path, and it replaces a stale or
        // inactive id.
        courier.CollectionAccountId = named;
        await scopedDb.SaveChangesAsync(ct);
        return named;
    }

    /// <summary>
    /// Example: "  abcdef " with max 3 trims to "abcdef" and is cut to "abc"; a blank or whitespace
    /// string gives null.
    /// </summary>
    private static string? Trim(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : s.Trim()[..Math.Min(s.Trim().Length, max)];

    /// <summary>
    /// One shared empty dictionary serves every response that sends no headers.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoHeaders = new Dictionary<string, string>();

    /// <summary>A blank typed value falls back to the saved one.</summary>
    internal static string? Keep(string? typed, string? saved) => string.IsNullOrWhiteSpace(typed) ? saved : typed.Trim();

    /// <summary>
    /// Flat row that pairs an invoice's fields with delivery and courier fields; stage, shipment
    /// id, provider, outcome and last sync time are nullable.
    /// </summary>
    private sealed class FlatDeliveryRow
    {
        public Guid InvoiceId { get; set; }
        public string? InvoiceNumber { get; set; }
        public DateOnly InvoiceDate { get; set; }
        public string? PartyName { get; set; }
        public string? PartyPhone { get; set; }
        public string? Address { get; set; }
        public decimal Total { get; set; }
        public decimal Due { get; set; }
        public DeliveryStage? Stage { get; set; }
        public Guid? ShipmentId { get; set; }
        public CourierProvider? Provider { get; set; }
        public string? ConsignmentNo { get; set; }
        public string? RawStatus { get; set; }
        public CourierOutcome? Outcome { get; set; }
        public decimal CodAmount { get; set; }
        public decimal DeliveryCharge { get; set; }
        public DateTimeOffset? LastSyncedAtUtc { get; set; }
        public string? TrackingCode { get; set; }
        public string? PhoneNormalized { get; set; }
        public DateTimeOffset SortTime { get; set; }
    }
}
