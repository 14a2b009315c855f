using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// One payment's allocation to a single target, the unit summed for cash balances. A payment
    /// split across several targets yields several rows sharing PaymentId.
    /// </summary>
    private sealed class AllocRow
    {
        public Guid PaymentId { get; init; }
        public Guid TargetId { get; init; }
        public decimal Amount { get; init; }
        public PaymentMethod Method { get; init; }
        /// <summary>
        /// Identifies who recorded the payment, used to attribute it to a seller.
        /// </summary>
        public Guid By { get; init; }
    }

    /// <summary>
    /// Mutable per-seller accumulator; plain fields rather than properties so totals can be added
    /// in place while rows are scanned. Every counter starts at zero.
    /// </summary>
    private sealed class SellerTally
    {
        public int Bills;
        public int Cancelled;
        public decimal Sales;
        public decimal Discount;
        public decimal Owed;
        public decimal Collected;
        public decimal Returns;
        public decimal DueIn;
    }

    private sealed partial record CancelledCashbook
    {
    }

    /// <summary>
    /// Source document of a movement: its number, the party, whether it was
    /// cancelled and what replaced it.
    /// </summary>
    private readonly record struct MovementSource(
        string? Number, string? Party, bool Cancelled = false, string? ReplacedBy = null);

    /// <summary>
    /// Seller scope of a report: any seller, a specific user or a specific employee.
    /// </summary>
    private readonly record struct Seller(bool Any, Guid? User, Guid? Employee);
}
