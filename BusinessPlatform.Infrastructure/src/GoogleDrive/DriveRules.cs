using System.Globalization;

namespace BusinessPlatform.Infrastructure.GoogleDrive;

/// <summary>
/// A failure talking to Google Drive whose message is safe to show the owner.
/// <see cref="SignedOut"/> means the saved sign-in no longer works and only connecting again helps.
/// </summary>
public sealed class DriveException(string message, bool NeedsConsent = false) : Exception(message)
{
    public bool SignedOut { get; } = NeedsConsent;
}

/// <summary>One file in the backup folder; <see cref="Business"/> is the shop id it was tagged with.</summary>
public sealed record DriveFile(
    string Id,
    string Name,
    long Size,
    DateTimeOffset CreatedTime,
    string? Business,
    string? Md5);

/// <summary>The plain rules of the Drive backup: which files are a shop's, what to keep, when to run.</summary>
public static class DriveRules
{
    /// <summary>A value inside single quotes in a Drive search query.</summary>
    public static string Quote(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>The files tagged with this shop's id, newest first.</summary>
    public static IReadOnlyList<DriveFile> ForShop(IEnumerable<DriveFile> files, Guid businessId)
    {
        var tag = businessId.ToString("N");
        return files.Where(f => string.Equals(f.Business, tag, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.CreatedTime).ToList();
    }

    /// <summary>The shop's copies beyond the newest <paramref name="keep"/>.</summary>
    public static IReadOnlyList<DriveFile> ToPrune(IEnumerable<DriveFile> files, Guid businessId, int keep)
        => ForShop(files, businessId).Skip(Math.Max(1, keep)).ToList();

    /// <summary>True only when Drive reported a checksum and it is the md5 of the local bytes.</summary>
    public static bool Md5Matches(byte[] expected, string? md5Checksum)
        => !string.IsNullOrEmpty(md5Checksum)
           && string.Equals(Convert.ToHexString(expected), md5Checksum, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The byte to send next, from a resumable session's Range header ("bytes=0-N" gives N+1).
    /// No header means Google holds nothing yet.
    /// </summary>
    public static long NextOffset(string? range)
    {
        var dash = range?.LastIndexOf('-') ?? -1;
        return dash >= 0 && long.TryParse(range![(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var last)
            ? last + 1
            : 0;
    }

    /// <summary>
    /// The shop's own time of day (spread over the day by its id), at least twelve hours after
    /// <paramref name="now"/>, so a shop is copied about once a day.
    /// </summary>
    public static DateTimeOffset NextDaily(DateTimeOffset now, Guid businessId)
    {
        var minute = (int)(BitConverter.ToUInt32(businessId.ToByteArray(), 0) % (24 * 60));
        var next = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddMinutes(minute);
        while (next <= now.AddHours(12)) next = next.AddDays(1);
        return next;
    }

    /// <summary>Wait after the n-th failure in a row: 5, 10, 20 ... minutes, at most six hours.</summary>
    public static TimeSpan RetryDelay(int failedAttempts)
        => TimeSpan.FromMinutes(Math.Min(360, 5 * Math.Pow(2, Math.Clamp(failedAttempts - 1, 0, 10))));

    /// <summary>The copy's file name: shop name and the moment it was taken.</summary>
    public static string FileName(string businessName, DateTimeOffset exportedAtUtc)
    {
        var name = new string((businessName ?? "").Where(c => !char.IsControl(c) && c is not ('/' or '\\')).ToArray()).Trim();
        if (name.Length > 80) name = name[..80].Trim();
        return $"{(name.Length == 0 ? "Shop" : name)} {exportedAtUtc.UtcDateTime:yyyy-MM-dd HHmm} UTC.bsnap";
    }
}
