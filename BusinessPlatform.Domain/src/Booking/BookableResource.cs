using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Booking;

/// <summary>A bookable resource — room / seat / pc / generator slot — kept in one table, not one table per type.</summary>
public class BookableResource : TenantSoftDeleteEntity
{
    /// <summary>
    /// Code and name identify the resource; Type says which kind it is.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public ResourceType Type { get; set; }

    /// <summary>concurrency guard — a booking whose window overlaps a sibling claims a unit up to its capacity</summary>
    public int Capacity { get; set; } = 1;

    /// <summary>
    /// Rate charged per unit of use.
    /// </summary>
    public decimal Rate { get; set; }
    /// <summary>
    /// Inactive resources stay stored and are kept separate from soft delete.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
