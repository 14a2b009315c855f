using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Services;

/// <summary>
/// A timed customer booking assigned to a provider — or a service order taken
/// in (a device to repair, a prescription to fill) with a delivery date and
/// an advance. Billing it raises one invoice.
/// </summary>
public class Appointment : TenantEntity, IHoldsAdvance
{
    public string Number { get; set; } = null!;
    public Guid PartyId { get; set; }
    public Guid? ProviderId { get; set; }
    public DateTimeOffset ScheduledStartUtc { get; set; }
    public DateTimeOffset? ScheduledEndUtc { get; set; }
    public AppointmentStatus Status { get; set; } = AppointmentStatus.Scheduled;
    public string? Notes { get; set; }
    public Guid? SalesInvoiceId { get; set; }
    /// <summary>Client-generated idempotency key.</summary>
    public Guid? ClientRef { get; set; }
    /// <summary>The provider who referred the customer.</summary>
    public Guid? ReferrerId { get; set; }

    // Service-order header
    public DateOnly? DeliveryDate { get; set; }
    public DateTimeOffset? ReadyAtUtc { get; set; }
    public string? Device { get; set; }
    public string? DeviceSerial { get; set; }
    public string? Accessories { get; set; }
    public string? Prescription { get; set; }
    /// <summary>Closed as a diagnosis only.</summary>
    public bool DiagnosticOnly { get; set; }
    /// <summary>A free follow-up visit of an earlier order.</summary>
    public bool FreeFollowUp { get; set; }
    /// <summary>Queue token, unique per <see cref="TokenDay"/>.</summary>
    public int? Token { get; set; }
    public DateOnly? TokenDay { get; set; }

    // Advance (IHoldsAdvance)
    public decimal Advance { get; set; }
    public Guid? AdvancePaymentId { get; set; }
    public decimal AdvanceSettled { get; set; }
    public Guid? AdvanceSettledPaymentId { get; set; }
    public Guid? AdvanceSettledWaiverId { get; set; }
    /// <summary>Example: an advance of 500 with 200 settled leaves 300.</summary>
    public decimal AdvanceRemaining => Advance - AdvanceSettled;

    public ICollection<AppointmentLine> Lines { get; set; } = new List<AppointmentLine>();
}

/// <summary>One booked item of an appointment, optionally with its own provider.</summary>
public class AppointmentLine : TenantEntity
{
    public Guid AppointmentId { get; set; }
    public Appointment Appointment { get; set; } = null!;
    public Guid ProductId { get; set; }
    public Guid? ProviderId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public string? Note { get; set; }
}
