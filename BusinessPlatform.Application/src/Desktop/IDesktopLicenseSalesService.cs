using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Desktop and Lifetime Cloud Sync commerce on the main origin — listing,
/// purchase submission, and license provisioning on verify.
/// </summary>
public interface IDesktopLicenseSalesService
{
    /// <summary>The signed-in retailer's Lifetime Cloud Sync standing. Read-only.</summary>
    Task<LifetimeCloudSyncDto> MyCloudSyncAsync(Guid userId, CancellationToken ct);

    /// <summary>A Lifetime Cloud Sync purchase from the main web origin.</summary>
    Task<Result<DesktopOrderPlacedDto>> PlaceCloudSyncOrderAsync(
        Guid userId, CloudSyncOrderInput input, CancellationToken ct);

    /// <summary>The desktop apps' store screen: plans and payment methods.</summary>
    Task<DesktopStoreDto> StoreAsync(CancellationToken ct);

    /// <summary>A desktop-license purchase from the desktop apps' store screen.</summary>
    Task<Result<DesktopOrderPlacedDto>> PlaceOrderAsync(
        DesktopOrderInput input, CancellationToken ct);

    /// <summary>Resolve a store coupon code to a preview, or null. Read-only.</summary>
    Task<CouponPreviewDto?> PreviewCouponAsync(
        string? code, string? planCode, string? product, CancellationToken ct);

    /// <summary>Stage a desktop license-order payment submitted from the guest
    /// payment page.</summary>
    Task<DesktopLicenseOutcome> ClaimOrderAsync(
        Guid orderId, DesktopOrderClaimInput input, CancellationToken ct);

    /// <summary>The desktop sales-review queue, optionally narrowed to one
    /// status.</summary>
    Task<PagedResult<DesktopPaymentDto>> ListPaymentsAsync(
        PageRequest page, PaymentVerificationStatus? status, CancellationToken ct);

    /// <summary>The figures behind the desktop sales list's stats row.</summary>
    Task<DesktopSalesSummaryDto> SummaryAsync(CancellationToken ct);

    /// <summary>Verify a staged payment and provision the desktop license.</summary>
    Task<Result<VerifiedDesktopOrderDto>> VerifyAsync(Guid paymentId,
        VerifyDesktopOrderInput input, Guid actorUserId, CancellationToken ct);

    /// <summary>Reject a staged desktop payment.</summary>
    Task<Result<DesktopPaymentDto>> RejectAsync(Guid paymentId, string? reason,
        Guid actorUserId, CancellationToken ct);

    /// <summary>Refund a verified desktop license order.</summary>
    Task<Result<RefundedDesktopOrderDto>> RefundAsync(Guid paymentId,
        RefundDesktopOrderInput input, Guid actorUserId, CancellationToken ct);

    /// <summary>Enter and verify a desktop payment for one license at once.</summary>
    Task<Result<DesktopLicenseDto>> RecordPaymentAsync(Guid licenseId,
        RecordDesktopPaymentInput input, Guid actorUserId, CancellationToken ct);
}
