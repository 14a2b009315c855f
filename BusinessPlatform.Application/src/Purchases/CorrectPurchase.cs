namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Correct a stock-IN purchase. The old one is voided and a fully fresh one takes its place, and the audit
/// ties the two together so nothing is lost. Raw inputs only.
/// </summary>
public sealed record CorrectPurchase(CreatePurchase Purchase, string Reason = null);
