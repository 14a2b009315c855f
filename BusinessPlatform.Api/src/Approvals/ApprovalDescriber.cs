/*
 * Builds the server-side summary text, approval amount and owning branch for an approval request,
 * switching on the approval kind. DescribeAsync reads the caller's branch access once, then either
 * loads the target record by targetId or, for stock adjustments, cost revaluations and account
 * adjustments, resolves what the typed input names. It gates on the record's own branch and
 * composes text through Join and Money. Callers get three shapes: null when the target, required
 * input or kind is not handled, Denied when the branch is out of reach, and otherwise a populated
 * Described. All queries are read-only.
 */
using System.Globalization;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Approvals;

/// <summary>
/// Builds the human-readable summary + amount for an approval request server-side, from the actual
/// domain doc (or the action's intent). NEVER trust client-supplied summary/amount — a doer could
/// submit a tiny one but a large action and the approver's "materiality" gate would miss it.
/// <para>Branch scoping: the doc's OWN branch is checked against the doer's pinned branch, so a doc
/// the doer can't act on is reported as <see cref="Denied"/>, never leaked into the approver queue.</para>
/// </summary>
internal static class ApprovalDescriber
{
    /// <summary>
    /// Summary is the capped display text. Amount is the figure an approver's gate sees, and is
    /// null for stock kinds. BranchId is the branch the request is filed under. OutOfReach is set
    /// only on Denied.
    /// </summary>
    public readonly record struct Described(string Summary, decimal? Amount, Guid? BranchId, bool OutOfReach = false);

    /// <summary>
    /// Returned when the doc exists but its branch is one the doer cannot act on.
    /// </summary>
    public static readonly Described Denied = new("", null, null, OutOfReach: true);

