using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Tenancy;

namespace BusinessPlatform.Application.Purchases;

/// <summary>One line of a purchase bill being posted.</summary>
public sealed record PurchaseLineInput(
    Guid ProductId,
    Guid? VariantId,
    Guid UnitId,
    string? BatchNo,
    DateOnly? MfgDate,
    DateOnly? ExpiryDate,
    decimal Qty,
    decimal Rate,
    decimal DiscountAmount = 0m,
    decimal FreeQty = 0m,
    decimal ContainerQty = 0m,
    decimal? ContainerRate = null,
    decimal? NewSalePrice = null,
    decimal? NewMrpPrice = null,
    IReadOnlyList<string>? Serials = null,
    decimal? NewWholesalePrice = null,
    decimal? NewSecondaryPrice = null,
    IReadOnlyList<PackPriceInput>? NewPackPrices = null);
