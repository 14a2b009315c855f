/*
 * Holds agreement settings in an immutable record: company contact details, logo and signature
 * URLs, signatory, two terms texts and two flags.
 */
namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Positional record, so two instances are equal when every field matches by value.
/// </summary>
public sealed record LifetimeAgreementSettingsDto(string CompanyName, string Address, string Phone, string Email, string Website, string LogoUrl, string SignatoryName, string SignatoryTitle, string SignatureUrl, bool ShowSignature, string TermsEn, string TermsBn, bool AutoEmail);
