namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Record that the vendor rejected a warranty claim, with an optional date, note
/// and client reference.
/// </summary>
public sealed record ClaimVendorRejected(DateOnly? On = null, string? Note = null, Guid? ClientRef = null);
