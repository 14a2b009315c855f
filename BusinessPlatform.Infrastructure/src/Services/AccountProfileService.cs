/*
 * Reads and updates per-user account profile rows through the EF Core context, keyed by user id.
 * Lookups by user id or by trimmed phone use untracked queries. EnsureAsync and
 * MarkEmailVerifiedAsync load a tracked row or add a new one, copy in the supplied values, save,
 * and return it converted by Map. SetMarketingAsync instead returns false when no row exists. Each
 * write method saves its own changes before returning.
 */
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class AccountProfileService : IAccountProfileService
{
    private readonly AppDbContext _db;

    public AccountProfileService(AppDbContext db) => _db = db;

    public async Task<AccountProfileDto?> GetAsync(Guid userId, CancellationToken ct)
    {
        // Untracked read, since only a mapped DTO leaves the method and nothing is saved.
        var c = await _db.AccountProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.UserId == userId, ct);
        return c is null ? null : Map(c);
    }

    public Task<bool> PhoneExistsAsync(string phone, CancellationToken ct)
    {
        // Null or whitespace-only input becomes empty and returns false without a query. Otherwise
        // the trimmed value is compared for equality with the stored phone as is.
        var p = (phone ?? string.Empty).Trim();
        return string.IsNullOrEmpty(p)
            ? Task.FromResult(false)
            : _db.AccountProfiles.AsNoTracking().AnyAsync(x => x.Phone == p, ct);
    }

    public async Task<IReadOnlyList<Guid>> UserIdsByPhoneAsync(string phone, CancellationToken ct)
    {
        var p = (phone ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(p))
        {
            return Array.Empty<Guid>();
        }

        // Several profiles can share a phone, so every matching user id is returned, or an empty
        // list when none match.
        return await _db.AccountProfiles
            .AsNoTracking()
            .Where(x => x.Phone == p)
            .Select(x => x.UserId)
            .ToListAsync(ct);
    }

    public async Task<AccountProfileDto> EnsureAsync(Guid userId, string email, string? fullName, string? phone, string? preferredLocale, bool marketingOptIn, CancellationToken ct)
    {
        // The row is loaded with tracking so the edits below are written by SaveChangesAsync.
        var p = await _db.AccountProfiles.FirstOrDefaultAsync(x => x.UserId == userId, ct);
        if (p is null)
        {
            p = new AccountProfile
            {
                UserId = userId,
                Email = email.Trim(),
                FullName = fullName,
                Phone = phone,
                PreferredLocale = preferredLocale,
                MarketingOptIn = marketingOptIn,
            };
            _db.AccountProfiles.Add(p);
        }
        else
        {
            // Email is always overwritten for an existing profile and must be non-null, because
            // Trim is called on it.
            p.Email = email.Trim();
            // Blank optional values leave the stored ones unchanged, so this method cannot clear
            // them.
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                p.FullName = fullName;
            }

            if (!string.IsNullOrWhiteSpace(phone))
            {
                p.Phone = phone;
            }

            if (!string.IsNullOrWhiteSpace(preferredLocale))
            {
                p.PreferredLocale = preferredLocale;
            }

            // Opt-in only moves from false to true here. Passing false never revokes consent;
            // SetMarketingAsync does that.
            if (marketingOptIn)
            {
                p.MarketingOptIn = true;
            }
        }

        await _db.SaveChangesAsync(ct);
        return Map(p);
    }

    public async Task<bool> SetMarketingAsync(Guid userId, bool optIn, CancellationToken ct)
    {
        var p = await _db.AccountProfiles.FirstOrDefaultAsync(x => x.UserId == userId, ct);
        if (p is null)
        {
            return false;
        }

        p.MarketingOptIn = optIn;
        // Opting out stamps the current UTC time and opting back in clears it. For example,
        // optIn=false sets MarketingOptIn to false with a timestamp of now.
        p.MarketingUnsubscribedAtUtc = optIn ? null : DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<AccountProfileDto> MarkEmailVerifiedAsync(Guid userId, string email, string fullName, CancellationToken ct)
    {
        var p = await _db.AccountProfiles.FirstOrDefaultAsync(x => x.UserId == userId, ct);
        if (p is null)
        {
            p = new AccountProfile
            {
                UserId = userId,
                Email = email.Trim(),
                FullName = fullName,
                EmailVerifiedAtUtc = DateTimeOffset.UtcNow,
            };
            _db.AccountProfiles.Add(p);
        }
        else
        {
            // Unlike EnsureAsync, a blank email keeps the stored address.
            if (!string.IsNullOrWhiteSpace(email))
            {
                p.Email = email.Trim();
            }

            if (!string.IsNullOrWhiteSpace(fullName))
            {
                p.FullName = fullName;
            }

            // ??= keeps the first verification time, so a repeat call leaves an existing timestamp
            // unchanged.
            _ = p.EmailVerifiedAtUtc ??= DateTimeOffset.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
        return Map(p);
    }

    /// <summary>
    /// Values are passed positionally, so their order must match the DTO's constructor parameters.
    /// </summary>
    internal static AccountProfileDto Map(AccountProfile p) => new(
        p.UserId, p.Email, p.FullName, p.Phone, p.IsEmailVerified, p.EmailVerifiedAtUtc,
        p.PreferredLocale, p.MarketingOptIn,
        p.IsPhoneVerified, p.PhoneVerifiedAtUtc, p.IsVerified);
}
