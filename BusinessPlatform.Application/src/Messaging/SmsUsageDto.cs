namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Credit-draw outcome counts over a usage window: messages sent, credits drawn and
/// failed sends.
/// </summary>
public sealed record SmsUsageDto(int Messages, int Credits, int Failed);
