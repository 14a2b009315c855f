using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Media;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The cloud's intake for licensed desktops: it checks the licence a desktop presents, links a shop
/// to the desktop that keeps it, takes in the desktop's data (a whole snapshot, or a merge), serves
/// the shop's data and change feed back, and records what each desktop and phone reports.
/// </summary>
public sealed class DesktopSyncReceiverService
{
    /// <summary>Receipts of whole merges carry this part number; replayed commands use their own parts.</summary>
    private const int MergePart = -1;

    /// <summary>One shop takes at most one applied merge in this time.</summary>
    public static readonly TimeSpan MergeCooldown = TimeSpan.FromMinutes(10);

    private readonly AppDbContext _db;
    private readonly NpgsqlDataSource _dataSource;
    private readonly BusinessSnapshotService _snapshots;
    private readonly DesktopChangeFeedService _feed;
    private readonly DesktopLicenseService _licenses;
    private readonly DesktopLicenseSigner _signer;
    private readonly ChangeSignals _signals;
    private readonly IBusinessService _businesses;
    private readonly IObjectStorage _storage;
    private readonly ILogger<DesktopSyncReceiverService> _log;

    public DesktopSyncReceiverService(AppDbContext db, NpgsqlDataSource dataSource, BusinessSnapshotService snapshots,
        DesktopChangeFeedService feed, DesktopLicenseService licenses, DesktopLicenseSigner signer, ChangeSignals signals,
        IBusinessService businesses, IObjectStorage storage, ILogger<DesktopSyncReceiverService> log)
    {
        _db = db;
        _dataSource = dataSource;
        _snapshots = snapshots;
        _feed = feed;
        _licenses = licenses;
        _signer = signer;
        _signals = signals;
        _businesses = businesses;
        _storage = storage;
        _log = log;
    }

    /// <summary>The licence as it stands now, or null when the token is missing, forged, or the licence is not usable.</summary>
    public async Task<DesktopLicenseClaims?> AuthorizeLicenseAsync(string? licenseToken, CancellationToken ct) =>
        string.IsNullOrWhiteSpace(licenseToken) ? null : await _licenses.ValidateLiveAsync(licenseToken.Trim(), ct);

    /// <summary>As <see cref="AuthorizeLicenseAsync"/>, and the licence must carry cloud sync today.</summary>
    public async Task<DesktopLicenseClaims?> AuthorizeAsync(string? licenseToken, CancellationToken ct) =>
        await AuthorizeLicenseAsync(licenseToken, ct) is { } claims
        && claims.HasCloudService(DesktopEntitlements.CloudSync, DateTimeOffset.UtcNow)
            ? claims
            : null;

    public Task<bool> IsManagedByAsync(Guid businessId, Guid licenseId, CancellationToken ct) =>
        _db.DesktopManagedBusinesses.AsNoTracking().AnyAsync(m => m.BusinessId == businessId && m.LicenseId == licenseId, ct);

    /// <summary>A shop kept exclusively on a desktop: the web may read it but not write to it.</summary>
    public Task<bool> IsDesktopManagedAsync(Guid businessId, CancellationToken ct) =>
        _db.DesktopManagedBusinesses.AsNoTracking().AnyAsync(m => m.BusinessId == businessId && m.Mode == DesktopSyncMode.Exclusive, ct);

    public Task<bool> AlreadyAppliedAsync(Guid businessId, Guid commandId, CancellationToken ct) =>
        _db.DesktopSyncReceipts.AsNoTracking().AnyAsync(r => r.BusinessId == businessId && r.CommandId == commandId, ct);

