/*
 * Reports an expiry run: how many packs expired and value released.
 */
namespace BusinessPlatform.Application.Packs;

public sealed record PackExpiryResult(int PacksExpired, decimal ValueReleased);
