using System;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// A warranty claim row for display: receipt, status, product and variant,
/// the customer, and the vendor.
/// </summary>
public sealed record WarrantyClaimListItem(
    Guid Id,
    string Number,
    WarrantyClaimStatus Status,
    DateOnly ReceivedOn,
    DateOnly? ExpectedOn,
    string PartyName,
    string ProductName,
    string VariantName,
    string Serial,
    string Fault,
    string VendorName,
    bool OutOfWarranty,
    bool ReplacedFromStock,
    bool VendorOpen);
