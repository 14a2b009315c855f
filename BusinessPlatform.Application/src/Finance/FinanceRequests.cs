/*
 * Immutable records carrying the input for saving accounts, adjusting balances, transferring money
 * and allocating payments; being records, each compares by value.
 */
namespace BusinessPlatform.Application.Finance;

using BusinessPlatform.Domain.Enums;

/// <summary>Create/update a money account.</summary>
public sealed record SaveFinancialAccount(string Name, FinancialAccountType Type, string AccountNumber, decimal OpeningBalance, bool IsDefault, bool IsActive = true, Guid? BranchId = null, bool SetBranch = false, string? Provider = null, bool? IsAgent = null);

/// <summary>
/// IsReduction is a separate flag beside Amount, and ClientRef is null unless a caller supplies it.
/// </summary>
public sealed record AdjustBalanceInput(Guid AccountId, decimal Amount, bool IsReduction, DateOnly Date, string Remarks, Guid? ClientRef = null);

/// <summary>
/// Optional trailing values default when omitted: ClientRef to null and IsReplay to false.
/// </summary>
public sealed record TransferMoneyInput(Guid FromAccountId, Guid ToAccountId, decimal Amount, DateOnly Date, string Remarks, Guid? ClientRef = null, bool IsReplay = false);

/// <summary>
/// Pairs a target kind with its document id and amount.
/// </summary>
public sealed record PaymentAllocationInput(AllocationTargetType TargetType, Guid TargetDocumentId, decimal Amount);
