/*
 * Manual payment methods are kept as one JSON list under a single platform-settings key. ListAsync
 * reads and parses that list, falling back to a single bKash method built from the payment-info
 * record when the key is blank or holds malformed JSON. It then filters and orders the methods.
 * SaveAsync validates the whole list before writing it. ResolveAsync picks a method from the
 * enabled, ordered list that ListAsync returns.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Subscriptions;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Multi-method payment store over the existing PlatformSettings K/V. One JSON
/// list under <see cref="Key"/> is written in a single save. <see cref="PlatformPaymentInfoDto"/>'s
/// bKash singleton stays as the read-through fallback when the list has never been saved
/// or cannot be read.
/// </summary>
public sealed class ManualPayMethodStore : IManualPayMethodStore
{
    public const string Key = "payment.methods";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IPlatformSettingsService _settings;

    public ManualPayMethodStore(IPlatformSettingsService settings) => _settings = settings;

    public async Task<IReadOnlyList<ManualPayMethod>> ListAsync(bool enabledOnly, CancellationToken ct)
    {
        var raw = await _settings.GetAsync(Key, ct);
        IReadOnlyList<ManualPayMethod> all;
        if (string.IsNullOrWhiteSpace(raw))
        {
            all = await LegacyAsync(ct);
        }
        else
        {
            try
            {
                // A stored JSON literal null becomes an empty list here, not the fallback; only a
                // blank value or a JsonException reaches LegacyAsync.
                all = JsonSerializer.Deserialize<List<ManualPayMethod>>(raw, Json) ?? [];
            }
            catch (JsonException)
            {
                all = await LegacyAsync(ct);
            }
        }

        IEnumerable<ManualPayMethod> q = enabledOnly ? all.Where(m => m.Enabled) : all;
        // OrderBy is stable, so methods with equal SortOrder keep their stored order.
        return q.OrderBy(m => m.SortOrder).ToList();
    }

    public async Task<Result<IReadOnlyList<ManualPayMethod>>> SaveAsync(
        IReadOnlyList<ManualPayMethod> methods,
        CancellationToken ct)
    {
        var valid = ManualPayRules.Validate(methods);
        if (valid.IsFailure)
        {
            return valid;
        }

        // The validated list, not the caller's input, is serialized, and it replaces the whole
        // stored list in one write.
        await _settings.SetAsync(Key, JsonSerializer.Serialize(valid.Value, Json), ct);
        return valid;
    }

    public async Task<ManualPayMethod?> ResolveAsync(string? id, CancellationToken ct)
    {
        var enabled = await ListAsync(enabledOnly: true, ct);
        // A null id picks the enabled method with the lowest SortOrder. Otherwise the id is
        // trimmed and compared ignoring case, so " BKASH-Personal " matches "bkash-personal".
        // Disabled or unknown ids give null.
        return id is null
            ? enabled.FirstOrDefault()
            : enabled.FirstOrDefault(m => string.Equals(m.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// No usable list: surface the singleton bKash row as if it were the first
    /// (enabled, SortOrder 0) method.
    /// </summary>
    private async Task<IReadOnlyList<ManualPayMethod>> LegacyAsync(CancellationToken ct)
    {
        PlatformPaymentInfoDto legacy = await _settings.GetPaymentInfoAsync(ct);
        // With no bKash number there is nothing to surface, so callers see an empty list rather
        // than a method with a blank account.
        if (string.IsNullOrWhiteSpace(legacy.BkashNumber))
        {
            return [];
        }

        return
        [
            new ManualPayMethod(
                Id: "bkash-personal",
                Kind: ManualPayKind.Mfs,
                Provider: "bkash",
                Label: "bKash",
                LabelBn: "বিকাশ",
                AccountType: "personal",
                AccountNumber: legacy.BkashNumber.Trim(),
                BankName: null,
                BranchName: null,
                AccountName: null,
                RoutingNumber: null,
                QrImageUrl: legacy.QrImageUrl,
                Instructions: legacy.Instructions,
                InstructionsBn: legacy.InstructionsBn,
                Enabled: true,
                SortOrder: 0),
        ];
    }
}
