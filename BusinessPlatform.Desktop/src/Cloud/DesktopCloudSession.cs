using System.Net;
using System.Security.Cryptography;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// The desktop's one Cytanex Cloud sign-in.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><b>No credentials in settings.</b> The refresh token is stored data-protected in the sync store.</item>
/// <item><b>One flight at a time.</b> The token rotates on every refresh, so two callers refreshing
/// concurrently would sign one of them out. A semaphore serialises it; the check-and-refresh is short.</item>
/// </list>
/// <para>A refresh that fails for any reason other than the server saying so (transport, 5xx) keeps the
/// login — telling someone they are signed out because their internet blipped would be worse than the
/// problem. The one exception is a token the server refused: it is remembered and not retried.</para>
/// </remarks>
public sealed class DesktopCloudSession
{
    private readonly DesktopSyncStore _store;
    private readonly CloudClient _cloud;
    private readonly DeviceIdentity _device;
    private readonly IOptions<DesktopOptions> _options;

    private readonly IDataProtector _protector;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _accessToken;
    private DateTimeOffset _accessExpires;
    private string? _refusedToken;

    public DesktopCloudSession(
        DesktopSyncStore store,
        CloudClient cloud,
        DeviceIdentity device,
        IDataProtectionProvider protection,
        IOptions<DesktopOptions> options)
    {
        _store = store;
        _cloud = cloud;
        _device = device;
        _options = options;
        _protector = protection.CreateProtector("Cytanex.Desktop.CloudRefreshToken.v1");
    }

    /// <summary>Signs in and remembers the session. Returns the user, or the reason it was not accepted.</summary>
    public async Task<(bool Ok, string? Error, CloudUser? User)> SignInAsync(string email, string password, CancellationToken ct)
    {
        var result = await _cloud.SignInAsync(email.Trim(), password, $"desktop-{_device.DeviceId}", ct);
        if (result.Offline)
        {
            return (false, $"Cytanex Cloud could not be reached. Check the internet connection. ({DesktopLicenseManager.Shorten(result.Error)})", null);
        }

        if (!result.Ok || result.Value is null)
        {
            return (false, result.Status == HttpStatusCode.Unauthorized
                ? "The mobile number, e-mail or password is not correct."
                : result.Error ?? "Sign-in failed.", null);
        }

        await StoreAsync(result.Value, ct);
        return (true, null, result.Value.User);
    }

    /// <summary>Forgets the session on this PC.</summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Deliberately local: Cloud is not asked to revoke the session.
            _accessToken = null;
            // Clearing the cached token under the gate stops a concurrent refresh from handing it
            // out after sign-out.
            await _store.DeleteAccountAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<CloudAccount?> AccountAsync(CancellationToken ct) => _store.AccountAsync(ct);

    /// <summary>The remembered access token if it is comfortably still valid; never performs network work.</summary>
    /// <remarks>Does not take the gate, so it never waits.</remarks>
    public string? FreshAccessToken()
    {
        var access = _accessToken;
        // Read without the gate, so a refresh running at the same moment may give the old token or
        // none; either is acceptable on this path.
        return access is not null && DateTimeOffset.UtcNow < _accessExpires.AddSeconds(-60) ? access : null;
    }

