namespace BusinessPlatform.Application.Reports;

/// <summary>A single classified GL line.</summary>
public sealed record ScheduleLine(Guid AccountId, string Code, string Name, decimal Amount);

/// <summary>A classification group (e.g. Cash &amp; Bank) with its lines and subtotal.</summary>
public sealed record ScheduleGroup(string Group, IReadOnlyList<ScheduleLine> Lines, decimal Subtotal);

/// <summary>
/// Assets or Liabilities classified into schedule groups. <paramref name="Assets"/> selects
/// the side.
/// </summary>
public sealed record AssetLiabilityReport(DateOnly AsOf, bool Assets,
    IReadOnlyList<ScheduleGroup> Groups, decimal Total);
