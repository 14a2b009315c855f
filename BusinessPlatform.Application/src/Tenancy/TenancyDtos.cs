/*
 * Immutable records carry tenancy requests and results: member updates, a business-data wipe
 * request with scope, confirmation name and reason, a preview of affected tables with row and file
 * counts and kept groups, a wipe summary, and a business type's capabilities.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// RoleName is optional and is null when the caller omits it.
/// </summary>
public sealed record UpdateMemberInput(BusinessRole Role, ModuleAccess Permissions, bool IsActive, string? RoleName = null);

/// <summary>入力スコープに応じて事業所データを初期化する要求。</summary>
public sealed record WipeBusinessDataInput(BusinessDataScope Scope, string ConfirmName, string? Reason);

/// <summary>初期化対象テーブルと件数。</summary>
public sealed record BusinessDataWipeTableDto(string Table, string Group, long Rows);

/// <summary>初期化プレビューの明細：対象テーブル・ファイル数・残す事業情報グループ。</summary>
public sealed record BusinessDataWipePreviewDto(
    BusinessDataScope Scope,
    string ScopeLabel,
    IReadOnlyList<BusinessDataWipeTableDto> Tables,
    long TotalRows,
    int FilesToDelete,
    int FilesToKeep,
    IReadOnlyList<string> KeptGroups);

/// <summary>初期化結果のサマリ。</summary>
public sealed record BusinessDataWipeResultDto(
    BusinessDataScope Scope,
    int TablesCleared,
    long RowsDeleted,
    int FilesQueuedForDeletion,
    string BusinessName);

/// <summary>
/// DefaultWholesalePrice is false unless a caller passes true.
/// </summary>
public sealed record BusinessTypeProfile(BusinessCapabilities Capabilities, bool DefaultWholesalePrice = false);
