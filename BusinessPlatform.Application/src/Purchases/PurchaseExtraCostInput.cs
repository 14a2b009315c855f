namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// One OTHER cost on the purchase — freight, packing, clearing… Not something the supplier invoiced. Raw
/// <see cref="Label"/> and <see cref="Amount"/>.
/// </summary>
public sealed record PurchaseExtraCostInput(string Label, decimal Amount);
