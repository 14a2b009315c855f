/*
 * Immutable record bundling a weekly flag, a currency code and a read-only list of trend points.
 */
using System.Collections.Generic;

namespace BusinessPlatform.Application.Subscriptions
{
    public sealed record PlatformTrendDto(
        bool Weekly,
        string CurrencyCode,
        IReadOnlyList<PlatformTrendPointDto> Points);
}
