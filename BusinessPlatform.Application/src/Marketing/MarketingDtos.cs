/*
 * Immutable records that carry marketing report data: per-source acquisition rows and per-campaign
 * rows, each wrapped in a report with its day count and touch value.
 */
using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// ShopOpened and Sold default to zero, so callers may omit them.
/// </summary>
public sealed record AcquisitionRow(
    string Source,
    string Medium,
    string Campaign,
    int Signups,
    int Paying,
    int Cancelled,
    decimal Revenue,
    int ShopOpened = 0,
    int Sold = 0);

public sealed record AcquisitionReportDto(
    int Days,
    string Touch,
    int Signups,
    int Attributed,
    IReadOnlyList<AcquisitionRow> Rows);

public sealed record CampaignRow(
    string Platform,
    string Campaign,
    decimal Spend,
    int Clicks,
    int Impressions,
    int Signups,
    int Trials,
    int Paying,
    decimal Revenue,
    bool HasSpend);

/// <summary>
/// LastSyncedAtUtc is nullable, so a report can carry no sync time.
/// </summary>
public sealed record CampaignReportDto(
    int Days,
    string Touch,
    IReadOnlyList<CampaignRow> Rows,
    bool MetaSyncConfigured,
    DateTimeOffset? LastSyncedAtUtc);
