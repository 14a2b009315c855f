using System.Text.RegularExpressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using SalesInvoice = BusinessPlatform.Domain.Sales.SalesInvoice;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The report engine.</summary>
public sealed partial class ReportService : IReportService
{
    // Receipts allocated to sale documents, joined to the live incoming payments that carry them.
    private IQueryable<AllocRow> ReceiptsOnBills(DateOnly? lo, DateOnly hi) =>
        _db.PaymentAllocations.AsNoTracking()
            .Where(a => a.TargetType == AllocationTargetType.SalesInvoice)
            .Join(LivePayments(lo, hi).Where(p => p.Direction == PaymentDirection.In),
                a => a.PaymentId, p => p.Id,
                (a, p) => new AllocRow
                {
                    PaymentId = p.Id,
                    TargetId = a.TargetDocumentId,
                    Amount = a.AllocatedAmount,
                    Method = p.Method,
                    By = p.CreatedByUserId,
                });

    // Cancelled originals (not the ones replaced by a corrected invoice), dated by when they were
    // cancelled where that is known, otherwise by the document date.
    private IQueryable<SalesInvoice> CancelledIn(DateOnly from, DateOnly to)
    {
        // Shop-day bounds as UTC instants with an exclusive end: with the fixed +06:00 offset, 1
        // to 3 March in shop time becomes 28 Feb 18:00 UTC up to, but not including, 3 Mar 18:00
        // UTC.
        var lo = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), ShopOffset).ToUniversalTime();
        var hi = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), ShopOffset).ToUniversalTime();
        // Only the stamped moment is used when a cancellation time exists, so an invoice dated
        // inside the range but cancelled after it is left out. The document date is compared
        // inclusively on both ends.
        return Invoices().Where(i => i.Status == DocumentStatus.Cancelled && i.ReplacedByInvoiceId == null
            && (i.CancelledAtUtc != null ? i.CancelledAtUtc >= lo && i.CancelledAtUtc < hi : i.Date >= from && i.Date <= to));
    }

    /// <summary>
    /// The soft-delete filter is lifted so accounts marked deleted still appear. Accounts with no
    /// branch are shared and show under every branch. A null _branch shows every account.
    /// </summary>
    private IQueryable<FinancialAccount> VisibleAccounts(bool allKinds) =>
        _db.FinancialAccounts.IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(a => _branch == null || a.BranchId == _branch || a.BranchId == null)
            .Where(a => allKinds || a.Type == FinancialAccountType.Cash);

    /// <summary>
    /// Every type other than Cash and Bank is labelled "Mfs".
    /// </summary>
    private static string KindOf(FinancialAccountType type) => type switch
    {
        FinancialAccountType.Cash => "Cash",
        FinancialAccountType.Bank => "Bank",
        _ => "Mfs",
    };

    /// <summary>
    /// Matches 2 to 5 capital letters, a 4-digit group and a number, such as "INV-2024-17".
    /// </summary>
    private static readonly Regex DocNumberPattern = new(@"\b[A-Z]{2,5}-\d{4}-\d+\b", RegexOptions.Compiled);

    // The day in the shop's civil time, as UTC bounds (a fixed +06:00, no DST):
    // sales/expenses are dated in shop time, the account ledger is stamped UTC.
    private static readonly TimeSpan ShopOffset = TimeSpan.FromHours(6);

    /// <summary>
    /// Order matters: the target type wins over the memo, and "Loan repayment " must be tested
    /// before "Loan ". A null memo falls through to Receipt or Payment. Only the "Transfer" prefix
    /// ignores case.
    /// </summary>
    internal static string MovementLabel(AllocationTargetType? t, string memo, decimal inAmt) => t switch
    {
        AllocationTargetType.SalesInvoice => "Sale",
        AllocationTargetType.Purchase => "Purchase",
        AllocationTargetType.SalesReturn => "Sales Return",
        AllocationTargetType.PurchaseReturn => "Purchase Return",
        _ when memo?.StartsWith("Transfer", StringComparison.OrdinalIgnoreCase) == true => "Transfer",
        _ when memo?.StartsWith("Cancelled ", StringComparison.Ordinal) == true => "Cancelled",
        _ when memo?.StartsWith("Corrected ", StringComparison.Ordinal) == true => "Corrected",
        _ when memo?.StartsWith("Owner top-up — ", StringComparison.Ordinal) == true => "Owner top-up",
        _ when memo?.StartsWith("Owner equity ", StringComparison.Ordinal) == true => inAmt > 0 ? "Capital in" : "Owner drawing",
        _ when memo?.StartsWith("Loan repayment ", StringComparison.Ordinal) == true => "Loan repayment",
        _ when memo?.StartsWith("Loan ", StringComparison.Ordinal) == true => "Loan received",
        _ when memo?.StartsWith("Asset purchase ", StringComparison.Ordinal) == true => "Asset purchase",
        _ when memo?.StartsWith("Asset disposal ", StringComparison.Ordinal) == true => "Asset sale",
        _ => inAmt > 0 ? "Receipt" : "Payment",
    };

    // What is still outstanding on a document after its receipts and returns; an over-settlement
    // counts as nothing outstanding.
    internal static decimal Outstanding(decimal grandTotal, (decimal Receipt, decimal Return) effect) => Math.Max(0, grandTotal - effect.Receipt - effect.Return);

    // The number formed by the leading digits of a code; 0 when there are none.
    internal static int LeadingNumber(string code)
    {
        // The parse result is ignored, so leading digits that overflow an int give 0, the same as
        // no digits. For "0042AB" the result is 42. A null code throws.
        int.TryParse(new string(code.TakeWhile(char.IsDigit).ToArray()), out int sequence);
        return sequence;
    }

    private sealed record DocMarks(bool Wholesale, bool Cancelled, DocumentLink? Replaces, DocumentLink? ReplacedBy, CourierParcelSummary? Parcel);

    private sealed record DocAgg(Guid Id, decimal Amount);

    private sealed partial record CancelledCashbook(Guid Id, CashbookKind Kind, Guid CategoryId, DateOnly Date, string Number, Guid? PartyId,
        decimal Amount, decimal TaxAmount, DateOnly ReversedOn, string Category, string PartyName);
}
