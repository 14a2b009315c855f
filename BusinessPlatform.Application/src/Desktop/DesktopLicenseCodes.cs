namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// The wire codes a sync response carries when a license is refused.
///
/// One table, because the desktop branches on these strings and a divergent copy
/// fails silently rather than in the build.
/// </summary>
public static class DesktopLicenseCodes
{
    /// <summary>
    /// These strings go over the wire as is and the desktop compares them, so changing any value
    /// breaks clients already deployed.
    /// </summary>
    public const string InvalidKey = "invalid_key";
    public const string Revoked = "revoked";
    public const string Suspended = "suspended";
    public const string Expired = "expired";
    public const string DeviceLimit = "device_limit";
    public const string ReplaceLimit = "replace_limit";
    public const string NotActivated = "not_activated";
    public const string NotConfigured = "not_configured";

    /// <summary>No active desktop subscription to activate.</summary>
    public const string NoSubscription = "no_subscription";

    /// <summary>The shop already used its trial.</summary>
    public const string TrialUsed = "trial_used";

    /// <summary>A purchase awaiting review for the same plan.</summary>
    public const string OrderPending = "order_pending";

    /// <summary>The shop's last purchase was refused.</summary>
    public const string OrderRejected = "order_rejected";

    /// <summary>Paid for another platform's plan — Desktop vs Lifetime Cloud Sync.</summary>
    public const string WrongPlatform = "wrong_platform";
}
