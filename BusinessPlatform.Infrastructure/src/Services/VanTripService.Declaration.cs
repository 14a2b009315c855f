using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class VanTripService : IVanTripService
{
}
