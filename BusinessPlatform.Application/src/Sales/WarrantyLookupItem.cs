/*
 * Holds one warranty lookup row as an immutable record that joins invoice, party, product, variant
 * and serial data with warranty dates and status.
 */
namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Every id except ProductId is nullable, so a row can lack a warranty record, invoice, party,
/// variant or open claim.
/// </summary>
public sealed record WarrantyLookupItem(
    Guid? WarrantyRecordId,
    Guid? InvoiceId,
    string InvoiceNumber,
    Guid? PartyId,
    string PartyName,
    string? PartyPhone,
    Guid ProductId,
    string ProductName,
    Guid? VariantId,
    string? VariantName,
    string? Serial,
    string? Serial2,
    DateOnly? StartDate,
    DateOnly? EndDate,
    bool Lifetime,
    bool InWarranty,
    Guid? OpenClaimId,
    string? OpenClaimNumber);
