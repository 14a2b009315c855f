using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>Takes stock out of the booth (+ optional cash float) for a trip or day (ST 3.5).</summary>
public sealed record StartVanTrip(
    Guid EmployeeId,
    DateOnly Date,
    IReadOnlyList<VanTripLineInput> Lines,
    Guid? SourceWarehouseId = null,
    Guid? VanWarehouseId = null,
    Guid? CashAccountId = null,
    string? Note = null,
    Guid? ClientRef = null);
