using System;
using System.Collections.Generic;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Services;

/// <summary>
/// Positional record, so two items compare equal only when every value matches; the trailing
/// parameters default to null, zero or false, so callers may leave them out.
/// </summary>
public sealed record AppointmentListItem(Guid Id, string Number, string PartyName, string ProviderName,
    DateTimeOffset ScheduledStartUtc, AppointmentStatus Status, int ItemCount, decimal Total, Guid? SalesInvoiceId,
    Guid? ProviderId = null, DateTimeOffset? ScheduledEndUtc = null, string? Notes = null, DateOnly? DeliveryDate = null,
    decimal Advance = 0, decimal AdvanceRemaining = 0, DateTimeOffset? ReadyAtUtc = null, string? Device = null, int? Token = null,
    bool FreeFollowUp = false);

public sealed record SaveAppointmentLines(IReadOnlyList<AppointmentLineInput> Lines);

/// <summary>
/// ClientRef defaults to null when not supplied, and Amount is stored as given with no range check
/// here.
/// </summary>
public sealed record TakeAdvance(Guid FinancialAccountId, PaymentMethod Method, decimal Amount, Guid? ClientRef = null);

public sealed record UpdateOrder(DateOnly? DeliveryDate, OrderDetails Details);

/// <summary>
/// ProductId is optional and defaults to null.
/// </summary>
public sealed record DiagnosticOnlyInput(decimal Fee, Guid? ProductId = null);
