/*
 * Records carry SMS log query filters in, and a paged row list with per-source totals out.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

public sealed record SmsLogSourceStatDto(SmsLogSource Source, int Messages, int Segments, int Failed);

public sealed record SmsLogPageDto(
    PagedResult<SmsLogRowDto> List,
    IReadOnlyList<SmsLogSourceStatDto> Summary,
    int Days
);

/// <summary>
/// Null filter fields can be omitted, while Days and the paging values are required.
/// </summary>
public sealed record SmsLogQuery(
    SmsLogSource? Source,
    bool? Failed,
    string? Search,
    Guid? OwnerUserId,
    int Days,
    int Page,
    int PageSize
);
