/*
 * Stores the services that StoreAdminService works with: two Entity Framework Core contexts,
 * tenant provisioning, the current request context and a customer notifier, each received once
 * through the constructor and kept in a readonly field.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    /// <summary>
    /// Identity data and business data live in separate contexts, so a change that spans both is
    /// saved through two contexts.
    /// </summary>
    private readonly AuthDbContext _authDb;
    private readonly BpDbContext _bpDb;
    private readonly ITenantProvisioningService _provisioning;
    private readonly CurrentRequestContext _ctx;
    private readonly ICustomerNotifier _notifier;

    /// <summary>
    /// Arguments are stored as given, with no null checks.
    /// </summary>
    public StoreAdminService(
        AuthDbContext authDb,
        BpDbContext bpDb,
        ITenantProvisioningService provisioning,
        CurrentRequestContext ctx,
        ICustomerNotifier notifier)
    {
        _authDb = authDb;
        _bpDb = bpDb;
        _provisioning = provisioning;
        _ctx = ctx;
        _notifier = notifier;
    }
}
