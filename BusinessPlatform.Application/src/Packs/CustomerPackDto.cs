/*
 * Carries one customer pack for display: its covered product, session and value tallies, sale and
 * expiry dates, status and selling invoice.
 */
using BusinessPlatform.Domain.Packs;

namespace BusinessPlatform.Application.Packs;

/// <summary>
/// ExpiresOn and DaysLeft are both nullable.
/// </summary>
public sealed record CustomerPackDto(
    Guid Id, Guid PartyId, string Name,
    Guid PackProductId, Guid? CoversProductId, string? CoversProductName,
    int SessionsTotal, int SessionsUsed, int SessionsLeft,
    decimal ValueTotal, decimal ValueReleased, decimal ValueLeft, decimal ValueExpired,
    DateOnly SoldOn, DateOnly? ExpiresOn, PackStatus Status,
    Guid SalesInvoiceId, string SalesInvoiceNumber, int? DaysLeft);
