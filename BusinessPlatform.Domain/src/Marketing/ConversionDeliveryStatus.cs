/*
 * Lists delivery states for a conversion: pending, sent, failed or skipped.
 */
namespace BusinessPlatform.Domain.Marketing;

public enum ConversionDeliveryStatus
{
    Pending = 0, Sent = 1, Failed = 2, Skipped = 3
}
