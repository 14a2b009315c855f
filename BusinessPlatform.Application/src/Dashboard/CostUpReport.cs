using System.Collections.Generic;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// Report 13 — products whose latest unit cost is above their prior
/// recorded unit cost (cost moved up on a purchase). The dashboard card
/// also carries the headline <see cref="Total"/> count.
/// </summary>
public sealed record CostUpReport(int Total, System.Collections.Generic.IReadOnlyList<CostUpRow> Rows);
