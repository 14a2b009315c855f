using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>A single sales invoice line.</summary>
/// <param name="ProductId">Sold product.</param>
/// <param name="ProductName">Product name (display).</param>
/// <param name="UnitId">Selling unit.</param>
/// <param name="BatchNo">Selected batch (empty for non-batch products).</param>
/// <param name="Qty">Quantity in the selected unit.</param>
/// <param name="QtyBase">Quantity converted to base unit.</param>
/// <param name="Rate">Unit rate.</param>
/// <param name="DiscountAmount">Line discount.</param>
/// <param name="TaxRate">Tax percentage.</param>
/// <param name="TaxAmount">Tax amount.</param>
/// <param name="LineTotal">Line total inc. tax.</param>
/// <param name="ServiceProviderId">Service provider (optional).</param>
/// <param name="ServiceProviderName">Service provider name (display).</param>
/// <param name="CommissionAmount">Calculated commission.</param>
/// <param name="WarrantyUnit">Warranty unit for this line.</param>
/// <param name="WarrantyDuration">Warranty length in <see cref="WarrantyUnit"/> (0 = none).</param>
/// <param name="WarrantyEndDate">Computed warranty end date.</param>
/// <param name="UnitSymbol">Selling unit symbol (display).</param>
/// <param name="ContainerQty">Blend leg: container quantity (e.g. 10 L).</param>
/// <param name="ContainerValue">Blend leg: container cost (= WAC × ContainerQty).</param>
/// <param name="ContainerProductName">Blend leg: container product name.</param>
/// <param name="VariantId">Apparel size/colour variant (null for non-variant lines).</param>
/// <param name="ReturnedQty">Base-unit qty already returned on this line (credit-note report).</param>
/// <param name="ReturnUnitValue">Economic value per BASE unit net of returns and of the
/// blend lot's colourless leg, so it never double-counts when the lot is returned as well.</param>
/// <param name="Serials">Exact serials issued to this line (serial-tracked products only; one per qty unit).</param>
/// <param name="LineNo">Client-assigned line number; combo components share their parent's number.</param>
/// <param name="ComboIssued">FIFO batches actually issued for this combo line (lets a credit note
/// reverse by the exact batch/rate/date). Empty when the location was not batch-class (they have no
/// cost layer to record) and for non-combo lines. Has no effect on pricing, stock or the journal.</param>
/// <param name="Lots">Explicit lot picks (lots mode or a change-piece issue).</param>
/// <param name="OversoldQty">Change-piece: base qty beyond the available pool, issued at zero cost.</param>
public sealed record SalesLineDto(
    Guid ProductId,
    string ProductName,
    Guid UnitId,
    string BatchNo,
    decimal Qty,
    decimal QtyBase,
    decimal Rate,
    decimal DiscountAmount,
    decimal TaxRate,
    decimal TaxAmount,
    decimal LineTotal,
    Guid? ServiceProviderId = null,
    string? ServiceProviderName = null,
    decimal CommissionAmount = 0,
    WarrantyUnit WarrantyUnit = WarrantyUnit.None,
    int WarrantyDuration = 0,
    DateOnly? WarrantyEndDate = null,
    string UnitSymbol = "",
    decimal ContainerQty = 0,
    decimal ContainerValue = 0,
    string? ContainerProductName = null,
    Guid? VariantId = null,
    decimal ReturnedQty = 0,
    decimal ReturnUnitValue = 0,
    IReadOnlyList<string>? Serials = null,
    int LineNo = 0,
    IReadOnlyList<ComboIssuedDto>? ComboIssued = null,
    IReadOnlyList<LineLotDto>? Lots = null,
    decimal OversoldQty = 0,
    Guid? ConsignmentLotId = null,   // consignment settlement: the lot sold off
    string? ConsignmentLotNumber = null,
    decimal ConsignmentAmount = 0,
    string? Note = null,             // consignment settlement: the sale-recording note
    decimal PackAmount = 0,
    Guid? RedeemedPackId = null,
    string? RedeemedPackName = null,
    decimal ReferrerCommissionPercent = 0,
    decimal ReferrerCommission = 0)
{
    // Jewellery gold line (null = the ordinary path). Rate above is the gold RATE per gram.
    public BusinessPlatform.Application.Jewellery.GoldLineDto? Gold { get; init; }
}
