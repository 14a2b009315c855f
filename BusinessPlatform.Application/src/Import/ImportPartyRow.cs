/*
 * Carries one row of party data for import as an immutable positional record.
 */
namespace BusinessPlatform.Application.Import;

/// <summary>
/// Only Name must be given; every other field defaults to null when left out.
/// </summary>
public sealed record ImportPartyRow(
    string Name,
    string? Type = null,
    string? Phone = null,
    string? WhatsApp = null,
    string? Email = null,
    string? Address = null,
    string? City = null,
    string? TaxId = null,
    decimal? CreditLimit = null,
    int? PaymentTermDays = null,
    decimal? OpeningBalance = null);
