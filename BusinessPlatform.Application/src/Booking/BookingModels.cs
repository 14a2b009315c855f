/*
 * Plain records carrying booking edits, extra product lines, checkout options and the checkout
 * result; CheckoutPayment converts implicitly into BookingCheckout, so a single-payment request
 * can stand in for the fuller checkout options.
 */
using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Booking;

public sealed record UpdateBooking(
    DateOnly CheckIn, DateOnly? CheckOut, decimal Rate,
    Guid? ResourceId = null, Guid? PartyId = null, decimal? Units = null, string? Notes = null,
    TimeOnly? StartTime = null, TimeOnly? EndTime = null, string? SeatNos = null);

public sealed record BookingExtraLine(Guid ProductId, Guid? VariantId, decimal Qty, decimal? Rate = null);

/// <summary>
/// Payments and Extras default to null and both discounts to zero, and the single
/// FinancialAccountId, Amount and Method fields sit alongside the Payments list.
/// </summary>
public sealed record BookingCheckout(IReadOnlyList<SalesPaymentInput>? Payments = null,
                                     decimal DiscountAmount = 0m, decimal DiscountPercent = 0m,
                                     bool ConfirmOverCreditLimit = false,
                                     Guid? FinancialAccountId = null, decimal Amount = 0m, PaymentMethod Method = PaymentMethod.Cash,
                                     IReadOnlyList<BookingExtraLine>? Extras = null,
                                     decimal? ServiceChargePercent = null)
{
    /// <summary>
    /// A null payment yields null; otherwise only the credit-limit flag, account, amount and method
    /// carry over, leaving discounts at zero and Payments, Extras and ServiceChargePercent null.
    /// </summary>
    public static implicit operator BookingCheckout?(CheckoutPayment? p) => p is null ? null
        : new BookingCheckout(ConfirmOverCreditLimit: p.ConfirmOverCreditLimit,
            FinancialAccountId: p.FinancialAccountId, Amount: p.Amount, Method: p.Method);
}

public sealed record BookingCheckoutResult(Guid BookingId, Guid SalesInvoiceId, string InvoiceNumber);
