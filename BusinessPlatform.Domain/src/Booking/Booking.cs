using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Booking;

/// <summary>One customer booking — a room night, a seat session, a pc hour, or an exam seat.</summary>
public class Booking : TenantEntity, IHoldsAdvance
{
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    /// <summary>
    /// The product being let; ResourceId stays null when no particular resource is assigned.
    /// </summary>
    public Guid ProductId { get; set; }
    public Guid? ResourceId { get; set; }

    public DateOnly CheckIn { get; set; }

    /// <summary>null = open-ended (a seat session with no fixed end time yet).</summary>
    public DateOnly? CheckOut { get; set; }
    /// <summary>
    /// Optional time-of-day window, used for sessions shorter than a day.
    /// </summary>
    public TimeOnly? StartTime { get; set; }
    public TimeOnly? EndTime { get; set; }
    /// <summary>
    /// The advance amount taken against the booking.
    /// </summary>
    public decimal Advance { get; set; }

    /// <summary>The advance's own Payment, null while the booking's advance was never taken.</summary>
    public Guid? AdvancePaymentId { get; set; }

    /// <summary>Advance value applied toward fulfillment during the stay.</summary>
    public decimal AdvanceSettled { get; set; }

    /// <summary>The payment that settled the advance; mutually exclusive with the waiver, NULL until settled.</summary>
    public Guid? AdvanceSettledPaymentId { get; set; }

    /// <summary>OR the waiver that settled it (no cash moves); NULL until settled.</summary>
    public Guid? AdvanceSettledWaiverId { get; set; }

    /// <summary>
    /// Example: an advance of 500 with 200 settled leaves 300.
    /// </summary>
    public decimal AdvanceRemaining => Advance - AdvanceSettled;
    /// <summary>
    /// Rate per unit; Units scales it.
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>Units of the product being let — room nights, seats, pc hours. Defaults 1.</summary>
    public decimal Units { get; set; } = 1m;

    // mirrors SaleStatus semantics, not a literal enum share.
    public BookingStatus Status { get; set; }

    /// <summary>
    /// A free-text note on the booking.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>The invoice issued for the stay; non-null marks the booking fulfilled.</summary>
    public Guid? SalesInvoiceId { get; set; }

    /// <summary>Comma-joined seat numbers for a grouped exam-seat request — NULL on every ordinary booking.</summary>
    public string? SeatNos { get; set; }

    /// <summary>Set only on rows a grouped exam-seat request wrote, shared by every seat of that request. NULL on every ordinary booking.</summary>
    public Guid? SeriesId { get; set; }
}
