/*
 * Holds one sales payment: account name, payment method, amount and an optional account id.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

public sealed record SalesPaymentDto(
    string AccountName,
    PaymentMethod Method,
    decimal Amount,
    Guid? AccountId = null);
