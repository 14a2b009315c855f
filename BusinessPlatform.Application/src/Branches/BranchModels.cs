namespace BusinessPlatform.Application.Branches;

// ---------- Изгледи ----------

/// <summary>Обект (филиал).</summary>
public sealed record BranchDto(
    Guid Id, string Name, string Code,
    string? AddressLine, string? Phone, string? NumberPrefix,
    bool IsDefault, bool IsActive,
    int WarehouseCount, int CounterCount, int MemberCount);

/// <summary>Каса в обект.</summary>
public sealed record CounterDto(
    Guid Id, Guid BranchId, string BranchName, string Name, string Code,
    Guid CashAccountId, string CashAccountName,
    Guid? WarehouseId, string? WarehouseName,
    bool RequireShift, bool IsActive,
    ShiftSummaryDto? OpenShift);

// ---------- Заявки ----------

/// <summary>Филиал.</summary>
public sealed record SaveBranch(
    string Name, string Code,
    string? AddressLine = null, string? Phone = null, string? NumberPrefix = null,
    bool IsActive = true,
    bool CreateWarehouseAndDrawer = true);
