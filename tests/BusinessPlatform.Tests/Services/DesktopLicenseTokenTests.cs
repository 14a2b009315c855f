/*
 * Checks DesktopLicenseToken. A signed token reads back only unaltered and only under the P-256
 * ECDsa key that signed it. HashKey gives one 64-character hash however a licence key is spaced,
 * dashed or cased.
 */
using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Desktop;
using Xunit;

namespace BusinessPlatform.Tests.Services;

/// <summary>The offline licence token: only a token signed by the licence key, unaltered, is read.</summary>
public class DesktopLicenseTokenTests
{
    [Fact]
    public void A_token_is_read_only_unaltered_and_under_the_key_that_signed_it()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var id = Guid.NewGuid();
        var token = DesktopLicenseToken.Sign(new DesktopLicenseClaims { LicenseId = id, DeviceId = "pc-1", Kind = "trial" }, key);

        Assert.Equal(id, DesktopLicenseToken.Verify(token, key)?.LicenseId);
        Assert.Null(DesktopLicenseToken.Verify(token, other));

        // The same signature over claims raised to a paid key is refused.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $"{{\"licenseId\":\"{id}\",\"deviceId\":\"pc-1\",\"kind\":\"key\"}}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + token[token.IndexOf('.')..];
        // forged keeps the original signature from the first dot on but swaps in a base64url
        // payload with kind raised from trial to key, so Verify must refuse it.
        Assert.Null(DesktopLicenseToken.Verify(forged, key));
        Assert.Null(DesktopLicenseToken.Verify("not-a-token", key));
    }

    [Fact]
    public void A_key_hashes_the_same_however_it_is_typed()
    {
        // Per the assertions, case, spaces and dashes do not change the hash, while one different
        // character does.
        var hash = DesktopLicenseToken.HashKey("KEY-ABCDE-FGHJK-LMNPQ-RSTUV");
        Assert.Equal(hash, DesktopLicenseToken.HashKey(" key abcde fghjk lmnpq rstuv "));
        Assert.NotEqual(hash, DesktopLicenseToken.HashKey("KEY-ABCDE-FGHJK-LMNPQ-RSTUW"));
        Assert.Equal(64, hash.Length);
    }
}
