/*
 * Nested immutable records that hold dashboard figures inside DashboardService: day and per-user
 * totals, source document rows, past-period figures, open bill balances and party payment terms.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    private sealed record DayTotal(decimal Amount, int Count);

    private sealed record MineAgg(decimal SalesToday, int BillsToday, decimal SalesMonth, int BillsMonth, decimal Collected, decimal Due);

    /// <summary>
    /// Only the first eight values are required; the trailing ones default to null or false, so a
    /// row can be built without the fields that do not apply to it.
    /// </summary>
    private sealed record SrcDoc(
        Guid Id,
        string DocKind,
        DateOnly Date,
        Guid? PartyId,
        string Number,
        decimal Amount,
        DocumentStatus Status,
        DateTimeOffset CreatedAtUtc,
        decimal? Due = null,
        string? CategoryName = null,
        bool Online = false,
        bool Emi = false,
        bool Wholesale = false,
        Guid? ReplacesId = null,
        string? Method = null,
        int? DeliveryStage = null);

    private sealed record PastWindows(PeriodFigures LastSoFar, PeriodFigures LastFull, PeriodFigures YearAgo);

    internal sealed partial record OpenBill
    {
        /// <summary>
        /// Assigns each argument to its init-only property, so an OpenBill is built positionally
        /// yet can still be copied with a with-expression; DueDate may be null.
        /// </summary>
        public OpenBill(Guid PartyId, DateOnly Date, DateOnly? DueDate, decimal Open)
        {
            this.PartyId = PartyId;
            this.Date = Date;
            this.DueDate = DueDate;
            this.Open = Open;
        }

        public Guid PartyId { get; init; }
        public DateOnly Date { get; init; }
        public DateOnly? DueDate { get; init; }
        public decimal Open { get; init; }
    }

    internal sealed record PartyTerms(Guid Id, string Name, int? PaymentTermDays, decimal Balance);

    /// <summary>
    /// UserId is nullable, so a count and amount can also be kept for rows without a user.
    /// </summary>
    internal sealed record UserSum(Guid? UserId, int Count, decimal Amount);

    internal sealed record UserDrawer(Guid UserId, decimal Short, decimal Over);
}
