/*
 * Immutable records bundle the inputs for license activation, starting a trial and placing a plan
 * order.
 */
using System;

namespace BusinessPlatform.Desktop;

public sealed record ActivateInput(string LicenseKey, string DeviceName, Guid? ReplaceActivationId);
public sealed record TrialInput(string DeviceName);
/// <summary>
/// Product and CouponCode default to null, so callers may leave them out.
/// </summary>
public sealed record OrderInput(
    string PlanCode,
    bool WithCloudSync,
    string Name,
    string Phone,
    string Email,
    string MethodId,
    string SenderNumber,
    string TrxId,
    string? Product = null,
    string? CouponCode = null);
