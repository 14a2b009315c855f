using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>One customer payment captured at checkout. <paramref name="FinancialAccountId"/> is
/// optional — null falls back to the store's default account for the method.
/// <paramref name="ConfirmOverCreditLimit"/> is the explicit acknowledge-and-proceed bypass for the
/// customer credit-limit guard (see ICreditLimitGuard).</summary>
public sealed record CheckoutPayment(
    Guid? FinancialAccountId, decimal Amount, PaymentMethod Method, bool ConfirmOverCreditLimit = false);
