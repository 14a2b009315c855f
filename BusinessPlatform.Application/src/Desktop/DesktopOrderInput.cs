namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// A customer's desktop licence order: the chosen plan, contact details, the manual payment
/// proof and the identity of the device the licence is set up on.
/// </summary>
public sealed record DesktopOrderInput(
    string PlanCode,
    bool WithCloudSync,
    string CustomerName,
    string CustomerPhone,
    string CustomerEmail,
    string MethodId,
    string SenderNumber,
    string TrxId,
    string ClaimSecret,
    string DeviceId,
    string FingerprintHash,
    DesktopOrderTracking? Tracking = null,
    string? Product = null,
    string? CouponCode = null);
