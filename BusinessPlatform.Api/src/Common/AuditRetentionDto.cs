using System.Text.Json;
using BusinessPlatform.Application.Subscriptions;

namespace BusinessPlatform.Api.Common;

/// How many months each kind of audit line is kept: request lines, change
/// records and messages. Stored as one platform setting; a missing,
/// unreadable or out-of-range value falls back to <see cref="Default"/>.
public sealed record AuditRetentionDto(int RequestMonths, int ChangeMonths, int MessageMonths = 12)
{
    public const string SettingKey = "audit.retention";

    public const int Min = 1;
    public const int Max = 60;
    public const int DefaultMessageMonths = 12;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static readonly AuditRetentionDto Default = new(3, 3, DefaultMessageMonths);

    /// <summary>
    /// Never throws on bad JSON; any unusable value gives Default.
    /// </summary>
    public static AuditRetentionDto From(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Default;
        try
        {
            AuditRetentionDto? v = JsonSerializer.Deserialize<AuditRetentionDto>(raw, Json);
            // A stored value that now fails Validate also falls back, so a range change in code
            // cannot let an old value through.
            return v is null || v.Validate() is not null ? Default : v;
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// Reason the value can't be kept, or null when it can. MessageMonths is
    /// only bounded by the range, not by the other two settings.
    public string? Validate()
    {
        // Each of the three must be between 1 and 60 months, both ends included.
        if (RequestMonths is < Min or > Max || ChangeMonths is < Min or > Max || MessageMonths is < Min or > Max)
            return $"Choose between {Min} and {Max} months.";
        // ChangeMonths must be at least RequestMonths: with request 6 and change 3 the value is
        // refused.
        return ChangeMonths < RequestMonths
            ? "Change records can't be kept for less time than the other log lines."
            : null;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static async Task<AuditRetentionDto> LoadAsync(IPlatformSettingsService settings, CancellationToken ct) =>
        From(await settings.GetAsync(SettingKey, ct));
}
