/*
 * Two plain input records: one carries everything needed to open an Lc, the other only expiry date
 * and notes.
 */
namespace BusinessPlatform.Application.Purchases;

public sealed record OpenLc(
    string Number,
    Guid BankAccountId,
    Guid SupplierId,
    string Currency,
    decimal AmountFc,
    decimal MarginPercent,
    DateOnly OpenedOn,
    DateOnly? ExpiryOn = null,
    string? Notes = null,
    Guid? ClientRef = null);

public sealed record UpdateLc(DateOnly? ExpiryOn = null, string? Notes = null);
