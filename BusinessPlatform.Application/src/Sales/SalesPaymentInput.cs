/*
 * One payment line: an amount paid through a financial account by a method.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

public sealed record SalesPaymentInput(Guid FinancialAccountId, PaymentMethod Method, decimal Amount);
