namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Header names of the signed device-to-hub protocol. Kept together so the
/// client side and the hub side cannot drift apart on spelling.
/// </summary>
public static class LanHubHeaders
{
    /// <summary>The device id.</summary>
    public const string Device = "X-Cytanex-Lan-Device";
    /// <summary>The business the request is for.</summary>
    public const string Business = "X-Cytanex-Lan-Business";
    /// <summary>Time the request was signed at.</summary>
    public const string Timestamp = "X-Cytanex-Lan-Ts";
    /// <summary>Random per request.</summary>
    public const string Nonce = "X-Cytanex-Lan-Nonce";
    /// <summary>Signature of the request.</summary>
    public const string Signature = "X-Cytanex-Lan-Sig";
    /// <summary>Signature of a response.</summary>
    public const string ResponseSignature = "X-Cytanex-Lan-Resp";
    /// <summary>SHA-256 of the request body.</summary>
    public const string BodySha256 = "X-Cytanex-Lan-Body-Sha256";
    /// <summary>
    /// Has to match on both the device side and the hub side.
    /// </summary>
    public const string Series = "X-Cytanex-Lan-Series";
    /// <summary>
    /// Has to match on both the device side and the hub side, like every other header here.
    /// </summary>
    public const string Diverged = "X-Cytanex-Lan-Diverged";
}
