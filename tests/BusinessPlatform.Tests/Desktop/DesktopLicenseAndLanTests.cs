/*
 * Checks desktop-side rules without a server: the saved-licence check, signing and verifying LAN
 * hub requests with a shared key and single-use nonces, and the path filter for calls a paired
 * device may replay. Each test builds its own keys, temp directory or in-memory nonce cache, so
 * the tests share no state.
 */
using System.Globalization;
using System.Security.Cryptography;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop;
using BusinessPlatform.Desktop.Cloud;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Tests.Desktop;

public class DesktopLicenseAndLanTests
{
    /// <summary>
    /// The saved licence decides whether the app starts. The shipping build carries no licence key
    /// and takes none from configuration, so a saved token, whoever signed it and whatever key is
    /// set in the options, never makes the licence valid.
    /// </summary>
    [Fact]
    public void A_saved_licence_does_not_start_the_app_without_the_shipping_key()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A fresh P-256 key signs the token, and its public half goes into the options.
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var options = Options.Create(new DesktopOptions
        {
            LicenseDirectory = dir,
            LicensePublicKeyPem = signer.ExportSubjectPublicKeyInfoPem(),
        });
        var device = new DeviceIdentity(options, NullLogger<DeviceIdentity>.Instance);
        var now = DateTimeOffset.UtcNow;
        // The claims are dated 30 days either side of now and bound to this device's id and
        // fingerprint, so only the signing key stands between the token and a valid licence.
        var claims = new DesktopLicenseClaims
        {
            LicenseId = Guid.NewGuid(), DeviceId = device.DeviceId, FingerprintHash = device.FingerprintHash,
            IssuedAtUtc = now.AddDays(-30), ExpiresAtUtc = now.AddDays(30),
        };
        File.WriteAllText(Path.Combine(dir, "license.jwt"), DesktopLicenseToken.Sign(claims, signer));

        // The CloudClient gets a bare HttpClient; the assertions read the manager's state right
        // after construction.
        var manager = new DesktopLicenseManager(options, device, new CloudClient(new HttpClient(), options),
            NullLogger<DesktopLicenseManager>.Instance);

        Assert.Equal(LicenseStatus.Invalid, manager.Current.Status);
        Assert.False(manager.Current.IsValid);
        Assert.Null(manager.Token);
    }

    [Fact]
    public void A_hub_request_passes_once_and_only_as_signed_and_on_time()
    {
        var key = LanHubSigning.NewKey();
        var nonces = new LanHubNonceCache(new MemoryCache(new MemoryCacheOptions()));
        var business = Guid.NewGuid();
        var body = "{\"total\":500}"u8.ToArray();
        var now = LanHubSigning.NowMs();
        // Signs with signWith (or the shared key) over the original body, then verifies the bytes
        // in sent at the fixed now against the shared nonce cache.
        LanHubSignFailure Verify(string nonce, long ts, byte[] sent, byte[]? signWith = null) =>
            LanHubSigning.VerifyRequest(key, "POST", "/lan/hub/replay", "tablet-1", business.ToString(),
                ts.ToString(CultureInfo.InvariantCulture), nonce,
                LanHubSigning.SignRequest(signWith ?? key, "POST", "/lan/hub/replay", "tablet-1", business, ts, nonce, body),
                sent, now, nonces);

        // A body changed from 500 to 5000 and a signature from another key both fail as
        // BadSignature; a timestamp six minutes old fails on clock skew.
        Assert.Equal(LanHubSignFailure.BadSignature, Verify("n1", now, "{\"total\":5000}"u8.ToArray()));
        Assert.Equal(LanHubSignFailure.BadSignature, Verify("n1", now, body, signWith: LanHubSigning.NewKey()));
        Assert.Equal(LanHubSignFailure.ClockSkew, Verify("n1", now - 6 * 60_000, body));
        // Refusals spend no nonce: the genuine request still passes, once.
        Assert.Equal(LanHubSignFailure.None, Verify("n1", now, body));
        // Replaying the accepted nonce is refused and reported as BadSignature.
        Assert.Equal(LanHubSignFailure.BadSignature, Verify("n1", now, body));
    }

    [Theory]
    [InlineData("/api/businesses/{0}/sales", true)]
    [InlineData("/api/businesses/{1}/sales", false)]
    [InlineData("/api/sales?ref=/businesses/{1}", false)]
    [InlineData("/api/businesses/{0}/backup", false)]
    [InlineData("/api/members", false)]
    public void A_paired_device_replays_only_its_own_shops_bookkeeping(string path, bool allowed)
    {
        var shop = Guid.NewGuid();
        // {0} is the paired shop and {1} another business. Only the shop's own sales path passes;
        // another shop's id, a shop id in the query string, and the backup and members paths are
        // all refused.
        Assert.Equal(allowed, LanHubReplayRules.BookkeepingOnly(string.Format(path, shop, Guid.NewGuid()), shop));
    }
}
