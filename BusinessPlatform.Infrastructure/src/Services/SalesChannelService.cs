/*
 * Lists, creates, updates and deletes sales channels through the EF Core context, mapping each
 * saved entity to a DTO. Create and update share the same checks: a non-blank name, a commission
 * from 0 to 100, and a trimmed name not used by another channel. They then store a trimmed URL or
 * null and the commission rounded to two places. Delete refuses system channels and channels that
 * any sales invoice refers to. Each call saves its own changes.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Sales channel CRUD. System channels can't be deleted — only renamed/deactivated.</summary>
public sealed class SalesChannelService : ISalesChannelService
{
    private readonly AppDbContext _db;
    public SalesChannelService(AppDbContext db) { _db = db; }

    private static SalesChannelDto Map(SalesChannel c) =>
        new(c.Id, c.Name, c.IsOnline, c.SortOrder, c.IsActive, c.IsSystem, c.PlatformUrl, c.CommissionPercent);

    // Blank → null (no URL); otherwise trim whitespace.
    private static string? CleanUrl(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();

    public async Task<IReadOnlyList<SalesChannelDto>> ListAsync(bool activeOnly, CancellationToken ct)
    {
        // Read-only query, so the listed entities are not tracked by the context.
        var q = _db.SalesChannels.AsNoTracking().AsQueryable();
        if (activeOnly) q = q.Where(c => c.IsActive);
        // Ties in SortOrder fall back to alphabetical name order so the list order stays stable.
        return await q.OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => Map(c)).ToListAsync(ct);
    }

    // 0–100 inclusive.
    private static Error? CheckCommission(decimal percent) =>
        percent is < 0m or > 100m
            ? Error.Validation("Commission must be between 0 and 100 percent.")
            : null;

    public async Task<Result<SalesChannelDto>> CreateAsync(SaveSalesChannel input, CancellationToken ct)
    {
        // Input checks come before any database call, so invalid requests cost no query.
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Channel name is required.");
        if (CheckCommission(input.CommissionPercent) is { } commErr) return commErr;
        var name = input.Name.Trim();
        // The duplicate check runs on the trimmed name, so a name that differs only by leading or
        // trailing spaces is a conflict.
        if (await _db.SalesChannels.AnyAsync(c => c.Name == name, ct))
            return Error.Conflict($"A channel named '{name}' already exists.");

        // The commission is rounded half away from zero to two places, e.g. 12.345 becomes 12.35,
        // after the range check has passed on the unrounded value.
        var c = new SalesChannel
        {
            Name = name,
            IsOnline = input.IsOnline,
            SortOrder = input.SortOrder,
            IsActive = input.IsActive,
            PlatformUrl = CleanUrl(input.PlatformUrl),
            CommissionPercent = Math.Round(input.CommissionPercent, 2, MidpointRounding.AwayFromZero)
        };
        _db.SalesChannels.Add(c);
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(c));
    }

    public async Task<Result<SalesChannelDto>> UpdateAsync(Guid id, SaveSalesChannel input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Channel name is required.");
        if (CheckCommission(input.CommissionPercent) is { } commErr) return commErr;
        var c = await _db.SalesChannels.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Error.NotFound("Channel not found.");
        var name = input.Name.Trim();
        // The channel being edited is excluded, so saving it under its current name is not a
        // conflict.
        if (await _db.SalesChannels.AnyAsync(x => x.Name == name && x.Id != id, ct))
            return Error.Conflict($"A channel named '{name}' already exists.");

        c.Name = name;
        c.IsOnline = input.IsOnline;
        c.SortOrder = input.SortOrder;
        c.IsActive = input.IsActive;
        c.PlatformUrl = CleanUrl(input.PlatformUrl);
        c.CommissionPercent = Math.Round(input.CommissionPercent, 2, MidpointRounding.AwayFromZero);
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(c));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var c = await _db.SalesChannels.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (c is null) return Result.Failure(Error.NotFound("Channel not found."));
        // The system check runs before the invoice lookup, so system channels always get this
        // message and never reach that query.
        if (c.IsSystem) return Result.Failure(Error.Conflict("Default channels can't be deleted — deactivate it instead."));
        // Any invoice with this channel blocks deletion, and deactivation is the suggested
        // alternative.
        if (await _db.SalesInvoices.AnyAsync(i => i.SalesChannelId == id, ct))
            return Result.Failure(Error.Conflict("Channel is used by sales — deactivate it instead of deleting."));
        _db.SalesChannels.Remove(c);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }
}
