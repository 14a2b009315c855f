/*
 * Records one stock movement for a hardware product, with the quantity, the unit cost, and the
 * stock and cost levels after the movement.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Hardware;

public class HardwareStockMovement : AuditableEntity
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Kind defaults to adjust. OrderId and Supplier stay null when the movement has none.
    /// </summary>
    public string Kind { get; set; } = "adjust";
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public int StockAfter { get; set; }
    public decimal CostAfter { get; set; }
    public Guid? OrderId { get; set; }
    public string? Supplier { get; set; }
    public string? Note { get; set; }
}
