/*
 * Records a warranty for one product on a hardware order, holding the order number, serial,
 * customer, months and start and end dates.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Hardware;

public class HardwareWarranty : AuditableEntity
{
    public Guid OrderId { get; set; }
    /// <summary>
    /// OrderNumber is stored beside OrderId, so the serial can be shown without loading the order.
    /// </summary>
    public long OrderNumber { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = default!;
    public string? SerialNumber { get; set; }
    public string CustomerName { get; set; } = default!;
    public string CustomerPhone { get; set; } = default!;
    public int Months { get; set; }
    /// <summary>
    /// StartsOn and EndsOn are both stored, and EndsOn is not derived from Months here.
    /// </summary>
    public DateOnly StartsOn { get; set; }
    public DateOnly EndsOn { get; set; }

    public List<HardwareWarrantyClaim> Claims { get; set; } = [];
}
