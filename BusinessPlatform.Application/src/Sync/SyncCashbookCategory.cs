using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Sync shape for one finance-module <c>CashbookCategory</c> row
/// (Id/Name/Kind + active/deleted).
/// </summary>
public sealed record SyncCashbookCategory(
    Guid Id,
    string Name,
    CashbookKind Kind,
    bool IsActive,
    bool IsDeleted);
