/*
 * Defines immutable records that carry an appointment, its product lines, and its provider,
 * schedule, status, advance and invoice data.
 */
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Services;

/// <summary>
/// Note and Id default to null, so callers may omit them.
/// </summary>
public sealed record AppointmentLineDto(
    Guid ProductId, string ProductName,
    Guid? ProviderId, string ProviderName,
    decimal Qty, decimal Rate,
    string? Note = null, Guid? Id = null);

/// <summary>
/// Every parameter from DeliveryDate onward has a default, so a caller needs to supply only the
/// first twelve, ending with Lines.
/// </summary>
public sealed record AppointmentDto(
    Guid Id, string Number, Guid PartyId, string PartyName,
    Guid? ProviderId, string ProviderName,
    DateTimeOffset ScheduledStartUtc, DateTimeOffset? ScheduledEndUtc,
    AppointmentStatus Status, string? Notes, Guid? SalesInvoiceId,
    IReadOnlyList<AppointmentLineDto> Lines,
    DateOnly? DeliveryDate = null,
    decimal Advance = 0, decimal AdvanceRemaining = 0,
    DateTimeOffset? ReadyAtUtc = null,
    OrderDetails? Details = null,
    bool DiagnosticOnly = false,
    int? Token = null,
    bool FreeFollowUp = false,
    AdvanceOutcome? AdvanceOutcome = null,
    Guid? ReferrerId = null,
    string? ReferrerName = null);
