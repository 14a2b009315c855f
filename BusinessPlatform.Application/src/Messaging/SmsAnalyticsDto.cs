/*
 * Carries SMS usage totals, per day and per business, as immutable records.
 */
namespace BusinessPlatform.Application.Messaging;

public sealed record SmsDailyPointDto(DateOnly Day, int Messages, int Credits, int Failed);
public sealed record SmsAccountUsageDto(Guid BusinessId, string BusinessName, int Messages, int Credits, int Failed);
