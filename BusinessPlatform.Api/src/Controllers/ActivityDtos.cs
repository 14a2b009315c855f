namespace BusinessPlatform.Api.Controllers;

/// <summary>One grouped change inside an activity row.</summary>
public sealed record ActivityChangeDto(
    string Type, Guid Id, string Op, string Label, string Product,
    IReadOnlyList<ActivityFieldDto> Fields);

/// <summary>The user/module filter facets of the trail.</summary>
public sealed record ActivityFacetDto(string Key, string Label, int Count);

/// <summary>The server-resolved filtered page the trail renders as-is.</summary>
public sealed record ActivityPageDto(
    IReadOnlyList<ActivityRowDto> Items,
    int Total,
    int Page,
    int PageSize,
    IReadOnlyList<ActivityFacetDto> People,
    IReadOnlyList<ActivityFacetDto> Modules,
    int RetentionMonths = 3,
    int MessageRetentionMonths = 12);
