/*
 * Immutable record pairing a client channel with three integer counts, compared by value.
 */
using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Subscriptions
{
    public sealed record ChannelUsageDto(
        ClientChannel Channel,
        int Today,
        int Last7,
        int Last30);
}
