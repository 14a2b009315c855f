/*
 * Wraps a complete replacement payment request with an optional, nullable reason.
 */
namespace BusinessPlatform.Application.Finance;

public sealed record CorrectPayment(CreatePayment Payment, string? Reason = null);
