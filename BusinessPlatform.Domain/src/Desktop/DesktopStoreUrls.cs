/*
 * Checks and returns a store listing link in one pass: blank input yields no link and no error,
 * while a bad link yields no link and a message.
 */
namespace BusinessPlatform.Domain.Desktop;

/// <summary>Validates the app-store listing link stored on a release.</summary>
public static class DesktopStoreUrls
{
    public const int MaxLength = 500;

    public static readonly string[] AllowedHosts = ["play.google.com", "apps.apple.com"];

    /// <summary>Returns the trimmed link, or null when empty or invalid (then <paramref name="error"/> says why).</summary>
    public static string? Parse(string? url, out string? error)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            // Returning a null error with a null result lets callers tell an empty link, which is
            // allowed, from a rejected one.
            error = null;
            return null;
        }

        var trimmed = url.Trim();
        // The length check runs on the trimmed text. For example, 501 characters after trimming
        // fails, while 500 passes.
        if (trimmed.Length > MaxLength)
        {
            error = $"The store link must be {MaxLength} characters or fewer.";
            return null;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !AllowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            error = "The store link must be an https link on " + string.Join(" or ", AllowedHosts)
                + " — paste the listing URL Play Console gives you.";
            return null;
        }

        error = null;
        // Returns the trimmed input text as given, not a form rebuilt from the parsed Uri.
        return trimmed;
    }
}
