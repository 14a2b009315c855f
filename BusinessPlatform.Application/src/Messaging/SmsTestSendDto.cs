/*
 * Shapes the request and the result of a manual SMS test send.
 */
namespace BusinessPlatform.Application.Messaging;

/// <summary>Manual test-send request.</summary>
public sealed record SmsTestSendInput(string To, string Body);

/// <summary>
/// Pairs a success flag with counts and nullable detail and error fields.
/// </summary>
public sealed record SmsTestSendResultDto(bool Success, string? NormalizedTo, string? Encoding, int Units,
    int Segments, string? MessageId, string? Error, string? ErrorCode);
