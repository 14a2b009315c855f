using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hardware;

/// <summary>Settings KEYS are application contract (Application must not depend on
/// Infrastructure's seed constants) — values must match
/// <c>Infrastructure.Persistence.Settings.Seed.HardwareDefaults</c> and are pinned by
/// <c>HardwareSettingKeysTest</c>.</summary>
public static class HardwareSettingKeys
{
    /// <summary>
    /// All keys share this prefix; a changed value must match the seed defaults and the pinning
    /// test.
    /// </summary>
    public const string Prefix = "hardware.";
    public const string DeliveryInside = $"{Prefix}delivery.inside";
    public const string DeliveryOutside = $"{Prefix}delivery.outside";
    public const string CodEnabled = $"{Prefix}pay.cod";
    public const string FullAdvanceEnabled = $"{Prefix}pay.full";
    public const string PartialAdvanceEnabled = $"{Prefix}pay.partial";
    public const string DefaultAdvance = $"{Prefix}advance.default";
    public const string ContactPhone = $"{Prefix}contact.phone";
}

public interface IHardwareService
{
    /// <summary>
    /// Buyer-facing store view.
    /// </summary>
    Task<HardwareStoreDto> StoreAsync(CancellationToken ct);

    /// <summary>The whole buyer flow in one transaction: lines valid against the shop →
    /// delivery + pay-on-delivery fees from settings → the hardware agreement signed →
    /// order (Pending) → stock already out → the exact consent text. Anything that fails
    /// saves NOTHING.</summary>
    Task<Result<HardwareOrderPlacedDto>> PlaceOrderAsync(HardwareOrderInput input, CancellationToken ct);

    /// <summary>Buyer order-status lookup by order id + the code they were handed; the same
    /// "not there" for a wrong pair and a malformed id.</summary>
    Task<Result<HardwareOrderViewDto>> GetBuyerOrderAsync(Guid id, string code, CancellationToken ct);

    /// <summary>
    /// An empty kind or a null active flag means no filter on that field.
    /// </summary>
    Task<PagedResult<HardwareProductDto>> ListProductsAsync(PageRequest page, string kind, bool? active, CancellationToken ct);

    /// <summary>Creating a product sets its stock too (usually they come IN with one) and, for a
    /// nonzero one, writes the opening movement immediately. Then prices and tracking then change
    /// ONLY through these three stock operations — never through this form.</summary>
    Task<Result<HardwareProductDto>> SaveProductAsync(Guid? id, SaveHardwareProductInput input, CancellationToken ct);
    /// <summary>
    /// One of the stock operations through which stock changes after creation.
    /// </summary>
    Task<Result<HardwareProductDto>> AdjustStockAsync(Guid id, AdjustHardwareStockInput input, CancellationToken ct);
    /// <summary>
    /// Incoming goods; another of those stock operations.
    /// </summary>
    Task<Result<HardwareProductDto>> ReceiveStockAsync(Guid id, ReceiveHardwareStockInput input, CancellationToken ct);
    /// <summary>
    /// The opening movement from product creation appears here with later ones.
    /// </summary>
    Task<PagedResult<HardwareStockMovementDto>> ListMovementsAsync(Guid productId, PageRequest page, CancellationToken ct);

    // ── Bundles ──

    Task<PagedResult<HardwareBundleDto>> ListBundlesAsync(PageRequest page, CancellationToken ct);
    /// <summary>
    /// A null id creates a bundle; otherwise the bundle with that id is saved.
    /// </summary>
    Task<Result<HardwareBundleDto>> SaveBundleAsync(Guid? id, SaveHardwareBundleInput input, CancellationToken ct);

    /// <summary>Activatable Desktop plans for the bundle picker: code, name and edition only —
    /// the operator never trusts a borrowed code nor a typed rupiah.</summary>
    Task<IReadOnlyList<HardwarePlanOptionDto>> PlanOptionsAsync(CancellationToken ct);

