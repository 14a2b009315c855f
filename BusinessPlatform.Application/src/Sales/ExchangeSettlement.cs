namespace BusinessPlatform.Application.Sales;

/// <summary>Exchange settlement direction.</summary>
public enum ExchangeSettlement { Money, Account }
