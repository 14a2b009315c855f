/*
 * Immutable records that carry a lifetime agreement's data and a request to email its PDF.
 */
namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Groups license, customer, plan, pricing, payment and seller details; customer contacts, document
/// number, order and payment fields and the cloud-services end date may be null.
/// </summary>
public sealed record LifetimeAgreementDto(
    Guid LicenseId,
    string? DocumentNumber,
    DateTimeOffset IssuedAtUtc,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerEmail,
    string? OrderRef,
    string PlanCode,
    string PlanName,
    string Product,
    int Computers,
    int Phones,
    IReadOnlyList<string> Entitlements,
    DateTimeOffset? CloudServicesUntilUtc,
    string KeyHint,
    decimal ListPrice,
    decimal Discount,
    string? DiscountLabel,
    decimal Amount,
    string? PaymentMethod,
    string? PaymentReference,
    bool Complimentary,
    LifetimeAgreementSettingsDto Seller);

/// <summary>
/// The PDF arrives as base64 text; To and Locale are null when omitted.
/// </summary>
public sealed record EmailLifetimeAgreementInput(string PdfBase64, string? To = null, string? Locale = null);
