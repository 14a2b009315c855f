/*
 * Manages service provider records and the per-category commission rates of providers who act as
 * referrers. Create, update and referrer-rule changes first pass EnsureFeatureAsync, which checks
 * the current user's entitlement to the "services" feature. Provider input is checked by
 * ValidateProvider before anything is written. CreateAsync and SetReferrerRulesAsync run in
 * UnitOfWork transactions, and the rule set is always replaced whole under a per-provider lock.
 * The constructor's fields are shared with the commission and consumable methods of the same
 * class.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ServiceProviderService : IServiceProviderService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ICurrentUser _currentUser;
    private readonly IEntitlementService _entitlements;
    private readonly IJournalService _journal;
    /// <summary>
    /// Optional. When it is null, commission payouts resolve their financial account without branch
    /// scoping.
    /// </summary>
    private readonly IBranchAccess? _branch;

    public ServiceProviderService(
        AppDbContext db,
        INumberingService numbering,
        ICurrentUser currentUser,
        IEntitlementService entitlements,
        IJournalService journal,
        IBranchAccess? branch = null)
    {
        _branch = branch;
        _db = db;
        _numbering = numbering;
        _currentUser = currentUser;
        _entitlements = entitlements;
        _journal = journal;
    }

    /// <summary>
    /// Returns a Forbidden failure rather than throwing, so callers short-circuit with the returned
    /// result.
    /// </summary>
    private async Task<Result> EnsureFeatureAsync(CancellationToken ct) =>
        await _entitlements.HasFeatureAsync(_currentUser.UserId, "services", ct)
            ? Result.Success()
            : Result.Failure(Error.Forbidden("Services are not included in your current plan."));

    public async Task<IReadOnlyList<ServiceProviderListItem>> ListAsync(bool activeOnly, CancellationToken ct)
    {
        var q = _db.ServiceProviders.AsNoTracking();
        // With activeOnly false, inactive providers are listed too. Either way, the list is sorted
        // by name.
        if (activeOnly) q = q.Where(p => p.IsActive);
        return await q.OrderBy(p => p.Name)
            .Select(p => new ServiceProviderListItem(p.Id, p.Code, p.Name, p.Designation, p.Phone,
                p.DefaultCommissionPercent, p.IsActive, p.PhotoUrl, p.DefaultFee, p.IsReferrer))
            .ToListAsync(ct);
    }

    public async Task<Result<ServiceProviderDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var p = await _db.ServiceProviders.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return p is null ? Error.NotFound("Service provider not found.") : Result.Success(ToDto(p));
    }

    public Task<Result<ServiceProviderDto>> CreateAsync(SaveServiceProvider input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token), ct);

    private async Task<Result<ServiceProviderDto>> CreateCoreAsync(SaveServiceProvider input, CancellationToken ct)
    {
        if (await EnsureFeatureAsync(ct) is { IsFailure: true } g) return g.Error;
        if (ValidateProvider(input) is { IsFailure: true } v) return v.Error;

        // A blank code is replaced by the next number in the "SP" series for today's UTC date; a
        // given code is trimmed.
        var code = string.IsNullOrWhiteSpace(input.Code)
            ? await _numbering.NextAsync("SP", DateOnly.FromDateTime(DateTime.UtcNow), ct)
            : input.Code.Trim();

        // Checked after trimming, so " A1 " and "A1" count as the same code.
        if (await _db.ServiceProviders.AnyAsync(x => x.Code == code, ct))
            return Error.Conflict($"A service provider with code '{code}' already exists.");

        // A linked employee must exist, while no link at all is allowed.
        if (input.EmployeeId is { } eid && !await _db.Employees.AnyAsync(e => e.Id == eid, ct))
            return Error.Validation("Linked employee not found.");

        // Example: a default fee of 12.345 is stored as 12.35. A missing IsReferrer is stored as
        // false.
        var provider = new ServiceProvider
        {
            Code = code,
            Name = input.Name.Trim(),
            EmployeeId = input.EmployeeId,
            Designation = input.Designation?.Trim(),
            Phone = input.Phone?.Trim(),
            PhotoUrl = string.IsNullOrWhiteSpace(input.PhotoUrl) ? null : input.PhotoUrl.Trim(),
            DefaultCommissionPercent = input.DefaultCommissionPercent,
            DefaultFee = input.DefaultFee is { } f ? Math.Round(f, 2, MidpointRounding.AwayFromZero) : null,
            IsActive = input.IsActive,
            IsReferrer = input.IsReferrer ?? false,
        };
        _db.ServiceProviders.Add(provider);
        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(provider));
    }

    public async Task<Result<ServiceProviderDto>> UpdateAsync(Guid id, SaveServiceProvider input, CancellationToken ct)
    {
        if (await EnsureFeatureAsync(ct) is { IsFailure: true } g) return g.Error;
        if (ValidateProvider(input) is { IsFailure: true } v) return v.Error;

        // Loaded with tracking so the property changes below are saved by SaveChangesAsync.
        var provider = await _db.ServiceProviders.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (provider is null) return Error.NotFound("Service provider not found.");

        if (input.EmployeeId is { } eid && !await _db.Employees.AnyAsync(e => e.Id == eid, ct))
            return Error.Validation("Linked employee not found.");

        // The code is set only at creation and is never changed by an update.
        provider.Name = input.Name.Trim();
        provider.EmployeeId = input.EmployeeId;
        provider.Designation = input.Designation?.Trim();
        provider.Phone = input.Phone?.Trim();
        provider.PhotoUrl = string.IsNullOrWhiteSpace(input.PhotoUrl) ? null : input.PhotoUrl.Trim();
        provider.DefaultCommissionPercent = input.DefaultCommissionPercent;
        provider.DefaultFee = input.DefaultFee is { } f ? Math.Round(f, 2, MidpointRounding.AwayFromZero) : null;
        provider.IsActive = input.IsActive;
        // A null IsReferrer leaves the current flag unchanged, unlike creation, which defaults it
        // to false.
        if (input.IsReferrer is { } ir) provider.IsReferrer = ir;
        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(provider));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var provider = await _db.ServiceProviders.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (provider is null) return Result.Failure(Error.NotFound("Service provider not found."));

        _db.ServiceProviders.Remove(provider);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    private static Result ValidateProvider(SaveServiceProvider input)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Result.Failure(Error.Validation("Provider name is required."));
        if (input.DefaultFee is { } f && f < 0)
            return Result.Failure(Error.Validation("The usual fee cannot be negative."));
        // Both limits are inclusive: 0 and 100 pass, while 100.01 fails.
        if (input.DefaultCommissionPercent < 0 || input.DefaultCommissionPercent > 100)
            return Result.Failure(Error.Validation("Commission must be between 0 and 100."));
        return Result.Success();
    }

    private static ServiceProviderDto ToDto(ServiceProvider p) => new(p.Id, p.Code, p.Name, p.EmployeeId,
        p.Designation, p.Phone, p.DefaultCommissionPercent, p.IsActive, p.PhotoUrl, p.DefaultFee, p.IsReferrer);

    // ---- Referrer commission structure --------------------------------------

    public async Task<Result<IReadOnlyList<ReferrerRuleDto>>> GetReferrerRulesAsync(Guid providerId, CancellationToken ct)
    {
        if (!await _db.ServiceProviders.AsNoTracking().AnyAsync(p => p.Id == providerId, ct))
            return Error.NotFound("Service provider not found.");
        return Result.Success(await RulesOfAsync(providerId, ct));
    }

    /// <summary>
    /// Category rules are listed first and the catch-all rule (null category) last, because false
    /// sorts before true. Each category name comes from a subquery, and the catch-all has no name.
    /// </summary>
    private async Task<IReadOnlyList<ReferrerRuleDto>> RulesOfAsync(Guid providerId, CancellationToken ct) =>
        await _db.ReferrerCommissionRules.AsNoTracking()
            .Where(r => r.ProviderId == providerId).OrderBy(r => r.CategoryId == null)
            .Select(r => new ReferrerRuleDto(r.CategoryId,
                r.CategoryId == null ? null : _db.Categories.Where(c => c.Id == r.CategoryId).Select(c => c.Name).FirstOrDefault(), r.Percent))
            .ToListAsync(ct);

    public Task<Result<IReadOnlyList<ReferrerRuleDto>>> SetReferrerRulesAsync(Guid providerId,
        IReadOnlyList<ReferrerRuleInput> rules, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => SetReferrerRulesCoreAsync(providerId, rules, token), ct);

    private async Task<Result<IReadOnlyList<ReferrerRuleDto>>> SetReferrerRulesCoreAsync(Guid providerId,
        IReadOnlyList<ReferrerRuleInput> rules, CancellationToken ct)
    {
        if (await EnsureFeatureAsync(ct) is { IsFailure: true } g) return g.Error;

        var provider = await _db.ServiceProviders.AsNoTracking().FirstOrDefaultAsync(p => p.Id == providerId, ct);
        if (provider is null) return Error.NotFound("Service provider not found.");
        // Rates can be set only after the provider has been flagged as a referrer.
        if (!provider.IsReferrer) return Error.Validation("Switch this person on as a referrer before setting their commission.");

        rules ??= Array.Empty<ReferrerRuleInput>();
        if (rules.Any(r => r.Percent < 0 || r.Percent > 100))
            return Error.Validation("Commission must be between 0 and 100.");
        if (rules.Count > 200) return Error.Validation("Too many rules.");
        // Null category ids fall into one group, so at most one catch-all rule is allowed.
        if (rules.GroupBy(r => r.CategoryId).Any(grp => grp.Count() > 1))
            return Error.Validation("Each test group can have only one rate.");

        var catIds = rules.Where(r => r.CategoryId is not null).Select(r => r.CategoryId!.Value).ToList();
        // Duplicate ids were already refused, so the count of matching categories equals
        // catIds.Count exactly when every id exists. For example, 3 ids with 2 matches fails.
        if (catIds.Count > 0 &&
            await _db.Categories.AsNoTracking().CountAsync(c => catIds.Contains(c.Id), ct) != catIds.Count)
            return Error.Validation("A test group was not found.");

        // The lock is taken after validation, so two concurrent replacements for the same provider
        // do not interleave their delete and insert.
        await UnitOfWork.LockDocumentAsync(_db, "referrer-rules", providerId, ct);

        // Replace the whole set.
        _db.ReferrerCommissionRules.RemoveRange(await _db.ReferrerCommissionRules
            .Where(r => r.ProviderId == providerId).ToListAsync(ct));
        // The deletes are flushed before any inserts are added, inside the same transaction.
        await _db.SaveChangesAsync(ct);
        // Each percent is stored rounded to four places, so 12.34565 becomes 12.3457.
        foreach (var r in rules)
            _db.ReferrerCommissionRules.Add(new ReferrerCommissionRule
            {
                ProviderId = providerId,
                CategoryId = r.CategoryId,
                Percent = Math.Round(r.Percent, 4, MidpointRounding.AwayFromZero),
            });
        await _db.SaveChangesAsync(ct);

        // The result is re-read from the database in display order, not echoed from the input.
        return Result.Success(await RulesOfAsync(providerId, ct));
    }
}
