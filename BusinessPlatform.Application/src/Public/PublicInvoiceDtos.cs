/*
 * Immutable records carry an invoice for public viewing: the invoice's header, lines and totals,
 * grouped with shop and print settings into one page record, plus a record holding a lookup query
 * string.
 */
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Public;

/// <summary>
/// The trailing parameters have defaults, so callers can leave out branch and party address
/// details, the credit amount (zero) and the job.
/// </summary>
public sealed record PublicInvoiceDto(
    string Number,
    DateOnly Date,
    DateTimeOffset CreatedAtUtc,
    DocumentStatus Status,
    string? PartyName,
    string? PartyPhone,
    IReadOnlyList<PublicInvoiceLineDto> Lines,
    decimal SubTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal ChargesTotal,
    string ChargesLabel,
    decimal RoundOff,
    decimal GrandTotal,
    decimal PaidAmount,
    decimal RewardRedeemed,
    decimal ReturnedTotal,
    decimal ReturnSettled,
    string? CouponCode,
    decimal CouponDiscount,
    string? Notes,
    string? BranchName = null,
    string? BranchAddress = null,
    string? BranchPhone = null,
    string? PartyAddress = null,
    // Customer store credit applied to this bill
    decimal CreditApplied = 0m,
    // Linked job card, when present
    JobBillInfoDto? Job = null);

/// <summary>
/// Bundles the shop, the invoice and its print settings into one value.
/// </summary>
public sealed record PublicInvoicePage(
    PublicShopDto Shop,
    PublicInvoiceDto Invoice,
    InvoicePrintSettingsDto Print);

public sealed record PublicLookup(string Query);
