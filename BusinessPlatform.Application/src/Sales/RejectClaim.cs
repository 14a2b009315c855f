namespace BusinessPlatform.Application.Sales;

/// <summary>Reject a warranty claim, with an optional rejection note.</summary>
public sealed record RejectClaim(string? Note = null);
