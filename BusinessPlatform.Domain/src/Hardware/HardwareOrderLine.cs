/*
 * Each line has either a ProductId or a BundleId, both nullable, and a Kind string that defaults
 * to product. It also carries the name snapshots, unit price, quantity, stored line total, unit
 * advance, component JSON, cost, software plan fields and an optional billing cycle. LineTotal is
 * stored and not computed here, so it is not recalculated when UnitPrice or Quantity changes.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Hardware;

/// <summary>
/// One priced line of a hardware order, with name snapshots and cost fields.
/// </summary>
public class HardwareOrderLine : EntityBase
{
    public Guid OrderId { get; set; }
    public HardwareOrder Order { get; set; } = default!;

    public Guid? ProductId { get; set; }
    public Guid? BundleId { get; set; }
    public string Kind { get; set; } = "product";

    public string Name { get; set; } = default!;
    public string? NameBn { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineTotal { get; set; }

    public decimal UnitAdvance { get; set; }

    /// <summary>
    /// ComponentsJson defaults to an empty JSON array string rather than null.
    /// </summary>
    public string ComponentsJson { get; set; } = "[]";

    public decimal CostTotal { get; set; }

    public string? SoftwareKind { get; set; }
    public string? PlanCode { get; set; }
    public string? PlanName { get; set; }

    /// <summary>
    /// BillingCycle is null for lines that have no billing cycle.
    /// </summary>
    public BillingCycle? BillingCycle { get; set; }
}
