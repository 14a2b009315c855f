using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Codes the 주력품목 분석 슬라이드 derives from the two-year revenue trend, read by the model without parsing
/// rendered prose. It mirrors <see cref="CashRunwayInsight"/>: <c>Growth</c> (year-over-year revenue up),
/// <c>Decline</c> (down), <c>Flat</c> (essentially unchanged), or <c>Unknown</c> (the prior year is missing or zero,
/// so a ratio would be invented). The <see cref="Facts"/> carry both year totals and the year-over-year change.
/// </summary>
public sealed record ProductAnalysisInsight(string Kind, string Tone, IReadOnlyDictionary<string, string> Facts);
