using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// Who is holding reusable containers (bottles, drums, cans) and for how
/// much — worth real money at any moment. A shop that never chases these
/// back silently hands out free packaging, which is exactly the leak this
/// ledger exists to plug.
/// </summary>
public sealed record ContainerHoldings(
    IReadOnlyList<ContainerHoldingRow> Rows,
    decimal TotalDelivered,
    decimal TotalReturned,
    decimal TotalHeld);
