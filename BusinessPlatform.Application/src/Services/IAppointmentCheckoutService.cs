using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Services;

/// <summary>Result of an appointment checkout: linked invoice reference.</summary>
public sealed record AppointmentCheckoutResult(Guid AppointmentId, Guid SalesInvoiceId, string InvoiceNumber);

/// <summary>
/// Inputs for paying off an appointment in one step: pack redemptions, discounts, credit-limit
/// confirmation, and one or more tender lines.
/// </summary>
public sealed record AppointmentCheckout(
    IReadOnlyList<SalesPaymentInput>? Payments = null,
    decimal DiscountAmount = 0m,
    decimal DiscountPercent = 0m,
    bool ConfirmOverCreditLimit = false,
    Guid? FinancialAccountId = null,
    decimal Amount = 0m,
    PaymentMethod Method = PaymentMethod.Cash,
    IReadOnlyList<PackRedeemPick>? Redeem = null,
    Guid? ReferrerId = null);

/// <summary>Selects one pack to redeem against one appointment order line.</summary>
public sealed record PackRedeemPick(Guid AppointmentLineId, Guid PackId);