    /// <summary>
    /// targetId matters only for kinds that load a stored record, and input only for kinds that
    /// read the requested action. A null result means there is nothing to describe, which is
    /// distinct from Denied.
    /// </summary>
    public static async Task<Described?> DescribeAsync(
        AppDbContext db, IBranchAccess branches,
        ApprovalKind kind, Guid? targetId, object input, CancellationToken ct)
    {
        var access = await branches.GetAsync(ct);
        // The InReach check below passes whenever either the pinned branch or the record's branch
        // is null. It fails only when both are set and differ, for example pinned A against a
        // record on branch B.
        var pinned = access.PinnedBranchId;
        // Branch gate on the doc's own branch.
        bool InReach(Guid? branch) => pinned is not null && branch is not null
            ? branch == pinned
            : true;

        // Each branch of the switch projects only the columns it needs. The party name comes from
        // a subquery that skips the system walk-in party, so walk-in sales get no name part.
        switch (kind)
        {
            // A correction is labelled with a "Correct" prefix on the document number. Amount is
            // the stored grand total.
            case ApprovalKind.SalesCorrection:
            {
                var doc = await db.SalesInvoices.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.GrandTotal, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.BranchId)
                    ? new Described(Join($"Correct {doc.Number}", doc.Party, Money(doc.GrandTotal)), doc.GrandTotal, doc.BranchId)
                    : Denied);
            }
            // Mirrors the sales correction, but reads purchases.
            case ApprovalKind.PurchaseCorrection:
            {
                var doc = await db.Purchases.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.GrandTotal, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.BranchId)
                    ? new Described(Join($"Correct {doc.Number}", doc.Party, Money(doc.GrandTotal)), doc.GrandTotal, doc.BranchId)
                    : Denied);
            }
            case ApprovalKind.PaymentCorrection:
            {
                var doc = await db.Payments.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.Amount, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                // Existence is checked before the branch, so a missing payment yields null rather
                // than Denied.
                if (doc is null) return null;
                if (!InReach(doc.BranchId)) return Denied;
                // The summary shows old → new from the requested CorrectPayment, and Amount is the
                // larger of the two. For example, stored 1200 and requested 1500 gives "৳1,200 →
                // ৳1,500" with Amount 1500.
                var amount = input is CorrectPayment cp ? $"{Money(doc.Amount)} → {Money(cp.Payment.Amount)}" : Money(doc.Amount);
                return new Described(Join($"Correct {doc.Number}", doc.Party, amount), input is CorrectPayment cp2 ? Math.Max(doc.Amount, cp2.Payment.Amount) : doc.Amount, doc.BranchId);
            }
            // Reads the same Payments table as a payment correction but omits the party. When
            // input is a CorrectMoneyMovement, the amount is reported the same way as for a
            // payment correction: stored 500 and requested 300 gives "৳500 → ৳300" with Amount
            // 500.
            case ApprovalKind.MoneyMovementCorrection:
            {
                var doc = await db.Payments.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.Amount, x.BranchId })
                    .FirstOrDefaultAsync(ct);
                if (doc is null) return null;
                if (!InReach(doc.BranchId)) return Denied;
                var amount = input is CorrectMoneyMovement cmm ? $"{Money(doc.Amount)} → {Money(cmm.Amount)}" : Money(doc.Amount);
                return new Described(Join($"Correct {doc.Number}", null, amount), input is CorrectMoneyMovement cmm2 ? Math.Max(doc.Amount, cmm2.Amount) : doc.Amount, doc.BranchId);
            }
            // Edit, delete and void share one description with no "Correct" prefix.
            case ApprovalKind.SalesEdit:
            case ApprovalKind.SalesDelete:
            case ApprovalKind.SalesVoid:
            {
                var doc = await db.SalesInvoices.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.GrandTotal, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.BranchId)
                    ? new Described(Join(doc.Number, doc.Party, Money(doc.GrandTotal)), doc.GrandTotal, doc.BranchId)
                    : Denied);
            }
            case ApprovalKind.PurchaseEdit:
            case ApprovalKind.PurchaseDelete:
            {
                var doc = await db.Purchases.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.GrandTotal, x.PaidAmount, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                if (doc is null) return null;
                if (!InReach(doc.BranchId)) return Denied;
                // The paid change appears only for an UpdatePurchase. The new figure is the sum of
                // its payment amounts, or 0 when Payments is null: paid 1000 with payments 400 and
                // 300 gives "paid ৳1,000 → ৳700". A delete has no paid part.
                var paid = input is UpdatePurchase edit ? $"paid {Money(doc.PaidAmount)} → {Money(edit.Payments?.Sum(p => p.Amount) ?? 0)}" : null;
                return new Described(Join(doc.Number, doc.Party, Money(doc.GrandTotal), paid), doc.GrandTotal, doc.BranchId);
            }
            case ApprovalKind.StockAdjustment:
            {
                // Built entirely from the requested adjustment; targetId is not used here.
                if (input is not CreateAdjustment adj) return null;
                var w = adj.WarehouseId is { } wid
                    ? await db.Warehouses.AsNoTracking().Where(x => x.Id == wid).Select(x => new { x.Name, x.BranchId }).FirstOrDefaultAsync(ct)
                    : null;
                // A warehouse id that matches no warehouse yields null instead of a summary
                // without a warehouse.
                if (adj.WarehouseId is not null && w is null) return null;
                if (w is not null && !InReach(w.BranchId)) return Denied;
                // No amount is reported. The branch falls back to the pinned branch when there is
                // no warehouse or the warehouse has no branch.
                return new Described(Join(adj.Reason.ToString(), w?.Name, $"{adj.Lines.Count} item(s)"), null, w?.BranchId ?? pinned);
            }
            case ApprovalKind.CostRevaluation:
            {
                if (input is not RevalueStockBulk && input is not RevalueStock) return null;
                // After the type check above, input is one of the two revaluation types, so the
                // cast reaches only RevalueStock.
                var revalWh = input is RevalueStockBulk rvb ? rvb.WarehouseId : ((RevalueStock)input).WarehouseId;
                // A bulk request counts its lines, while a single revaluation counts as one item.
                var lines = input is RevalueStockBulk rvb2 ? rvb2.Lines.Count : 1;
                if (revalWh is not null)
                {
                    var w = await db.Warehouses.AsNoTracking().Where(x => x.Id == revalWh).Select(x => new { x.Name, x.BranchId }).FirstOrDefaultAsync(ct);
                    if (w is null) return null;
                    if (!InReach(w.BranchId)) return Denied;
                    return new Described(Join("Revalue cost", w.Name, $"{lines} item(s)"), null, w.BranchId ?? pinned);
                }
                // With no warehouse there is no branch to check, and the request is filed under
                // the pinned branch.
                return new Described(Join("Revalue cost", null, $"{lines} item(s)"), null, pinned);
            }
            case ApprovalKind.StockAdjustmentDelete:
            {
                // The branch comes from the adjustment's warehouse. If that warehouse is not
                // found, the branch is null, so InReach passes and the pinned branch is used.
                var doc = await db.StockAdjustments.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.Reason, Branch = db.Warehouses.Where(w => w.Id == x.WarehouseId).Select(w => w.BranchId).FirstOrDefault() })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.Branch) ? new Described(Join(doc.Number, doc.Reason.ToString()), null, doc.Branch ?? pinned) : Denied);
            }
            case ApprovalKind.StockTransfer:
            {
                // A transfer is gated on its source warehouse's branch, and its summary is just
                // the number.
                var doc = await db.StockTransfers.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, Branch = db.Warehouses.Where(w => w.Id == x.FromWarehouseId).Select(w => w.BranchId).FirstOrDefault() })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.Branch) ? new Described(doc.Number, null, doc.Branch ?? pinned) : Denied);
            }
            case ApprovalKind.PartyEdit:
            case ApprovalKind.PartyDelete:
            case ApprovalKind.PartyBalanceAdjustment:
            {
                // Parties are loaded without a branch, so these kinds skip the branch gate and
                // file under the pinned branch. Only waive and adjust inputs carry an amount and
                // action text. Balance 2500 with an increase of 300 gives "Name · balance ৳2,500 ·
                // increase ৳300" with Amount 300.
                var doc = await db.Parties.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Name = x.Name, x.Balance })
                    .FirstOrDefaultAsync(ct);
                if (doc is null) return null;
                var amount = input is WaivePartyBalance w1 ? w1.Amount : (input is AdjustPartyBalance a1 ? a1.Amount : (decimal?)null);
                var doing = input is WaivePartyBalance ? "waive" : input is AdjustPartyBalance a2 ? (a2.Increase ? "increase" : "reduce") : null;
                return new Described(Join(doc.Name, $"balance {Money(doc.Balance)}", doing is null ? null : $"{doing} {Money(amount ?? 0)}"), amount, pinned);
            }
            // Unlike the other lookups, the party name here is not filtered for the walk-in party,
            // and there is no branch gate.
            case ApprovalKind.PartyWaiver:
            {
                var doc = await db.PartyWaivers.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { x.Number, x.Amount, Party = db.Parties.Where(p => p.Id == x.PartyId).Select(p => p.Name).FirstOrDefault() })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : new Described(Join(doc.Number, doc.Party, Money(doc.Amount)), doc.Amount, pinned);
            }
            // Return corrections use the plain number with no "Correct" prefix.
            case ApprovalKind.SalesReturnCorrection:
            {
                var doc = await db.SalesReturns.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.GrandTotal, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.BranchId) ? new Described(Join(doc.Number, doc.Party, Money(doc.GrandTotal)), doc.GrandTotal, doc.BranchId) : Denied);
            }
            case ApprovalKind.PurchaseReturnCorrection:
            {
                var doc = await db.PurchaseReturns.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.GrandTotal, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                return doc is null ? null : (InReach(doc.BranchId) ? new Described(Join(doc.Number, doc.Party, Money(doc.GrandTotal)), doc.GrandTotal, doc.BranchId) : Denied);
            }
            case ApprovalKind.ExpenseCorrection: // targetId IS the Payment id
            {
                var doc = await db.Payments.AsNoTracking().Where(x => x.Id == targetId)
                    .Select(x => new { Number = x.Number, x.Amount, Party = db.Parties.Where(p => p.Id == x.PartyId && !p.IsSystemWalkIn).Select(p => p.Name).FirstOrDefault(), x.BranchId })
                    .FirstOrDefaultAsync(ct);
                if (doc is null) return null;
                if (!InReach(doc.BranchId)) return Denied;
                // Reports the stored payment amount. The request's own figures are not consulted.
                return new Described(Join(doc.Number, doc.Party, Money(doc.Amount)), doc.Amount, doc.BranchId);
            }
            case ApprovalKind.AccountAdjust:
            {
                // The account is taken from the input's AccountId, and targetId is ignored.
                var adj = input as AdjustBalanceInput;
                if (adj is null) return null;
                var doc = await db.FinancialAccounts.AsNoTracking().Where(x => x.Id == adj.AccountId)
                    .Select(x => new { Name = x.Name, CurrentBalance = x.CurrentBalance, x.BranchId })
                    .FirstOrDefaultAsync(ct);
                // Amount is the adjustment itself, not the current balance, and "reduce" or "add"
                // follows IsReduction.
                return doc is null ? null : (InReach(doc.BranchId)
                    ? new Described(Join(doc.Name, $"balance {Money(doc.CurrentBalance)}", $"{(adj.IsReduction ? "reduce" : "add")} {Money(adj.Amount)}"), adj.Amount, doc.BranchId)
                    : Denied);
            }
            // Any kind not listed yields null, the same result as a missing target.
            default:
                return null;
        }
    }

    /// <summary>
    /// Uses the invariant culture with thousands separators and up to two decimals, dropping
    /// trailing zeros: 1200 gives "৳1,200" and 1234.5 gives "৳1,234.5".
    /// </summary>
    private static string Money(decimal v) => "৳" + v.ToString("#,0.##", CultureInfo.InvariantCulture);

    private static string Join(params string?[] parts)
    {
        // Null or blank parts are dropped, so Join("S-1", null, "৳10") gives "S-1 · ৳10". The
        // result is cut to 512 characters.
        var s = string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return s.Length > 512 ? s[..512] : s;
    }
}
