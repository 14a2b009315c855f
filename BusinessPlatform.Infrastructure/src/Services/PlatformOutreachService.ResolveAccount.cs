/*
 * Builds an outreach account signal for one user, preferring a signal from SignalsAsync with a
 * usable email, otherwise combining profile, directory and newest-business data.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Lib.Net.Http.WebPush;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Platform-level outreach: SaaS owner → tenant admins.
/// </summary>
public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    internal async Task<AccountSignal?> ResolveAccountAsync(Guid userId, CancellationToken ct)
    {
        var signals = await SignalsAsync(ct);
        var hit = signals.FirstOrDefault(s => s.OwnerUserId == userId);
        // A matching signal returns early only if LooksLikeEmail accepts its email; otherwise it
        // stays as the fallback.
        if (hit is not null && LooksLikeEmail(hit.Email))
            return hit;

        var prof = await _db.AccountProfiles.AsNoTracking()
            .Where(p => p.UserId == userId)
            .Select(p => new { p.Email, p.FullName, p.Phone, p.CreatedAtUtc })
            .FirstOrDefaultAsync(ct);
        var dir = (await _directory.GetAccountsAsync(new[] { userId }, ct)).GetValueOrDefault(userId);
        // With no profile or directory entry, the unchecked signal, possibly null, is returned.
        if (prof is null && dir is null)
            return hit;

        // A blank profile email falls through to the directory email, which may be null.
        var email = !string.IsNullOrWhiteSpace(prof?.Email) ? prof!.Email : dir?.Email;
        // Query filters are bypassed, so deleted rows are excluded here; the newest business wins.
        var biz = await _db.Businesses.AsNoTracking()
            .IgnoreQueryFilters()
            .Where(b => b.OwnerUserId == userId && !b.IsDeleted)
            .OrderByDescending(b => b.CreatedAtUtc)
            .Select(b => new { b.Id, b.Name })
            .FirstOrDefaultAsync(ct);

        // Activity totals stay zero; creation time prefers directory, then profile, then now.
        return new AccountSignal(
            userId,
            email,
            prof?.FullName ?? dir?.DisplayName ?? dir?.UserName,
            prof?.Phone ?? dir?.Phone,
            biz?.Id,
            biz?.Name,
            biz is not null ? 1 : 0,
            0, 0, 0,
            null,
            null,
            dir?.CreatedAtUtc ?? prof?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
            null,
            null,
            0m,
            false,
            0m);
    }
}
