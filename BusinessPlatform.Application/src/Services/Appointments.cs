using BusinessPlatform.Application.Booking;

namespace BusinessPlatform.Application.Services;

/// <summary>
/// Appointments — timed customer bookings that get assigned to a staff member — separate from <see cref="ServiceJob"/>
/// (work that moves through department stages).
/// </summary>
public sealed record AppointmentLineInput(Guid ProductId, Guid? ProviderId, decimal Qty, decimal Rate, string? Note = null);

/// <summary>
/// An appointment needs only a start; the end, party and provider may be left null. Every header
/// field after Lines defaults to null, so callers that pass only the first six values still
/// compile.
/// </summary>
public sealed record CreateAppointment(
    Guid? PartyId,
    Guid? ProviderId,
    DateTimeOffset ScheduledStartUtc,
    DateTimeOffset? ScheduledEndUtc,
    string? Notes,
    IReadOnlyList<AppointmentLineInput> Lines,
    // The order header — delivery date, any advance, call-center details (device / serial / accessories / prescription);
    // all optional, so the simple form creates the same appointment as before.
    DateOnly? DeliveryDate = null,
    BookingAdvance? Advance = null,
    OrderDetails? Details = null,
    // Where the order came from — a client's id and the referring client's id.
    Guid? ClientRef = null,
    Guid? ReferrerId = null);

/// <summary>
/// Each field defaults to null, so any subset of device details can be given.
/// </summary>
public sealed record OrderDetails(string? Device = null, string? DeviceSerial = null, string? Accessories = null, string? Prescription = null);
