namespace BusinessPlatform.Infrastructure.GoogleDrive;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Google-Drive settings. These are NOT shop-owned: there is exactly one
/// Google “app” for the whole platform, used by every tenant, so this is
/// platform configuration, not tenant config.
///
/// Read from `GoogleDrive:*`. Credentials come from THIS server's
/// configuration, never the tenant.
/// </summary>
public sealed record GoogleDriveOptions(string ClientId, string ClientSecret, string RedirectUri, int Keep)
{
    public const string DefaultRedirectUri = "https://app.example/api/google-drive/callback";

    // Google's addresses (GoogleDrive:AuthUrl, TokenUrl, RevokeUrl, ApiUrl, UploadUrl).
    public string AuthUrl { get; init; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public string TokenUrl { get; init; } = "https://oauth2.googleapis.com/token";
    public string RevokeUrl { get; init; } = "https://oauth2.googleapis.com/revoke";
    public string ApiUrl { get; init; } = "https://www.googleapis.com/drive/v3";
    public string UploadUrl { get; init; } = "https://www.googleapis.com/upload/drive/v3/files";

    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    public static GoogleDriveOptions From(IConfiguration config)
    {
        // A missing or non-numeric value leaves keep at 0, which the range check below turns into
        // 14.
        int.TryParse(config["GoogleDrive:Keep"], out var keep);

        // A bad value falls back rather than letting the host fail to boot.
        var redirect = config["GoogleDrive:RedirectUri"];

        // ClientId and ClientSecret stay null when unset; IsConfigured is the check callers use
        // before relying on them.
        var options = new GoogleDriveOptions(
            ClientId:     config["GoogleDrive:ClientId"]?.Trim(),
            ClientSecret: config["GoogleDrive:ClientSecret"]?.Trim(),
            RedirectUri:  string.IsNullOrWhiteSpace(redirect) ? DefaultRedirectUri : redirect.Trim(),
            Keep:         keep is >= 1 and <= 100 ? keep : 14);

        // An address left unset keeps Google's own.
        return options with
        {
            AuthUrl   = config["GoogleDrive:AuthUrl"]?.Trim() ?? options.AuthUrl,
            TokenUrl  = config["GoogleDrive:TokenUrl"]?.Trim() ?? options.TokenUrl,
            RevokeUrl = config["GoogleDrive:RevokeUrl"]?.Trim() ?? options.RevokeUrl,
            ApiUrl    = config["GoogleDrive:ApiUrl"]?.Trim() ?? options.ApiUrl,
            UploadUrl = config["GoogleDrive:UploadUrl"]?.Trim() ?? options.UploadUrl,
        };
    }
}
