namespace BusinessPlatform.Application.Common;

/// <summary>Money the owner puts in, optionally into a given financial account.</summary>
public sealed record OwnerTopUp(decimal Amount, Guid? FinancialAccountId = null);
