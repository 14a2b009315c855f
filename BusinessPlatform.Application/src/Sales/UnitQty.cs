namespace BusinessPlatform.Application.Sales;

/// <summary>One unit model and the total quantity of the sale's serial rows with that model.</summary>
public sealed record UnitQty(string Unit, decimal Qty);
