/*
 * Defines one size limit for email notification requests.
 */
namespace BusinessPlatform.Api.Controllers;

internal static class NotificationLimits
{
    /// <summary>
    /// Works out to 4,456,448 bytes, which is 4 MiB plus 256 KiB.
    /// </summary>
    public const long MaxEmailRequestBytes = 4L * 1024 * 1024 + 256 * 1024;
}
