using System;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Deliver a warranty claim with its resolution, an optional replacement serial,
/// date and notes.
/// </summary>
public sealed record DeliverClaim(
    WarrantyResolution Resolution,
    string? ReplacementSerial = null,
    DateOnly? On = null,
    string? Notes = null);
