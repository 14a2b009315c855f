namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Quote for a self-serve SMS top-up.
/// <see cref="MinCredits"/> is the minimum purchase size.
/// </summary>
public sealed record SmsTopUpQuoteDto(
    int Credits,
    decimal RatePerSms,
    decimal Amount,
    string CurrencyCode,
    int MinCredits);
