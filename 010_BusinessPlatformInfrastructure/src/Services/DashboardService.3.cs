using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    private sealed partial record ProdAgg
    {
        /// <summary>
        /// Properties read and write the backing fields declared in the other part of this partial
        /// record, so value equality and with-copies go through those fields.
        /// </summary>
        public Guid ProductId { get => abds; init => abds = value; }
        public decimal Amount { get => abdt; init => abdt = value; }
        public decimal Qty { get => abdu; init => abdu = value; }
    }

    private sealed record DayTotal(decimal Amount, int Count);

    private sealed record MineAgg(decimal SalesToday, int BillsToday, decimal SalesMonth, int BillsMonth, decimal Collected, decimal Due);

    /// <summary>
    /// Optional members default to null or false, so callers set only what a document kind carries.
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
        /// Explicit constructor for a partial record whose properties are declared elsewhere; it
        /// assigns each argument unchanged, so Open and a null DueDate pass through with no checks.
        /// </summary>
        public OpenBill(Guid PartyId, DateOnly Date, DateOnly? DueDate, decimal Open)
        {
            this.PartyId = PartyId;
            this.Date = Date;
            this.DueDate = DueDate;
            this.Open = Open;
        }
    }
}
