namespace BusinessPlatform.Application.Sales;

/// <summary>BRD §5.8 FR-4.8 exchange settlement direction (BUILD_PLAN Q6).</summary>
public enum ExchangeSettlement { Money, Account }
