using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Messaging;

/// <summary>One aggregation row: <paramref name="Pages"/> is meaningful for SMS rows only (0 for email).</summary>
public sealed record MessageDayRow(string Group, string Kind, int Sent, int Failed, int Pages = 0);

/// <summary>One business's attributable (business-billed) SMS + email volume for the day.</summary>
public sealed record MessageBusinessRow(Guid BusinessId, string Name, int Sms, int SmsPages, int Email);

/// <summary>
/// Daily totals at top level; the Sms and Email lists hold per-group rows, PlatformSmsDetail
/// further SMS rows, Businesses per-business billable volume. SmsPages counts SMS pages, not
/// messages.
/// </summary>
public sealed record MessageDayDto(
    DateOnly Date,
    int SmsSent, int SmsFailed, int SmsPages,
    int EmailSent, int EmailFailed,
    IReadOnlyList<MessageDayRow> Sms,
    IReadOnlyList<MessageDayRow> Email,
    IReadOnlyList<MessageDayRow> PlatformSmsDetail,
    IReadOnlyList<MessageBusinessRow> Businesses);
