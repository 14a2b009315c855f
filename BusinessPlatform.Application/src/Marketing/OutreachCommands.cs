/*
 * Immutable input records for recording a checkout attempt and for later changing it.
 */
using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;

public sealed record CaptureCheckoutInput(Guid ClientRef, string Product, string PlanName, decimal Value,
    string CurrencyCode, string? Phone, string? Email, string? FullName);
/// <summary>
/// Both fields are nullable, so either may be left unset.
/// </summary>
public sealed record UpdateCheckoutInput(CheckoutAttemptStatus? Status, string? Note);