    /// <summary>
    /// The remembered access token, refreshed against the server only when it is close to expiring or
    /// when <paramref name="forceRefresh"/> asks for it.
    /// </summary>
    /// <returns>
    /// <c>NeedsSignIn</c> (no usable remembered session — ask to sign in), <c>Offline</c> (the network
    /// will not help — nothing is lost), or <c>Ok</c> with the token.
    /// </returns>
    /// <remarks>A refresh is capped at 30 seconds.</remarks>
    public async Task<(CloudTokenState State, string? Token)> AccessTokenAsync(CancellationToken ct, bool forceRefresh = false)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!forceRefresh && _accessToken is not null && DateTimeOffset.UtcNow < _accessExpires.AddSeconds(-60))
            {
                return (CloudTokenState.Ok, _accessToken);
            }

            var account = await _store.AccountAsync(ct);
            if (account is null)
            {
                return (CloudTokenState.NeedsSignIn, null);
            }

            // A token the server already refused is not sent again; only a new sign-in, which
            // stores a different protected token, clears this.
            if (account.ProtectedRefreshToken == _refusedToken)
            {
                return (CloudTokenState.NeedsSignIn, null);
            }

            string refreshToken;
            try
            {
                refreshToken = _protector.Unprotect(account.ProtectedRefreshToken);
            }
            catch (CryptographicException)
            {
                // Key ring changed (reinstall/copied profile) — signed out, not broken.
                return (CloudTokenState.NeedsSignIn, null);
            }

            // The 30-second cap is separate from ct, so a cancel by the caller still propagates as
            // an exception while the cap reads as Offline.
            using var cap = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            CloudResult<CloudTokens> refresh;
            try
            {
                refresh = await _cloud.RefreshAsync(refreshToken, cap.Token);
            }
            catch (OperationCanceledException) when (cap.IsCancellationRequested)
            {
                return (CloudTokenState.Offline, null);
            }

            if (refresh.Offline)
            {
                return (CloudTokenState.Offline, null);
            }

            // Only a clean ANSWER counts as the server refusing the session. A 5xx from Cloud — an
            // ordinary upstream blip — must not read as "signed out".
            if (refresh.Status is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
            {
                // Remembered in memory only, so a restart will try the stored token once more.
                _refusedToken = account.ProtectedRefreshToken;
                return (CloudTokenState.NeedsSignIn, null);
            }

            if (!refresh.Ok || refresh.Value is null)
            {
                // Transport failure or server error — keep the account, try again later, run offline.
                return (CloudTokenState.Offline, null);
            }

            // Saved with CancellationToken.None: once the server has rotated the refresh token,
            // abandoning the save would leave only the old, now dead token stored.
            await StoreCoreAsync(refresh.Value, CancellationToken.None);
            return (CloudTokenState.Ok, _accessToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StoreAsync(CloudTokens tokens, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await StoreCoreAsync(tokens, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StoreCoreAsync(CloudTokens tokens, CancellationToken ct)
    {
        await _store.SaveAccountAsync(new CloudAccount(
            _options.Value.CloudApiUrl,
            tokens.User.Id,
            tokens.User.Email,
            tokens.User.DisplayName,
            _protector.Protect(tokens.RefreshToken)), ct);

        // The token and its expiry are set after the save, so a failed save leaves the previous
        // in-memory session untouched.
        _accessToken = tokens.AccessToken;

        // Honour the lifetime Cloud promises, at least a minute; the 60-second buffer above absorbs
        // clock skew.
        _accessExpires = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, tokens.ExpiresInSeconds));
    }
}

/// <summary>
/// Runs a Cloud request with the signed-in session and turns the answer into a result or a message a
/// view may show.
/// </summary>
internal static class CloudSmsAccess
{
    public const string NeedsSignIn =
        "Sign in to your Cytanex account (Settings → Cloud sync) to send SMS from this PC.";

    public const string Offline =
        "SMS needs an internet connection. Connect and try again.";

    /// <summary>
    /// Runs a Cloud request as this PC, with a fresh token first and one retry with a forced refresh
    /// should the server reject the token — a second attempt recovers that without anyone being asked
    /// to sign in again.
    /// </summary>
    public static async Task<(CloudResult<T>? Result, string? Error)> CallAsync<T>(
        DesktopCloudSession session,
        Func<string, Task<CloudResult<T>>> call,
        CancellationToken ct)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var (state, token) = await session.AccessTokenAsync(ct, forceRefresh: attempt > 0);

            if (state == CloudTokenState.NeedsSignIn)
            {
                return (null, NeedsSignIn);
            }

            if (state == CloudTokenState.Offline || token is null)
            {
                return (null, Offline);
            }

            var result = await call(token);

            if (result.Offline)
            {
                return (null, Offline);
            }

            // A 401 on the first attempt gets one more try with a refreshed token.
            if (result.Status == HttpStatusCode.Unauthorized && attempt == 0)
            {
                continue;
            }

            return (result, result.Ok ? null : result.Error ?? result.Title ?? "Cytanex Cloud refused the request.");
        }

        // Reached only if both attempts continue, which the attempt check above never allows; it
        // exists to satisfy the compiler.
        return (null, NeedsSignIn);
    }
}
