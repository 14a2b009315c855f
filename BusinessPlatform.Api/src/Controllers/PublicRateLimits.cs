/*
 * Holds four distinct string keys for public rate limiting, so callers can share one spelling of
 * each name.
 */
namespace BusinessPlatform.Api.Controllers;

public static class PublicRateLimits
{
    public const string Read = "public-read";
    public const string Lookup = "public-lookup";
    public const string Checkout = "public-checkout";
    public const string Demo = "public-demo";
}
