/*
 * Port for setting up a new business from its id and BusinessType.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Abstractions;

public interface IBusinessProvisioningService
{
    Task ProvisionAsync(Guid businessId, BusinessType type, CancellationToken ct);
}
