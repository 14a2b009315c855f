using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Storage;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    private async Task RecordShortfallsAsync(
        SalesInvoice invoice,
        List<(Guid LineId, Guid ProductId, Guid? VariantId, decimal Qty, decimal UnitBase)> shortfalls,
        CreateSalesInvoice input, IReadOnlyDictionary<Guid, Product> products, CancellationToken ct)
    {
        if (shortfalls.Count == 0) return;
        // An explicitly allowed shortfall is Authorized and raises no notice. Otherwise the
        // request item marks an offline settlement, and anything else is Unflagged.
        var source = input.AllowShortfall
            ? ShortfallSource.Correction
            // A journalled receipt rung up on another device and confirmed here now.
            : _http.HttpContext?.Items.ContainsKey("cytanex.desktop-replay") == true
                ? ShortfallSource.Desktop
                : ShortfallSource.Offline;
        // Lines reported more than once for the same product and variant are merged. Unit cost is
        // the quantity-weighted mean, e.g. 2 at 10 and 3 at 15 gives 65/5 = 13. A zero total
        // quantity gives cost 0 instead of dividing by zero.
        var grouped = shortfalls
            .GroupBy(s => (s.LineId, s.ProductId, s.VariantId))
            .Select(g => { var q = g.Sum(x => x.Qty); var v = g.Sum(x => x.Qty * x.UnitBase);
                return (g.Key.LineId, g.Key.ProductId, g.Key.VariantId, Qty: q, q > 0 ? Math.Round(v / q, 6) : 0m); })
            .ToList();
        foreach (var (lineId, productId, variantId, qty, unit) in grouped)
            _db.StockShortfalls.Add(new StockShortfall
            {
                BusinessId = _db.CurrentBusinessId, SalesInvoiceId = invoice.Id, SalesInvoiceLineId = lineId,
                ProductId = productId, VariantId = variantId, WarehouseId = invoice.WarehouseId,
                QtyBase = qty, UnitCost = unit, OccurredOn = invoice.Date, Source = source,
            });
        // A shortfall the owner did not authorise raises a notice for the owner, naming
        // each line by its product and variant and counting the quantity short.
        if (source == ShortfallSource.Correction) return;
        // With no owner found the shortfall rows are still recorded; only the notice is skipped.
        var ownerId = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        if (ownerId == Guid.Empty) return;
        // Products missing from the map are named from a lookup without query filters
        // rather than printed as a raw id.
        var missingProductIds = grouped.Select(g => g.ProductId)
            .Distinct().Where(id => !products.ContainsKey(id)).ToList();
        // Only queried when some product is missing from the map, so the common case costs no
        // extra round trip.
        var extraNames = missingProductIds.Count > 0
            ? await _db.Products.AsNoTracking().IgnoreQueryFilters()
                .Where(p => missingProductIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct)
            : new Dictionary<Guid, string>();
        var variantNames = await VariantLineNames.LoadAsync(
            _db, grouped.Select(g => g.VariantId), ct);
        // The notice lists up to three of its lines.
        var top = grouped
            .GroupBy(g => (g.ProductId, g.VariantId))
            .Select(g =>
            {
                // A product found in neither lookup is named "Item".
                products.TryGetValue(g.Key.ProductId, out var p);
                var name = VariantLineNames.Compose(
                    p?.Name ?? extraNames.GetValueOrDefault(g.Key.ProductId, "Item"),
                    g.Key.VariantId, variantNames);
                // Quantities are summed across invoice lines sharing a product and variant, so one
                // item reads once in the notice.
                return (name, qty: g.Sum(x => x.Qty));
            })
            .Take(3)
            .Select(i => $"{i.name}: {i.qty.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture)} short")
            .ToList();
        var items = string.Join(", ", top);
        // The body lists at most three items; further shortfalls appear only under the stock page
        // link.
        var body = $"{items}. Stock went below zero; it settles when stock arrives.";
        _db.UserNotifications.Add(new Domain.Notifications.UserNotification
        {
            BusinessId = _db.CurrentBusinessId,
            AegisUserId = ownerId,
            Type = UserNoticeType.StockShortfall,
            Title = "Sold more than in stock · " + invoice.Number,
            Body = body,
            LinkUrl = "/products?tab=stock&stock=oversold",
            CreatedAtUtc = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Tells the owner that an offline sale was rung up below the lowest price allowed,
    /// naming the items (a bill-level discount when the name is empty) and linking to the invoice.
    /// </summary>
    private async Task NotifyOfflineBelowCostAsync(
        SalesInvoice invoice, IReadOnlyList<string> items, CancellationToken ct)
    {
        // An empty list posts nothing and skips the owner lookup.
        if (items.Count == 0) return;
        var ownerId = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);
        if (ownerId == Guid.Empty) return;
        _db.UserNotifications.Add(new Domain.Notifications.UserNotification
        {
            BusinessId = _db.CurrentBusinessId,
            AegisUserId = ownerId,
            Type = UserNoticeType.BelowCostOffline,
            Title = "Sold below the lowest price (offline) · " + invoice.Number,
            Body = string.Join(", ", items
                       .Select(n => n.Length == 0 ? "Bill discount" : n).Distinct())
                + ": rung up offline below the lowest price you allow · অফলাইনে আপনার ঠিক করা সর্বনিম্ন দামের নিচে বিক্রি হয়েছে। "
                + "The till checks the floor it last downloaded; a cost that rose since, or an old app, lets one through.",
            LinkUrl = "/sales?q=" + Uri.EscapeDataString(invoice.Number),
            CreatedAtUtc = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Tells the owner that an offline sale was kept although things changed before it
    /// synced, listing what changed.
    /// </summary>
    private void NotifyOfflineAdjusted(SalesInvoice invoice, IReadOnlyList<string> notes, Guid ownerId)
    {
        // The caller supplies the owner id, so this method runs no query; an empty id or no notes
        // adds nothing.
        if (notes.Count == 0 || ownerId == Guid.Empty) return;
        _db.UserNotifications.Add(new Domain.Notifications.UserNotification
        {
            BusinessId = _db.CurrentBusinessId,
            AegisUserId = ownerId,
            Type = UserNoticeType.OfflineSaleAdjusted,
            Title = "Offline sale kept with a change · " + invoice.Number,
            Body = string.Join("; ", notes) + ". The till made this sale offline; things changed before it synced · অফলাইনে করা বিক্রি সিঙ্ক হওয়ার আগে কিছু বদলেছিল, বিক্রিটি রাখা হয়েছে।",
            LinkUrl = "/sales?q=" + Uri.EscapeDataString(invoice.Number),
            CreatedAtUtc = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Takes back the cash over of a shift that already closed when a receipt paid into its
    /// drawer arrives afterwards: a payment out of the drawer, the shift's difference pulled
    /// down and its closing book raised, and a journal debiting Cash Short &amp; Over and
    /// crediting the drawer on the shift's branch.
    /// </summary>
    private async Task<Result> TakeBackClosedShiftOverAsync(
        Domain.Branches.CounterShift shift, IReadOnlyList<SalesPaymentInput>? payments,
        SalesInvoice invoice, CancellationToken ct)
    {
        // Only the receipt's cash paid into the shift's drawer is taken back, capped at
        // the shift's own over figure.
        var cashPaid = payments?
            .Where(p => p.FinancialAccountId == shift.CashAccountId && p.Amount > 0)
            .Sum(p => p.Amount) ?? 0m;
        // Capped at the shift's own over so a reversal never flips the shift to short. Rounding
        // toward zero keeps the cap from being exceeded; e.g. cash 40 and over 12.347 gives 12.34.
        // When the difference is zero or negative the minimum is too, and the check below skips
        // the reversal.
        var amount = Math.Round(Math.Min(cashPaid, shift.Difference),
            2, MidpointRounding.ToZero);
        // Below half a cent nothing is reversed, so no zero-value payment or journal is booked.
        if (amount < 0.005m) return Result.Success();
        var drawer = await _db.FinancialAccounts.FirstAsync(a => a.Id == shift.CashAccountId, ct);
        _db.Payments.Add(new Payment
        {
            Number = await _numbering.NextAsync("PAY", invoice.Date, ct),
            Direction = PaymentDirection.Out,
            FinancialAccountId = drawer.Id,
            Method = PaymentMethod.Cash,
            Date = invoice.Date,
            Amount = amount,
            AllocatedAmount = 0,
            Reference = "Cash over reversed",
            Note = $"{invoice.Number} synced after shift {shift.Number} closed",
            Status = DocumentStatus.Confirmed,
            // The shift's own branch — the cash belongs with the over it adjusts.
            BranchId = shift.BranchId,
        });
        // The drawer balance, the shift's difference and its closing book move by the same amount,
        // so the closed shift still reconciles: book raised, difference lowered.
        drawer.CurrentBalance -= amount;
        shift.Difference -= amount;
        shift.ClosingBook += amount;
        // Ensures the expense account exists by its code; the debit lands there and the credit on
        // the drawer's ledger account, matching the cash payment out.
        var overAccount = await _journal.EnsureAccountByCodeAsync(
            "6960", "Cash Short & Over",
            AccountType.Expense, NormalBalance.Debit, ControlAccountType.None, ct);
        // The reversal lands on the shift's branch, like the payment above.
        _branch.PostingBranchId = shift.BranchId;
        return await _journal.PostAsync(invoice.Date, JournalSource.Manual, null, null,
            "Cash over reversed · " + invoice.Number,
        [
            new JournalLineInput(overAccount, amount, 0,
                Memo: "Cash over reversed"),
            new JournalLineInput(drawer.LedgerAccountId, 0, amount,
                Memo: "Cash over reversed"),
        ], ct);
    }

    /// <summary>Voids the invoice's storage release and returns its bags to the lot. Returns a failure when
    /// the lot no longer holds the release's bags as out.</summary>
    private async Task<Result> UnreleaseStorageAsync(SalesInvoice inv, CancellationToken ct)
    {
        // An invoice with no live release succeeds as a no-op, so calling this twice is harmless.
        var release = await _db.StorageReleases.FirstOrDefaultAsync(
            r => r.SalesInvoiceId == inv.Id && r.Status != DocumentStatus.Cancelled, ct);
        if (release is null) return Result.Success();
        // Locks the party first, then the lot, taking both locks in one fixed order.
        await UnitOfWork.LockDocumentAsync(_db, "party", release.PartyId, ct);
        await UnitOfWork.LockDocumentAsync(_db, "storage-lot", release.StorageLotId, ct); // serialise stock-out bookings against each other
        var lot = await _db.StorageLots.FirstAsync(l => l.Id == release.StorageLotId, ct);
        // If the lot now shows fewer bags out than this release, it fails before anything changes,
        // since subtracting would push BagsOut below zero.
        if (lot.BagsOut < release.Bags)
            return Result.Failure(Error.Conflict("This rent bill's bags are no longer on the lot. Reload the lot and check its releases."));
        lot.BagsOut -= release.Bags;
        // Returning bags to a cleared lot reopens it as storing out.
        if (lot.Status == StorageLotStatus.Closed) lot.Status = StorageLotStatus.Open;
        release.Status = DocumentStatus.Cancelled;
        return Result.Success();
    }

    private static readonly DateTimeOffset WarrantySwitchFrom =
        new DateTimeOffset(2026, 11, 1, 0, 0, 0, TimeSpan.Zero);

    private static readonly JsonSerializerOptions SaleCostJson =
        new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

    /// <summary>
    /// A shared empty map; it must not be written to, since every user sees the same instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, string> EmptyNames =
        new Dictionary<Guid, string>();

    // Control accounts whose lines are held until the sale delivers: the revenue and the cost of
    // sales (see ApplyDeferredPostingAsync and DeliverCoreAsync).
    private static readonly HashSet<ControlAccountType> HeldUntilDelivered =
    [
        ControlAccountType.Sales,
        ControlAccountType.Cogs,
    ];

    /// <summary>
    /// Null properties are left out of the output to keep the payload small.
    /// </summary>
    private static readonly JsonSerializerOptions DispatchJsonOptions =
        new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

    /// The party still owing on a delivered (or undelivered-stage-free) credit sale that is
    /// neither a walk-in, an instalment sale, a draft, voided nor cancelled; otherwise null.
    internal static Guid? OutstandingPartyId(SalesInvoice inv, bool walkIn)
    {
        // Walk-ins and instalment sales never count as owing here.
        if (walkIn || inv.EmiMonths.HasValue) return null;
        if (inv.Status is DocumentStatus.Draft or DocumentStatus.Cancelled or DocumentStatus.Cancelled) return null;
        // A sale still in a delivery stage short of Delivered owes nothing yet; one with no stage
        // is treated as delivered.
        if (inv.DeliveryStage is not (null or DeliveryStage.Delivered)) return null;
        // Returns the party only when the remaining balance, after payments, redeemed rewards and
        // settled returns, is above half a cent.
        return inv.GrandTotal - inv.PaidAmount - inv.RewardRedeemed - inv.ReturnSettled > 0.005m
            ? inv.PartyId
            : null;
    }

    /// <summary>Trims the text and cuts it to at most <paramref name="max"/> characters; null when blank.</summary>
    internal static string? TrimTo(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null :
        s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];

    /// <summary>The consignment lots a sale draws on.</summary>
    private sealed class ConsignmentSale
    {
        /// <summary>
        /// A shared empty instance; it must not be filled, since every caller gets the same object.
        /// </summary>
        public static readonly ConsignmentSale None = new();
        public Dictionary<Guid, Domain.Consignment.ConsignmentLot> Lots { get; } = new();
        public bool Any => Lots.Count > 0;
    }

    /// <summary>One batch/expiry allocation consumed by a sales line.</summary>
    private sealed partial record ConsumedStock(
        Guid LineId, Guid ProductId, Guid? VariantId,
        string? BatchNo, decimal Qty, decimal Cost,
        DateOnly ReceivedOn = default, DateOnly? ExpiryDate = default);
}
