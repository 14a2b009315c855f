/*
 * Asset categories, plus the Active, Disposed and Cancelled lifecycle that FixedAsset.Status uses.
 */
namespace BusinessPlatform.Domain.Enums;

public enum FixedAssetCategory
{
    Furniture,
    Vehicle,
    Equipment,
    Electronics,
    Building,
    Other = 99
}

public enum FixedAssetStatus
{
    Active,
    Disposed,
    Cancelled
}
