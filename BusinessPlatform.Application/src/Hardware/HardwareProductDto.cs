namespace BusinessPlatform.Application.Hardware;

/// <summary>Public-shop catalog row for a hardware item.</summary>
public sealed record HardwareProductDto(
    Guid Id,
    string Kind,
    string Name,
    string NameBn,
    string Slug,
    string Description,
    string DescriptionBn,
    IReadOnlyList<string> Images,
    decimal Price,
    decimal ListPrice,
    int StockOnHand,
    bool InStock,
    string Warranty,
    string WarrantyBn,
    string Specs,
    decimal AdvanceAmount,
    bool IsActive,
    bool IsPublic,
    int SortOrder,
    decimal? CostPrice = null,
    int WarrantyMonths = 0);