    /// <summary>
    /// An empty status lists orders in every state.
    /// </summary>
    Task<PagedResult<HardwareOrderDto>> ListOrdersAsync(PageRequest page, string status, CancellationToken ct);
    Task<Result<HardwareOrderDto>> GetOrderAsync(Guid id, CancellationToken ct);
    Task<HardwareOrderSummaryDto> SummaryAsync(CancellationToken ct);
    /// <summary>
    /// The actor is recorded on the confirmation.
    /// </summary>
    Task<Result<HardwareOrderDto>> ConfirmAsync(Guid id, Guid actorUserId, CancellationToken ct);

    /// <summary>Ship INTO the carrier's custody: courier + receipt + the admin's final
    /// delivered-to-customer fee. The same is allowed at Confirmed (self-courier without
    /// the optional extra step). Never for self-collection — those fees exist ONLY for
    /// carrier-collected goods.</summary>
    Task<Result<HardwareOrderDto>> ShipAsync(Guid id, ShipHardwareOrderInput input, CancellationToken ct);

    /// <summary>Corrects the delivery cost DURABLE on the order before customer payment (notice
    /// only; warranty period not paused).</summary>
    Task<Result<HardwareOrderDto>> SetShippingCostAsync(Guid id, decimal shippingCost, CancellationToken ct);

    /// <summary>Shipped → Delivered WITHOUT a courier: the self-courier path — confirmed at
    /// the gate, with the capturable customer photo where THEY could get one. Picked-up
    /// goes through the SAME Delivered (decided: one terminal state), where the photo is
    /// optional.</summary>
    Task<Result<HardwareOrderDto>> DeliverAsync(Guid id, CancellationToken ct);

    /// <summary>Cancels a pre-shipment order AND re-stocks its lines.</summary>
    Task<Result<HardwareOrderDto>> CancelAsync(Guid id, string reason, Guid actorUserId, CancellationToken ct);

    /// <summary>Pending → Rejected: the admin declines the request (stock never left, nothing
    /// to unwind). Internally cancellation with the reason stamped Reject* so the buyer sees
    /// "ditolak" — a customer must never see "dibatalkan" for a request refused up front.</summary>
    Task<Result<HardwareOrderDto>> RejectAsync(Guid id, string reason, Guid actorUserId, CancellationToken ct);

    /// <summary>
    /// Profit over an inclusive date range.
    /// </summary>
    Task<HardwareProfitReportDto> ProfitReportAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// state filters warranties; empty means all.
    /// </summary>
    Task<PagedResult<HardwareWarrantyDto>> ListWarrantiesAsync(PageRequest page, string state, CancellationToken ct);
    /// <summary>
    /// Serial numbers are set after sale, on the warranty row.
    /// </summary>
    Task<Result<HardwareWarrantyDto>> SetSerialAsync(Guid warrantyId, string serialNumber, CancellationToken ct);

    /// <summary>Operator-logged claim: the first one STARTS repair tracking
    /// (<c>Warranty.RepairFrom</c>, <c>HardwareClaim.ServiceFee=0</c>); the operator moves
    /// its status forward afterwards and records a fee ONLY on a chargeable result.</summary>
    Task<Result<HardwareWarrantyDto>> OpenClaimAsync(Guid warrantyId, string problem, CancellationToken ct);
    /// <summary>
    /// Moves the claim status forward; a fee belongs only with a chargeable result.
    /// </summary>
    Task<Result<HardwareWarrantyDto>> UpdateClaimAsync(Guid claimId, UpdateHardwareClaimInput input, CancellationToken ct);

    /// <summary>
    /// Values come back as stored, normalised on save.
    /// </summary>
    Task<HardwareSettingsDto> GetSettingsAsync(CancellationToken ct);

    /// <summary>Partial save: a key NOT present in the payload is left as stored; values are
    /// normalised and a malformed one is REJECTED, never silently clamped. Contact fields are
    /// DISPLAY-ONLY (no server validation; marketing hosts may differ from WA_CLOUD_PHONE_ID digits).
    /// Contact keys DELETE when the client sends an empty string (clear); empty storefront labels are not stored.</summary>
    Task<HardwareSettingsDto> SaveSettingsAsync(HardwareSettingsDto input, CancellationToken ct);
}
