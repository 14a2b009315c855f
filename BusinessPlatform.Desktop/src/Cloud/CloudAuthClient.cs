using System.Net;
using System.Net.Http.Json;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Outcome of a call to the cloud service; Offline marks a call that never
/// reached it.
/// </summary>
public sealed record CloudResult<T>(
    T? Value,
    HttpStatusCode? Status,
    string? Error,
    bool Offline = false,
    string? Title = null)
{
    /// <summary>
    /// Status stays null here, so Ok is false for every offline result.
    /// </summary>
    public static CloudResult<T> Unreachable(string error)
        => new(default, null, error, Offline: true);

    /// <summary>
    /// Only 2xx codes count; a null status, as in an offline result, is never Ok.
    /// </summary>
    public bool Ok => Status is { } s && (int)s is >= 200 and < 300;
}

public sealed record CloudTokens(string AccessToken, string RefreshToken, int ExpiresInSeconds, CloudUser User);

public sealed record CloudUser(Guid Id, string Email, string DisplayName, string UserName);

public sealed record CloudBusiness(Guid Id, string Name);
