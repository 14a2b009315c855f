namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Media links as the desktop and the cloud each write them. The desktop serves its files under
/// <see cref="LocalPrefix"/>; the cloud under its storage's public prefix. A storage key starts with
/// the shop's id: <c>{business}/…</c>.
/// </summary>
public static class DesktopMediaUrls
{
    /// <summary>Where the desktop serves its own media files.</summary>
    public const string LocalPrefix = "http://media.cytanex.localhost/media/";

    /// <summary>The prefix with exactly one trailing slash; empty stays empty.</summary>
    public static string Normalize(string? prefix)
        => string.IsNullOrWhiteSpace(prefix) ? "" : prefix.Trim().TrimEnd('/') + "/";

    /// <summary>A desktop body with its local media links pointed at the cloud's prefix.</summary>
    public static string? ToCloud(string? body, string cloudPrefix)
        => Swap(body, LocalPrefix, Normalize(cloudPrefix));

    /// <summary>A cloud row with the cloud's media links pointed at this desktop; the same string when there are none.</summary>
    public static string? ToLocal(string? raw, string cloudPrefix)
        => Swap(raw, Normalize(cloudPrefix), LocalPrefix);

    /// <summary>
    /// The shop a storage key belongs to: the key's first segment is its id, and the key may not
    /// climb out of that shop's folder.
    /// </summary>
    public static bool TryParseKey(string? key, out Guid businessId)
    {
        businessId = Guid.Empty;
        if (string.IsNullOrEmpty(key) || key.Length > 512 || key.Contains('\\') || key.Contains("//")) return false;
        var segments = key.Split('/');
        if (segments.Length < 2 || segments[^1].Length == 0 || segments.Any(s => s is "." or "..")) return false;
        return Guid.TryParse(segments[0], out businessId) && businessId != Guid.Empty;
    }

    private static string? Swap(string? text, string from, string to)
        => string.IsNullOrEmpty(text) || from.Length == 0 || to.Length == 0 || from == to
            ? text
            : text.Replace(from, to, StringComparison.Ordinal);
}
