/*
 * Maps stored sales invoices to their DTO form and prices a sale's own extra costs, choosing and
 * checking the account that pays them. It also holds small helpers for payment methods, list
 * labels, loyalty points and the ledger control accounts that hold delivery and other sale
 * amounts, plus the command that stores a dispatch slip. ResolveSaleCostsAsync reads branch reach
 * from _branch, queries _db.FinancialAccounts and hands back cleaned rows, their total and the
 * paying account, or a validation or forbidden error. SetDispatchAsync checks the invoice's branch
 * first and then writes the slip in one update.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Email;
using BusinessPlatform.Sms;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sales invoices. A cash sale collects money at once; a credit sale carries a balance on the
/// customer's khata and posts no cash — matching how receipts are treated elsewhere.
/// </summary>
public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Builds the DTO from the invoice plus lookups the caller has already loaded; each lookup is
    /// optional, and a missing entry falls back to an empty name, zero, None or null. Lines are
    /// emitted in LineNo order. Warranty is read from warrantyByLine first and from warranty only
    /// when that has no entry, and both are keyed by ProductId. Serials, oversold quantities and
    /// container names are also keyed by ProductId, so two lines of one product share these values.
    /// returnedPerLine is keyed by LineNo.
    /// </summary>
    private static SalesInvoiceDto ToDto(SalesInvoice inv, string partyName,
        IReadOnlyDictionary<Guid, string> productNames, string createdByName,
        IReadOnlyList<SalesPaymentDto>? payments = null,
        IReadOnlyDictionary<Guid, (WarrantyUnit Unit, int Period)>? warranty = null,
        string? channelName = null, bool channelIsOnline = false, string? channelUrl = null,
        IReadOnlyDictionary<Guid, string>? unitSymbols = null, string? salesPersonName = null,
        string? partyPhone = null, string? partyAddress = null, string? partyCity = null,
        IReadOnlyDictionary<Guid, string>? containerNames = null,
        IReadOnlyDictionary<int, decimal>? returnedPerLine = null,
        IReadOnlyList<SalesInvoiceReturnDto>? returns = null,
        bool partyIsWalkIn = false,
        IReadOnlyDictionary<Guid, string>? variantNames = null,
        IReadOnlyDictionary<Guid, List<string>>? serialsByLine = null,
        IReadOnlyDictionary<Guid, decimal>? oversoldByLine = null,
        IReadOnlyDictionary<Guid, (WarrantyUnit Unit, int Period)>? warrantyByLine = null) =>
        new(inv.Id, inv.Number, inv.PartyId, partyName, inv.WarehouseId, inv.Date, inv.SaleType,
            inv.Status, inv.SubTotal, inv.DiscountTotal, inv.ChargesTotal, inv.TaxTotal,
            inv.GrandTotal, inv.PaidAmount, inv.CogsTotal,
            inv.Lines.OrderBy(l => l.LineNo).Select(l => new SalesLineDto(l.ProductId,
                VariantLineNames.Compose(productNames.TryGetValue(l.ProductId, out var n) ? n : "",
                    l.VariantId, variantNames ?? EmptyNames),
                l.UnitId, l.BatchNo ?? "", l.Qty, l.QtyBase, l.Rate, l.DiscountAmount, l.TaxRate,
                l.TaxAmount, l.LineTotal, l.ServiceProviderId, null, l.CommissionAmount,
                warrantyByLine != null && warrantyByLine.TryGetValue(l.ProductId, out var wp)
                    ? wp.Unit : warranty != null
                && warranty.TryGetValue(l.ProductId, out var w) ? w.Unit : WarrantyUnit.None,
                warrantyByLine != null && warrantyByLine.TryGetValue(l.ProductId, out var wpp)
                    ? wpp.Period : warranty != null
                && warranty.TryGetValue(l.ProductId, out var w2) ? w2.Period : 0,
                null,
                unitSymbols != null && unitSymbols.TryGetValue(l.UnitId, out var us) ? us : "",
                l.ContainerQty, l.ContainerValue,
                containerNames != null && containerNames.TryGetValue(l.ProductId, out var cn) ? cn : null,
                l.VariantId,
                returnedPerLine != null && returnedPerLine.TryGetValue(l.LineNo, out var rq) ? rq : 0m,
                0m,
                serialsByLine != null && serialsByLine.TryGetValue(l.ProductId, out var si) ? si
                    : null,
                l.LineNo, null, null,
                oversoldByLine != null && oversoldByLine.TryGetValue(l.ProductId, out var os)
                    ? os : 0m,
                l.ConsignmentLotId, null, l.ConsignmentAmount, l.Note, l.PackAmount, l.RedeemedPackId,
                null, l.ReferrerCommissionPercent, l.ReferrerCommission)).ToList(),
            inv.CreatedAtUtc, inv.CreatedByUserId,
            createdByName, payments, inv.RoundOff, inv.ChargesLabel, channelName,
            inv.ChangeAmount, inv.SettledOutstanding, channelIsOnline, channelUrl,
            inv.RewardPointsEarned, inv.RewardRedeemed, inv.ReturnedTotal, inv.ReturnSettled,
            inv.ReturnRefunded, inv.SalesPersonId, salesPersonName,
            partyPhone, partyAddress, partyCity, inv.Notes,
            returns, partyIsWalkIn, inv.CouponCode, inv.CouponDiscount)
        {
            // The object initializer fills fields the positional constructor does not take.
            // OldGoldJson and SaleCostsJson are parsed with SaleCostJson options only when they
            // are non-empty; otherwise those lists stay null.
            OldGoldPurchaseId = inv.OldGoldPurchaseId, OldGoldTotal = inv.OldGoldTotal,
            OldGoldContra = inv.OldGoldContra,
            OldGold = string.IsNullOrEmpty(inv.OldGoldJson) ? null
                : System.Text.Json.JsonSerializer.Deserialize<List<BusinessPlatform.Application.Jewellery.OldGoldLineDto>>(
                    inv.OldGoldJson, SaleCostJson),
            ReferrerId = inv.ReferrerId, RxDoctor = inv.RxDoctor, RxPatient = inv.RxPatient,
            RxNote = inv.RxNote,
            IsWholesale = inv.IsWholesale,
            DeliveryStage = inv.DeliveryStage, DeliveredOn = inv.DeliveredOn,
            ReturnRewardRestored = inv.ReturnRewardRestored,
            Dispatch = ReadDispatch(inv.DispatchJson),
            CreditApplied = inv.CreditApplied, SaleCostTotal = inv.SaleCostTotal,
            SaleCostAccountId = inv.SaleCostAccountId,
            SaleCosts = string.IsNullOrEmpty(inv.SaleCostsJson) ? null
                : System.Text.Json.JsonSerializer.Deserialize<List<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput>>(
                    inv.SaleCostsJson, SaleCostJson),
        };

    /// <summary>
    /// Prices a sale's <b>own</b> costs — the delivery, the load, the cutting a sale places a
    /// price on — and picks the account that pays them.
    /// </summary>
    private async Task<Result<(List<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput> Costs, decimal Total, FinancialAccount? Account)>> ResolveSaleCostsAsync(
        IReadOnlyList<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput>? input,
        Guid? accountId, Guid? counterDrawer, Guid? saleBranch, Guid? pinnedBranch, CancellationToken ct)
    {
        // Rows are rebuilt rather than taken as sent, so the stored list holds only normalised
        // amounts and trimmed labels.
        var rows = new List<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput>();
        foreach (var r in input ?? Array.Empty<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput>())
        {
            // One negative amount rejects the whole input, even if other rows are valid.
            if (r.Amount < 0)
                return Error.Validation("A cost amount cannot be negative.");
            // Amounts pass through Money.ToPoisha, and any row that comes out at zero or less is
            // dropped without an error rather than stored.
            var amount = Money.ToPoisha(r.Amount);
            if (amount <= 0) continue;
            // Blank labels become "Cost", and labels are trimmed and cut to 60 characters before
            // storage.
            var label = string.IsNullOrWhiteSpace(r.Label) ? "Cost" : r.Label.Trim();
            rows.Add(new(label.Length > 60 ? label[..60] : label, amount));
        }
        // The limit counts rows that remain after zero rows are dropped: 25 rows sent, six of them
        // zero, leaves 19 and passes.
        if (rows.Count > 20)
            return Error.Validation("Up to 20 costs can be added to one bill.");
        var total = rows.Sum(r => r.Amount);
        // When nothing is left to pay, success is returned with a zero total and no account, so no
        // account is looked up or guarded.
        if (total <= 0) return Result.Success<(List<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput>, decimal, FinancialAccount?)>((rows, 0m, null));

        // The seller's reach is read once and used twice: to pick a default account and to enforce
        // the van rule below.
        var reach = await _branch.GetAsync(ct);
        FinancialAccount? account = null;
        // Guid.Empty counts as no account named. A named account is looked up without an IsActive
        // filter, so an inactive one reaches the IsActive check below and is refused by name.
        if (accountId is { } named && named != Guid.Empty)
        {
            account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == named, ct);
            if (account is null)
                return Error.Validation("The account these costs were paid from was not found.");
        }
        else
        {
            // The van the seller is working pays from its own bag; otherwise
            // the drawer the picker names; only then fall back, in the sale's
            // own reach first — a costing's rule: hunting every active account
            // in the system is how one branch's cost lands in another's books.
            account = ((reach.Van?.CashAccountId ?? reach.Drawers?.Own) is { } own
                        ? await _db.FinancialAccounts.FirstOrDefaultAsync(
                            a => a.Id == own && a.IsActive, ct)
                        : null)
                ?? (counterDrawer is { } drawer
                        ? await _db.FinancialAccounts.FirstOrDefaultAsync(
                            a => a.Id == drawer && a.IsActive, ct)
                        : null);
            // Branch fallback: saleBranch wins over pinnedBranch. Among that branch's active
            // accounts the default comes first, then ordering is by Type and then Name, so the
            // pick is stable.
            if (account is null)
            {
                Guid? branch = saleBranch ?? pinnedBranch;
                if (branch is { } hisBranch)
                    account = await _db.FinancialAccounts
                        .Where(a => a.IsActive && a.BranchId == hisBranch)
                        .OrderByDescending(a => a.IsDefault)
                        .ThenBy(a => a.Type)
                        .ThenBy(a => a.Name)
                        .FirstOrDefaultAsync(ct);
            }
            // Last resort when every earlier step found nothing: the shared resolver is called
            // with no account id.
            account ??= await FinancialAccountResolver.ResolveAsync(_db, null, ct);
            if (account is null)
                return Error.Validation("Open a cash or bank account to pay these costs from.");
        }
        // Every path is checked here, including accounts found by the resolver, which was not
        // given an IsActive filter.
        if (!account.IsActive)
            return Error.Validation(
                account.Name + " is switched off, so it can't pay these costs.");
        // Only a pinned branch is enforced here; an account with no BranchId passes this check.
        if (pinnedBranch is { } b && account.BranchId is { } ab && ab != b)
            return Error.Forbidden(account.Name + " belongs to another branch.");
        // And the seller's own reach: a sales person pays sale costs only
        // from his own bag.
        if (reach.Van is { } vanRule && account.Id != vanRule.CashAccountId)
            return Error.Forbidden(
                "আপনি শুধু নিজের SR ক্যাশ ব্যাগ থেকে খরচ দিতে পারবেন। You can only pay costs from your own SR cash bag.");
        // And the shared-counter rule: a cost is a payment going OUT of this
        // counter — an attributed drawer may only pay from its own account.
        var guard = await _branch.GuardDrawerAsync(account.Id, ct);
        // A non-null result from GuardDrawerAsync is an error and is returned as is; only after it
        // passes are the rows, total and account returned.
        if (guard is { } drawer2) return drawer2;
        return Result.Success<(List<BusinessPlatform.Application.Purchases.PurchaseExtraCostInput>, decimal, FinancialAccount?)>((rows, total, account));
    }

    /// <summary>
    /// Account types not listed, including cash, map to PaymentMethod.Cash.
    /// </summary>
    private static PaymentMethod MethodFor(FinancialAccountType type) => type switch
    {
        FinancialAccountType.Bank => PaymentMethod.Bank,
        FinancialAccountType.MobileWallet => PaymentMethod.MobileMoney,
        FinancialAccountType.Card => PaymentMethod.Card,
        _ => PaymentMethod.Cash,
    };

    /// <summary>The sales list's payment summary: the first account that took it, plus how many more.</summary>
    private static string? PaymentLabel(List<string>? accounts) => accounts is null or { Count: 0 } ? null :
        accounts.Count == 1 ? accounts[0] : $"{accounts[0]} +{accounts.Count - 1}";

    /// <summary>
    /// Loyalty points for an amount: none for a non-positive amount or point value, otherwise the
    /// amount over the point value rounded up, with a small tolerance so an exact multiple
    /// lands on itself.
    /// </summary>
    internal static int PointsFor(decimal amount, decimal pointValue) =>
        pointValue <= 0 || amount <= 0 ? 0
            : (int)decimal.Ceiling(amount / pointValue - 0.000001m);

    /// <summary>
    /// Asks the journal for the asset control account, debit normal, coded 1260, that holds goods
    /// sent out but not yet delivered.
    /// </summary>
    private async Task<Guid> GoodsOutForDeliveryAsync(CancellationToken ct) =>
        await _journal.EnsureControlAccountAsync(
            ControlAccountType.GoodsOutForDelivery, "1260",
            "Goods Out for Delivery", AccountType.Asset, NormalBalance.Debit, ct);

    /// <summary>
    /// Liability counterpart, credit normal, coded 2150, for sales recorded before delivery.
    /// </summary>
    private async Task<Guid> SalesAwaitingDeliveryAsync(CancellationToken ct) =>
        await _journal.EnsureControlAccountAsync(
            ControlAccountType.SalesAwaitingDelivery, "2150",
            "Sales Awaiting Delivery", AccountType.Liability, NormalBalance.Credit, ct);

    /// <summary>
    /// The held lines' totals: everything off the cost-of-sales account as credit minus debit, and
    /// the cost of sales as debit minus credit.
    /// </summary>
    private static (decimal Goods, decimal Other) HeldTotals(IReadOnlyList<HeldLine> held) =>
        (held.Where(h => h.Control != ControlAccountType.Cogs).Sum(h => h.Credit - h.Debit),
         held.Where(h => h.Control == ControlAccountType.Cogs).Sum(h => h.Debit - h.Credit));

    /// <summary>
    /// Six control types are ensured with a fixed code, name, type and normal balance. Any other
    /// control is only resolved, so that account must already be set up for its type. For example,
    /// RoundOff gives account 6900, an expense.
    /// </summary>
    private Task<Guid> HeldAccountAsync(ControlAccountType control, CancellationToken ct) => control switch
    {
        ControlAccountType.ChargesIncome =>
            _journal.EnsureControlAccountAsync(control, "4910", "Other Charges Income", AccountType.Income, NormalBalance.Credit, ct),
        ControlAccountType.DiscountAllowed =>
            _journal.EnsureControlAccountAsync(control, "6330", "Coupon Discounts", AccountType.Expense, NormalBalance.Debit, ct),
        ControlAccountType.RoundOff =>
            _journal.EnsureControlAccountAsync(control, "6900", "Rounding Difference", AccountType.Expense, NormalBalance.Debit, ct),
        ControlAccountType.LoyaltyExpense =>
            _journal.EnsureControlAccountAsync(control, "6320", "Reward Points / Loyalty", AccountType.Expense, NormalBalance.Debit, ct),
        ControlAccountType.CommissionExpense =>
            _journal.EnsureControlAccountAsync(control, "6310", "Commission Expense", AccountType.Expense, NormalBalance.Debit, ct),
        ControlAccountType.CommissionPayable =>
            _journal.EnsureControlAccountAsync(control, "2210", "Commission Payable", AccountType.Liability, NormalBalance.Credit, ct),
        _ => _journal.ResolveControlAccountAsync(control, ct),
    };

    /// <summary>Set (or clear, when every field is blank) the sale's show-and-attach slip.
    /// The whole slip is sent at once and stored whole, so a missed field is empty rather than
    /// left behind. Raises nothing and retotals nothing: it is paper the seller attaches to the
    /// goods.</summary>
    public async Task<Result<ChallanDispatch>> SetDispatchAsync(
        Guid id, ChallanDispatch input, CancellationToken ct)
    {
        // Blank or whitespace input becomes null; otherwise the trimmed text is cut to max
        // characters. For example, "  AB  " with max 1 gives "A".
        string? snu(string? s, int max) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim()[..Math.Min(max, s.Trim().Length)];
        // Each field gets its own length cap before the slip is compared or stored.
        var clean = new ChallanDispatch(
            snu(input.VehicleNo, 60), snu(input.DriverName, 80), snu(input.DriverPhone, 30),
            snu(input.Carrier, 80), snu(input.Packages, 80), snu(input.Address, 300),
            snu(input.Note, 300));
        // Only the branch is read, with no tracking. When no invoice matches, FirstOrDefault
        // yields the default value, and GuardDocumentAsync decides on that before any write.
        var branchOf = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == id).Select(i => i.BranchId).FirstOrDefaultAsync(ct);
        if (await _branch.GuardDocumentAsync(branchOf, ct) is { } guard)
            return guard;
        // Compared against a slip whose seven fields are all null; when they match, the column is
        // cleared to null rather than storing an empty slip.
        var blank = clean == new ChallanDispatch(null, null, null, null, null, null, null);
        var json = blank ? null : System.Text.Json.JsonSerializer.Serialize(clean, DispatchJsonOptions);
        // A single set-based update that skips the change tracker. Cancelled invoices are excluded
        // in the WHERE clause, so they match no rows and no slip is written to them.
        var changed = await _db.SalesInvoices
            .Where(i => i.Id == id && i.Status != DocumentStatus.Cancelled)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.DispatchJson, json), ct);
        // A count of zero is explained by a second query: if the invoice exists it must be
        // cancelled, so Conflict is returned; otherwise NotFound.
        return changed == 1
            ? Result.Success(clean)
            : (await _db.SalesInvoices.AsNoTracking().AnyAsync(i => i.Id == id, ct)
                ? Error.Conflict("This invoice is cancelled, so there is nothing to deliver.")
                : Error.NotFound("Invoice not found."));
    }
}
