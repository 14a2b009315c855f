using System.Text.Json.Serialization;
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.ManualPay;

/// <summary>The manual-payment methods shown at checkout, kept in the
/// 'manual_pay_methods' setting.</summary>
public interface IManualPayMethodStore
{
    /// <summary>Every stored method, or only the enabled ones.</summary>
    Task<IReadOnlyList<ManualPayMethod>> ListAsync(bool enabledOnly, CancellationToken ct);

    /// <summary>Replace the stored list; returns what was saved.</summary>
    Task<Result<IReadOnlyList<ManualPayMethod>>> SaveAsync(IReadOnlyList<ManualPayMethod> methods, CancellationToken ct);

    /// <summary>One method by id; null when none matches.</summary>
    Task<ManualPayMethod?> ResolveAsync(string id, CancellationToken ct);
}

/// <summary>Kind of manual-payment method shown at checkout.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ManualPayKind>))]
public enum ManualPayKind
{
    // These values are persisted to the 'manual_pay_methods' setting — never
    // reorder or rename them. New kinds append at the end.
    [JsonStringEnumMemberName("mfs")] Mfs,
    /// <summary>
    /// Each kind is written to JSON by its member name ("mfs", "bank"), not by its C# name or
    /// number, so the stored strings must stay stable.
    /// </summary>
    [JsonStringEnumMemberName("bank")] Bank,
}