    /// <summary>Notes that the shop's desktop has just synced.</summary>
    public Task TouchAsync(Guid businessId, CancellationToken ct) =>
        _db.DesktopManagedBusinesses.Where(m => m.BusinessId == businessId)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.LastSyncAtUtc, DateTimeOffset.UtcNow), ct);

    /// <summary>
    /// Links the shop to this desktop and replaces the shop's data here with the desktop's snapshot
    /// (the cloud's team is kept). A shop another licence keeps is taken over only with
    /// <paramref name="replaceExisting"/>, after its data here is saved as a link backup.
    /// </summary>
    public async Task<Result> LinkFromDesktopAsync(Guid userId, DesktopLicenseClaims license, Guid businessId, Stream body,
        CancellationToken ct, bool replaceExisting = false)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return Result.Failure(refused);
        var current = await _db.DesktopManagedBusinesses.AsNoTracking().FirstOrDefaultAsync(m => m.BusinessId == businessId, ct);
        if (current is not null && current.LicenseId != license.LicenseId)
        {
            if (!replaceExisting)
                return Result.Failure(Error.Conflict("This shop is already kept on another desktop.",
                    new Dictionary<string, object> { ["code"] = "linked_elsewhere" }));
            using var backup = new MemoryStream();
            await _snapshots.ExportAsync(businessId, backup, cancellationToken: ct);
            _db.DesktopLinkBackups.Add(new DesktopLinkBackup
            {
                BusinessId = businessId, LicenseId = current.LicenseId, ReplacedByUserId = userId,
                TakenAtUtc = DateTimeOffset.UtcNow, Snapshot = backup.ToArray(),
            });
            await _db.SaveChangesAsync(ct);
        }

        try
        {
            await _snapshots.ImportAsync(body, businessId, userId, async (conn, tx) =>
            {
                await LinkAsync(conn, tx, userId, license, businessId, ct);
                // The desktop now holds every row, so nothing logged before is owed to it.
                await DesktopChangeFeedService.ForgetAsync(conn, tx, businessId, ct);
            }, ct, asOwner: true, tables: ["business_members"]);
        }
        catch (BusinessSnapshotException ex)
        {
            return Result.Failure(SnapshotError(ex));
        }
        _log.LogInformation("Business {BusinessId} linked to desktop licence {LicenseId}.", businessId, license.LicenseId);
        return Result.Success();
    }

    /// <summary>
    /// Merges the desktop's snapshot into the shop, under the rule the desktop chose. A merge id
    /// already applied answers AlreadyMerged; one shop runs one merge at a time, and at most one per
    /// <see cref="MergeCooldown"/>. A dry run reports and changes nothing.
    /// </summary>
    public async Task<Result<DesktopMergeResult>> MergeFromDesktopAsync(Guid userId, DesktopLicenseClaims license, Guid businessId,
        Guid mergeId, DesktopMergeMode mode, bool deviceIsMain, Stream body, CancellationToken ct,
        long? contentLength = null, bool dryRun = false)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return refused;
        if (await _db.DesktopManagedBusinesses.AsNoTracking()
                .AnyAsync(m => m.BusinessId == businessId && m.LicenseId != license.LicenseId, ct))
            return Error.Forbidden("This shop is kept on another desktop.");
        if (contentLength == 0) return Error.Validation("The desktop sent no data to merge.");
        var prefix = MediaPrefix();

        if (!dryRun)
        {
            if (await _db.DesktopSyncReceipts.AsNoTracking()
                    .AnyAsync(r => r.BusinessId == businessId && r.CommandId == mergeId && r.Part == MergePart, ct))
                return new DesktopMergeResult(0, 0, 0, [], [], prefix, true);
            var last = await _db.DesktopSyncReceipts.AsNoTracking()
                .Where(r => r.BusinessId == businessId && r.Part == MergePart)
                .MaxAsync(r => (DateTimeOffset?)r.AppliedAtUtc, ct);
            var wait = last + MergeCooldown - DateTimeOffset.UtcNow;
            if (wait is { } w && w > TimeSpan.Zero)
                return Error.Conflict("This shop was merged a moment ago. Try again a little later.",
                    new Dictionary<string, object> { ["code"] = "merge_too_often", ["retryAfter"] = (int)Math.Ceiling(w.TotalSeconds) });
        }

        var options = new SnapshotMergeOptions(
            Rule: mode switch
            {
                DesktopMergeMode.DeviceWins => SnapshotMergeRule.SourceWins,
                DesktopMergeMode.CloudWins => SnapshotMergeRule.TargetWins,
                _ => SnapshotMergeRule.NewerWins,
            },
            SourceIsMain: deviceIsMain,
            DryRun: dryRun);
        List<string>? needFiles = null;
        SnapshotMergeReport report;
        try
        {
            report = await _snapshots.MergeAsync(body, businessId, userId, options,
                before: async (conn, tx) =>
                {
                    if (!await TryMergeLockAsync(conn, tx, businessId, ct)) throw new MergeBusyException();
                },
                beforeCommit: async (conn, tx, _) =>
                {
                    await using (var receipt = new NpgsqlCommand("""
                        INSERT INTO public.desktop_sync_receipts ("Id", "CommandId", "Part", "BusinessId", "AppliedAtUtc")
                        VALUES (@id, @merge, @part, @b, now())
                        """, conn, tx))
                    {
                        receipt.Parameters.AddWithValue("id", Guid.CreateVersion7());
                        receipt.Parameters.AddWithValue("merge", mergeId);
                        receipt.Parameters.AddWithValue("part", MergePart);
                        receipt.Parameters.AddWithValue("b", businessId);
                        await receipt.ExecuteNonQueryAsync(ct);
                    }
                    // Photos the merge brought in: the desktop still has to upload their files.
                    needFiles = [];
                    await using (var files = new NpgsqlCommand("""
                        SELECT m."StorageKey" FROM public.media_assets m JOIN merge_inserted i ON i.tbl = 'media_assets' AND i.id = m."Id"
                        ORDER BY 1
                        """, conn, tx))
                    await using (var r = await files.ExecuteReaderAsync(ct))
                        while (await r.ReadAsync(ct)) needFiles.Add(r.GetString(0));
                    await LinkAsync(conn, tx, userId, license, businessId, ct);
                },
                ct: ct);
        }
        catch (MergeBusyException)
        {
            return Error.Conflict("This shop is being merged right now. Try again in a minute.",
                new Dictionary<string, object> { ["code"] = "merge_busy" });
        }
        catch (BusinessSnapshotException ex)
        {
            return SnapshotError(ex);
        }

        return new DesktopMergeResult(report.Inserted, report.Updated, report.ConflictTotal,
            report.Tables.Select(t => new DesktopMergeTable(t.Table, t.Inserted, t.Updated, t.Same, t.Kept, t.Conflicts)).ToList(),
            report.Conflicts.Select(c => new DesktopMergeConflict(c.Table, c.Id, c.Kind, c.Detail)).ToList(),
            prefix, false, needFiles,
            report.Duplicates?.Select(d => new DesktopMergeDuplicate(d.Table, d.IncomingId, d.ExistingId, Brief(d.Incoming), Brief(d.Existing), d.Sure)).ToList());
    }

    /// <summary>Whether the merge was applied, and whether a merge of the shop is running now.</summary>
    public async Task<Result<DesktopMergeStatus>> MergeStatusAsync(Guid userId, Guid businessId, Guid mergeId, CancellationToken ct)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return refused;
        var applied = await _db.DesktopSyncReceipts.AsNoTracking()
            .AnyAsync(r => r.BusinessId == businessId && r.CommandId == mergeId && r.Part == MergePart, ct);
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The lock is free exactly when no merge holds it; taking it here is released by the rollback.
        var running = !await TryMergeLockAsync(conn, tx, businessId, ct);
        await tx.RollbackAsync(ct);
        return new DesktopMergeStatus(applied, running);
    }

    /// <summary>Records the device's report on the link of the shop this licence keeps; any other shop is left alone.</summary>
    public Task HeartbeatAsync(DesktopLicenseClaims license, Guid businessId, DesktopHeartbeatInput input, CancellationToken ct) =>
        _db.DesktopManagedBusinesses.Where(m => m.BusinessId == businessId && m.LicenseId == license.LicenseId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(m => m.HeartbeatAtUtc, DateTimeOffset.UtcNow)
                .SetProperty(m => m.DeviceLastSyncAtUtc, input.LastSyncAtUtc)
                .SetProperty(m => m.PendingCount, Math.Max(0, input.Pending))
                .SetProperty(m => m.ParkedCount, Math.Max(0, input.Parked))
                .SetProperty(m => m.Health, Cut(input.Health, 32))
                .SetProperty(m => m.HealthReason, Cut(input.Reason, 300))
                .SetProperty(m => m.HeartbeatAppVersion, Cut(input.AppVersion, 32))
                .SetProperty(m => m.HeartbeatDeviceName, Cut(input.DeviceName, 120)), ct);

    /// <summary>The shop's desktop and phones with what each still has waiting to sync, for the owner.</summary>
    public async Task<Result<IReadOnlyList<DeviceWaiting>>> WaitingDevicesAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return refused;
        var list = await _db.DesktopManagedBusinesses.AsNoTracking().Where(m => m.BusinessId == businessId)
            .Select(m => new DeviceWaiting("desktop", m.HeartbeatDeviceName ?? "Desktop", m.PendingCount, m.ParkedCount, m.HeartbeatAtUtc))
            .ToListAsync(ct);
        list.AddRange(await _db.SyncDeviceStatuses.AsNoTracking().Where(d => d.BusinessId == businessId)
            .OrderByDescending(d => d.ReportedAtUtc)
            .Select(d => new DeviceWaiting("phone", d.DeviceName ?? d.DeviceId, d.Pending, d.Attention, d.ReportedAtUtc))
            .ToListAsync(ct));
        return list;
    }

    /// <summary>A member's phone reporting its own queue for the shop.</summary>
    public async Task<Result> ReportDeviceAsync(Guid userId, Guid businessId, DeviceStatusInput input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.DeviceId) || input.DeviceId.Length > 64)
            return Result.Failure(Error.Validation("The device id is missing or too long."));
        var row = await _db.SyncDeviceStatuses.FirstOrDefaultAsync(d => d.BusinessId == businessId && d.DeviceId == input.DeviceId, ct);
        if (row is null)
            _db.SyncDeviceStatuses.Add(row = new SyncDeviceStatus { BusinessId = businessId, DeviceId = input.DeviceId });
        row.DeviceName = Cut(input.DeviceName, 120);
        row.UserId = userId;
        row.Pending = Math.Max(0, input.Pending);
        row.Attention = Math.Max(0, input.Attention);
        row.ReportedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>Row count and latest change of each of the shop's tables, or of the named ones.</summary>
    public async Task<Result<IReadOnlyList<DesktopTableSummary>>> SummaryForDesktopAsync(Guid userId, Guid businessId,
        CancellationToken ct, IReadOnlySet<string>? tables = null)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return refused;
        var summary = await _snapshots.SummaryAsync(businessId, ct, tables);
        return summary.Select(s => new DesktopTableSummary(s.Table, s.Rows, s.LastChangedUtc)).ToList();
    }

    /// <summary>
    /// Links the shop to this desktop and writes its snapshot; the answer is the feed cursor at the
    /// snapshot, from which the desktop pulls what changes afterwards.
    /// </summary>
    public async Task<Result<string>> ExportToDesktopAsync(Guid userId, DesktopLicenseClaims license, Guid businessId,
        Stream output, CancellationToken ct)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return refused;
        if (await _db.DesktopManagedBusinesses.AsNoTracking()
                .AnyAsync(m => m.BusinessId == businessId && m.LicenseId != license.LicenseId, ct))
            return Error.Forbidden("This shop is kept on another desktop.");

        await using (var conn = await _dataSource.OpenConnectionAsync(ct))
        {
            await using (var tx = await conn.BeginTransactionAsync(ct))
            {
                await LinkAsync(conn, tx, userId, license, businessId, ct);
                await tx.CommitAsync(ct);
            }
            // A write still running from before the link may not have logged itself; the snapshot
            // starts only once all of them have finished, so it holds what they wrote.
            await DesktopChangeFeedService.WaitForOlderTransactionsAsync(conn, ct);
        }
        string? cursor = null;
        try
        {
            await _snapshots.ExportAsync(businessId, output,
                async (conn, tx) => cursor = await DesktopChangeFeedService.SnapshotCursorAsync(conn, tx, ct), ct);
        }
        catch (BusinessSnapshotException ex)
        {
            return SnapshotError(ex);
        }
        return cursor!;
    }

    /// <summary>A copy of the shop's data for the owner's desktop; it links nothing and carries no cursor.</summary>
    public async Task<Result> CopyToDesktopAsync(Guid userId, Guid businessId, Stream output, CancellationToken ct)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return Result.Failure(refused);
        try
        {
            await _snapshots.ExportAsync(businessId, output, cancellationToken: ct);
        }
        catch (BusinessSnapshotException ex)
        {
            return Result.Failure(SnapshotError(ex));
        }
        return Result.Success();
    }

    /// <summary>
    /// An empty page straight away when the shop's change version is still the one the desktop last
    /// saw and its licence token is genuine; null when that cannot be told, and the full check runs.
    /// </summary>
    public Task<DesktopChangePage?> NothingNewAsync(string? licenseToken, Guid businessId, string? cursor, long? ifVersion,
        CancellationToken ct)
    {
        DesktopChangePage? page = null;
        if (ifVersion is { } seen && !string.IsNullOrEmpty(cursor) && _signals.IsListening
            && _signals.Version(businessId) == seen
            && _signer.Key is { } key && !string.IsNullOrWhiteSpace(licenseToken)
            && DesktopLicenseToken.Verify(licenseToken.Trim(), key) is { } claims && !claims.IsExpiredAt(DateTimeOffset.UtcNow))
            page = new DesktopChangePage([], cursor, false, MediaPrefix(), seen);
        return Task.FromResult(page);
    }

    /// <summary>The next page of the shop's change feed, for the desktop that keeps the shop.</summary>
    public async Task<Result<DesktopChangePage>> ChangesAsync(DesktopLicenseClaims license, Guid businessId, string? cursor,
        int limit, CancellationToken ct)
    {
        if (!await IsManagedByAsync(businessId, license.LicenseId, ct))
            return Error.Forbidden("This shop is not linked to this desktop.");
        // Read before the feed, so a change landing meanwhile leaves the version behind and is fetched next time.
        long? version = _signals.IsListening ? _signals.Version(businessId) : null;
        var page = await _feed.ReadAsync(businessId, cursor ?? "", limit, ct);
        await TouchAsync(businessId, ct);
        return page with { MediaPrefix = MediaPrefix(), Version = version };
    }

    /// <summary>Records a photo or file the desktop has uploaded for a shop this licence keeps.</summary>
    public async Task<Result> UpsertMediaAssetAsync(DesktopLicenseClaims license, DesktopMediaAssetInput input, CancellationToken ct)
    {
        // The key is "{business:N}/…" and may not climb out of the shop's folder.
        var key = input.StorageKey ?? "";
        var slash = key.IndexOf('/');
        if (slash <= 0 || !Guid.TryParseExact(key[..slash], "N", out var businessId) || slash == key.Length - 1
            || key.Contains("//") || key.Contains('\\') || key.Split('/').Any(s => s is "." or "..") || key.Length > 512)
            return Result.Failure(Error.Validation("This file name is not valid."));
        if (!await IsManagedByAsync(businessId, license.LicenseId, ct))
            return Result.Failure(Error.Forbidden("This shop is not linked to this desktop."));

        var asset = await _db.MediaAssets.IgnoreQueryFilters().FirstOrDefaultAsync(m => m.Id == input.Id, ct);
        if (asset is not null && asset.BusinessId != businessId)
            return Result.Failure(Error.Forbidden("This file belongs to another shop."));
        if (asset is null)
            _db.MediaAssets.Add(asset = new MediaAsset { Id = input.Id, BusinessId = businessId });
        asset.StorageKey = key;
        asset.Url = _storage.PublicUrl(key) ?? input.Url;
        asset.FileName = input.FileName;
        asset.ContentType = input.ContentType;
        asset.SizeBytes = input.SizeBytes;
        asset.Kind = input.Kind;
        asset.Width = input.Width;
        asset.Height = input.Height;
        asset.VariantsJson = input.VariantsJson;
        asset.OwnerType = input.OwnerType;
        asset.OwnerId = input.OwnerId;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>Ends this licence's link with the shop; the shop's data here stays as it is.</summary>
    public async Task<Result> UnlinkAsync(Guid userId, DesktopLicenseClaims license, Guid businessId, CancellationToken ct)
    {
        if (await NotOwnerAsync(userId, businessId, ct) is { } refused) return Result.Failure(refused);
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await using (var cmd = new NpgsqlCommand(
            "DELETE FROM public.desktop_managed_businesses WHERE \"BusinessId\" = @b AND \"LicenseId\" = @l", conn, tx))
        {
            cmd.Parameters.AddWithValue("b", businessId);
            cmd.Parameters.AddWithValue("l", license.LicenseId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await DesktopChangeFeedService.ForgetAsync(conn, tx, businessId, ct);
        await tx.CommitAsync(ct);
        _log.LogInformation("Business {BusinessId} unlinked from desktop licence {LicenseId}.", businessId, license.LicenseId);
        return Result.Success();
    }

    private async Task<Error?> NotOwnerAsync(Guid userId, Guid businessId, CancellationToken ct) =>
        await _businesses.OwnedBusinessAsync(userId, businessId, ct) is null
            ? Error.Forbidden("Only the shop's owner can do this.")
            : null;

    /// <summary>Links the shop to the licence and activation, inside the caller's transaction; an existing link keeps its mode.</summary>
    private static async Task LinkAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid userId, DesktopLicenseClaims license,
        Guid businessId, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("""
            INSERT INTO public.desktop_managed_businesses
                ("Id", "BusinessId", "LicenseId", "ActivationId", "LinkedAtUtc", "PendingCount", "ParkedCount", "CreatedAtUtc", "CreatedByUserId")
            VALUES (@id, @b, @l, @a, now(), 0, 0, now(), @u)
            ON CONFLICT ("BusinessId") DO UPDATE SET "LicenseId" = EXCLUDED."LicenseId", "ActivationId" = EXCLUDED."ActivationId",
                "LinkedAtUtc" = CASE WHEN desktop_managed_businesses."LicenseId" = EXCLUDED."LicenseId"
                                     THEN desktop_managed_businesses."LinkedAtUtc" ELSE EXCLUDED."LinkedAtUtc" END,
                "LastSyncAtUtc" = now(), "UpdatedAtUtc" = now(), "UpdatedByUserId" = @u
            """, conn, tx);
        cmd.Parameters.AddWithValue("id", Guid.CreateVersion7());
        cmd.Parameters.AddWithValue("b", businessId);
        cmd.Parameters.AddWithValue("l", license.LicenseId);
        cmd.Parameters.AddWithValue("a", license.ActivationId);
        cmd.Parameters.AddWithValue("u", userId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The shop's merge lock, held until the transaction ends; false when another merge holds it.</summary>
    private static async Task<bool> TryMergeLockAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid businessId, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT pg_try_advisory_xact_lock(hashtextextended(@k, 0))", conn, tx);
        cmd.Parameters.AddWithValue("k", "desktop-merge:" + businessId.ToString("N"));
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    private string MediaPrefix() => _storage.PublicUrl("") ?? "";

    private static Error SnapshotError(BusinessSnapshotException ex) => ex switch
    {
        BusinessSnapshotTooNewException tooNew => Error.Conflict(tooNew.Message,
            new Dictionary<string, object> { ["code"] = BusinessSnapshotTooNewException.Code, ["missing"] = tooNew.Missing }),
        SnapshotMergeRefusedException => Error.Conflict(ex.Message),
        _ => Error.Validation(ex.Message),
    };

    private static DesktopDocBrief Brief(SnapshotDocBrief b) => new(b.Number, b.Date, b.Party, b.Amount, b.Items, b.CreatedAtUtc);

    private static string? Cut(string? text, int max) => text is null || text.Length <= max ? text : text[..max];

    private sealed class MergeBusyException : Exception;
}
