using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Jewellery;

/// <summary>One valued line of old gold taken in exchange.</summary>
public sealed record OldGoldLineDto(
    string Karat,
    decimal WeightRoti,
    decimal Grams,
    decimal CutPercent,
    decimal BuyRatePerVori,
    decimal GrossValue,
    decimal Value,
    string? Note);

/// <summary>A jewellery bill: the sale plus the old gold handed in against it.</summary>
public sealed record JewelleryBillInput(
    CreateSalesInvoice Sale,
    IReadOnlyList<OldGoldInput> OldGold,
    Guid ClientRef);

/// <summary>Old-gold valuation result.</summary>
public sealed record OldGoldQuote(
    IReadOnlyList<OldGoldLineDto> Lines,
    decimal Total);

/// <summary>Outcome of a jewellery bill; PriorDues is the arrears the customer
/// carried into this bill (0 for new customers).</summary>
public sealed record JewelleryBillResult(
    SalesInvoiceDto Sale,
    Guid? OldGoldPurchaseId,
    string? OldGoldPurchaseNumber,
    decimal OldGoldTotal,
    decimal OldGoldSetAgainstBill,
    decimal NetPayable,
    IReadOnlyList<OldGoldLineDto> OldGold,
    decimal PriorDues = 0m);

/// <summary>One row of sold gold, by karat and weight.</summary>
public sealed record GoldSoldRow(
    string Karat,
    decimal WeightRoti,
    string WeightText,
    decimal Grams,
    decimal GoldValue,
    decimal Making,
    decimal ExtraCharge,
    decimal Revenue);
