/*
 * Defines an immutable positional record that holds one product's identifiers, prices, unit and
 * tracking flags and active and deleted status as a single value for the sync layer.
 */
namespace BusinessPlatform.Application.Sync;

/// <summary>
/// As a record, two instances with equal field values compare equal. Callers that omit the trailing
/// parameters get null, 0m or false, so a ContainerValue, SecondaryUnitFactor or MinWholesaleQty of
/// 0m cannot be told apart from one that was never supplied.
/// </summary>
public sealed record SyncProduct(
    Guid Id,
    string Name,
    string Sku,
    Guid CategoryId,
    Guid BaseUnitId,
    Guid? TaxCodeId,
    decimal SalePrice,
    decimal WholesalePrice,
    decimal MrpPrice,
    decimal CostPrice,
    decimal ReorderLevel,
    bool IsBatchTracked,
    bool TracksExpiry,
    bool HasVariants,
    bool IsService,
    bool IsActive,
    string? ImageUrl,
    bool IsDeleted,
    // Add-only container + secondary-unit fields; appended last so existing positional construction
    // stays valid.
    Guid?   ContainerProductId      = null,
    decimal ContainerValue          = 0m,
    string? ContainerProductName    = null,
    Guid?   SecondaryUnitId         = null,
    decimal SecondaryUnitFactor     = 0m,
    string? SecondaryUnitSymbol     = null,
    decimal MinWholesaleQty         = 0m,
    bool    IsContainer             = false,
    decimal? SecondarySalePrice     = null,
    bool    IsSerialTracked         = false,
    string? TradeCostRates          = null,
    string? Fits                    = null);
