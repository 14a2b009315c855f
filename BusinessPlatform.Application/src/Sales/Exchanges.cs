/*
 * Carries an exchange request, pairing lines to return with new sale lines plus optional settings
 * with defaults, and a result pairing the created return and sale with the settled amounts.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

public sealed record ExchangeInput(Guid ClientRef,
    IReadOnlyList<SalesReturnLineInput> ReturnLines, IReadOnlyList<SalesLineInput> NewLines,
    Guid? AccountId = null, PaymentMethod Method = PaymentMethod.Cash,
    ExchangeSettlement Settlement = ExchangeSettlement.Money,
    DateOnly? Date = null, Guid? WarehouseId = null, Guid? CounterId = null, string? Notes = null,
    decimal? TaxRate = null, bool ConfirmOverCreditLimit = false, decimal? ExpectedNet = null);

public sealed record ExchangeResultDto(
    Guid ReturnId, string ReturnNumber, Guid SaleId, string SaleNumber,
    decimal ReturnValue, decimal NewTotal,
    decimal Received, decimal Refunded, decimal AddedToDue, decimal CreditKept)
{
    /// <summary>
    /// Adds Received and AddedToDue, then subtracts Refunded and CreditKept; e.g. 50 received plus
    /// 20 added to due gives 70, while 30 refunded alone gives -30.
    /// </summary>
    public decimal Net => Received + AddedToDue - Refunded - CreditKept;
}
