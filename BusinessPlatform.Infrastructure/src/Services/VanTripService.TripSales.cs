using System;
using System.Collections.Generic;
using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class VanTripService : IVanTripService
{
    /// <summary>One trip rung up by one driver: the money, the bills, and the
    /// stock that was sold.</summary>
    private sealed partial record TripSales(decimal Net, decimal Collected, int Bills,
        Dictionary<(Guid ProductId, Guid? VariantId), decimal> Sold);
}
