using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Projection for the claim detail page — claim + party/product displays + derived next-steps.
/// </summary>
public sealed record WarrantyClaimDto(
    Guid Id, string Number, WarrantyClaimStatus Status,
    Guid? WarrantyRecordId,
    Guid PartyId, string PartyName, string? PartyPhone,
    Guid ProductId, string ProductName, Guid? VariantId, string? VariantName,
    string? Serial,
    string? Serial2,
    string Fault, DateOnly ReceivedOn, DateOnly? ExpectedOn,
    Guid? VendorPartyId, string? VendorName, DateOnly? SentOn, DateOnly? BackOn,
    WarrantyResolution? Resolution, string? ReplacementSerial, string? Notes,
    bool OutOfWarranty, DateOnly? WarrantyEndsOn,
    Guid? InvoiceId, string? InvoiceNumber,
    bool ReplacedFromStock, DateOnly? ReplacedOn, decimal ReplacementCost, decimal ReceivableAmount,
    bool VendorUnitReceived, decimal VendorUnitValue, string? VendorUnitSerial,
    bool VendorRejected, DateOnly? DeliveredOn,
    IReadOnlyList<string> NextSteps,
    string? SerialLabel = null,
    string? Serial2Label = null);
