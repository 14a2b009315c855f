using System.Globalization;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Hardware marketplace: orders, stock and order analytics for the admin shop.</summary>
public sealed partial class HardwareService : IHardwareService
{
    /// <summary>Tracking content properties for a hardware order.</summary>
    private static Dictionary<string, string> Props(HardwareOrder o) => new(StringComparer.Ordinal)
    {
        ["content_name"] = $"Hardware order HW-{o.Number}",
        ["content_type"] = "hardware",
        ["payment_provider"] = o.PayMethodLabel ?? "cod",
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Business-local UTC offset (UTC+6).</summary>
    private static readonly TimeSpan LocalOffset = TimeSpan.FromHours(6);

    // ---------- small pure helpers ----------

    private static string? SettingText(string k, IReadOnlyDictionary<string, string> rows) => rows.TryGetValue(k, out var v) ? v : null;

    /// <summary>
    /// Only a non-negative number in invariant culture counts, so a negative, non-numeric,
    /// comma-decimal or missing value all fall back: "-5" or "1,5" yields the fallback, "1,500.25"
    /// parses as 1500.25.
    /// </summary>
    private static decimal SettingNumber(string k, decimal fallback, IReadOnlyDictionary<string, string> rows)
        => decimal.TryParse(SettingText(k, rows), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : fallback;

    private static bool SettingFlag(string k, bool fallback, IReadOnlyDictionary<string, string> rows)
    {
        var r = SettingText(k, rows);
        // Only the exact text "1" is on; "true", "yes" or " 1" read as off, while a missing key
        // keeps the fallback.
        return r is null ? fallback : r == "1";
    }

    /// <summary>True when a stored status parses to the awaiting-payment step.</summary>
    internal static bool IsAwaitingPaymentStatus(string st) => ParseStatus(st) == HardwareOrderStatus.Pending;

    /// <summary>Per-status order counts as a status→count lookup (0 for unset statuses).</summary>
    private static int StatusCount(HardwareOrderStatus s, IEnumerable<StatusCountRow> counts)
        => counts.FirstOrDefault(c => c.Key == s)?.N ?? 0;

    private sealed class StatusCountRow { public HardwareOrderStatus Key { get; set; } public int N { get; set; } }

    private sealed class ShelfRow { public int StockOnHand { get; set; } public decimal CostPrice { get; set; } }
}
