/*
 * Reads the expiry alert window from the business setting with the matching key; a missing row or
 * non-integer value falls back to 60 days, and parsed values are clamped into 1 to 365.
 */
using System.Globalization;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Expiry alert window in days, stored per business in the business settings.
/// </summary>
public static class ExpiryAlert
{
    public const string Key = "inv.expiryAlertDays";
    public const int DefaultDays = 60;
    public const int MaxDays = 365;

    /// <summary>
    /// For example, 0 becomes 1 and 500 becomes 365.
    /// </summary>
    public static int Clamp(int days) => Math.Clamp(days, 1, MaxDays);

    public static int Parse(string? raw) =>
        int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? Clamp(d) : DefaultDays;

    public static async Task<int> DaysAsync(AppDbContext db, CancellationToken ct) =>
        Parse(await db.BusinessSettings.AsNoTracking().Where(s => s.Key == Key)
            .Select(s => s.Value).FirstOrDefaultAsync(ct));
}
