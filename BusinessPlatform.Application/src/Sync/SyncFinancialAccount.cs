using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Sync shape for one finance-module <c>FinancialAccount</c> row.
/// </summary>
/// <remarks>
/// <see cref="CurrentBalance"/> carries the account's current balance as it
/// is sent. <see cref="IsDefault"/> is the default-account flag.
/// <see cref="BranchId"/> is optional.
/// </remarks>
public sealed record SyncFinancialAccount(
    Guid Id,
    string Name,
    FinancialAccountType Type,
    decimal CurrentBalance,
    bool IsDefault,
    bool IsActive,
    bool IsDeleted,
    Guid? BranchId = null);
