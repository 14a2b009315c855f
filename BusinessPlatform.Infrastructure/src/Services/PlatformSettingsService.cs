/*
 * Reads and writes platform-wide key/value settings through the EF Core context. The payment
 * details are stored under four fixed keys. Updating them upserts each key, then reads all four
 * back, so the caller gets what was actually stored.
 */
namespace BusinessPlatform.Infrastructure.Services;

using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

public sealed class PlatformSettingsService : IPlatformSettingsService
{
    private readonly AppDbContext _db;

    public PlatformSettingsService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<PlatformPaymentInfoDto> GetPaymentInfoAsync(CancellationToken ct)
    {
        // One query fetches only these four keys; any key without a row comes back as null in the
        // DTO.
        var keys = (string[])["payment.bkash.number", "payment.bkash.qr_url", "payment.instructions", "payment.instructions.bn"];
        var rows = await _db.PlatformSettings.AsNoTracking()
            .Where(s => keys.Contains(s.Key))
            .ToListAsync(ct);

        // Looks in the rows already loaded, so each field costs no extra database round trip.
        string? Get(string k) => rows.FirstOrDefault(r => r.Key == k)?.Value;

        return new PlatformPaymentInfoDto(
            Get("payment.bkash.number"),
            Get("payment.bkash.qr_url"),
            Get("payment.instructions"),
            Get("payment.instructions.bn"));
    }

    public async Task<PlatformPaymentInfoDto> UpdatePaymentInfoAsync(PlatformPaymentInfoDto info, CancellationToken ct)
    {
        // Each SetAsync saves separately, so a failure partway leaves the earlier keys already
        // written.
        await SetAsync("payment.bkash.number", info.BkashNumber, ct);
        await SetAsync("payment.bkash.qr_url", info.QrImageUrl, ct);
        await SetAsync("payment.instructions", info.Instructions, ct);
        await SetAsync("payment.instructions.bn", info.InstructionsBn, ct);
        return await GetPaymentInfoAsync(ct);
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        // Returns null when no row has the key.
        return await _db.PlatformSettings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);
    }

    public async Task SetAsync(string key, string value, CancellationToken ct)
    {
        // This query is tracked, unlike the reads, so the change to row.Value is picked up by
        // SaveChangesAsync.
        var row = await _db.PlatformSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            _db.PlatformSettings.Add(new PlatformSetting { Key = key, Value = value });
        }
        else
        {
            row.Value = value;
        }
        await _db.SaveChangesAsync(ct);
    }
}
