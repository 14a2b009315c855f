using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

/// <summary>One row of the SMS log.</summary>
public sealed record SmsLogRowDto(
    Guid Id,
    DateTimeOffset CreatedAtUtc,
    SmsLogSource Source,
    Guid? OwnerUserId,
    string? OwnerName,
    Guid? BusinessId,
    string? BusinessName,
    string ToPhone,
    string Body,
    int Segments,
    bool Success,
    string? Error,
    string? ErrorCode);
