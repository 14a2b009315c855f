using System.Net;
using System.Text.Json;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Desktop.Cloud;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// The owner's sync actions for a shop on this computer: link it to the cloud (its data goes
/// up), bring a cloud shop down, unlink, merge with the cloud, check it against the cloud, and the
/// status the sync page shows. The worker sends and pulls; this decides what is linked and how.
/// Every cloud step needs a licence with cloud sync, the cloud sign-in, and the shop's owner.
/// </summary>
public sealed class DesktopSyncManager(
    DesktopSyncStore store,
    DesktopSyncState state,
    DesktopCloudSession session,
    CloudClient cloud,
    DesktopLicenseManager licenses,
    BusinessSnapshotService snapshots,
    DuplicateReviews reviews,
    IEntitlementService entitlements,
    AppDbContext db,
    ILogger<DesktopSyncManager> log)
{
    private const string NotEntitled = "Cloud sync is not active on this license.";
    private const string NotLicensed = "This device's license is not active.";
    private const string NotOwner = "Only the shop owner can do this.";
    private const string NeedsSignIn = "Sign in to the cloud first.";
    private const string Offline = "The cloud could not be reached. Check the internet connection.";

    /// <summary>A check that waits this long with changes unsent counts as behind.</summary>
    private static readonly TimeSpan BehindAfter = TimeSpan.FromMinutes(15);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The tables found different from the cloud, comma-separated; absent when they agree.</summary>
    public static string IntegrityKey(Guid businessId) => "integrity:" + businessId.ToString("N");

    /// <summary>The conflicts the last merge left unsettled, as JSON.</summary>
    public static string UnmergedKey(Guid businessId) => "unmerged:" + businessId.ToString("N");

    /// <summary>What the last automatic check of the shop found, as JSON.</summary>
    public static string HealKey(Guid businessId) => "healed:" + businessId.ToString("N");

    /// <summary>
    /// The shop's health class, the worst that applies: a link state other than active, parked
    /// changes, an unsettled merge, a difference from the cloud, an error, or changes waiting too
    /// long; "synced" otherwise.
    /// </summary>
    public static string HealthOf(CloudLink link, int pending, int parked, DateTimeOffset now,
        DateTimeOffset? oldestPending, bool differs, DateTimeOffset? lastSent, int unmerged)
    {
        if (link.State != LinkStates.Active) return link.State;
        if (parked > 0) return "parked";
        if (unmerged > 0) return "unmerged";
        if (differs) return "differs";
        if (link.LastError is not null) return "error";
        if (pending > 0 && oldestPending is { } oldest && now - oldest > BehindAfter
            && (lastSent is not { } sent || now - sent > BehindAfter))
            return "behind";
        return "synced";
    }

    /// <summary>The words the cloud shows next to a health class; none for a synced shop.</summary>
    public static string? HeartbeatReason(string health, string? lastError) => health switch
    {
        "synced" => null,
        "parked" => "Some changes were refused by the cloud and wait for review.",
        "unmerged" => "The last merge left records to settle.",
        "differs" => "This computer's data differs from the cloud's.",
        "behind" => lastError ?? "Changes have been waiting to be sent for a while.",
        _ => lastError ?? health,
    };

    public async Task<SyncStatus> StatusAsync(Guid userId, CancellationToken ct)
    {
        var account = await store.AccountAsync(ct);
        var mine = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && (b.OwnerUserId == userId
                || db.BusinessMembers.IgnoreQueryFilters().Any(m => m.BusinessId == b.Id && m.AegisUserId == userId)))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var now = DateTimeOffset.UtcNow;
        var links = new List<SyncLinkStatus>();
        foreach (var link in await store.LinksAsync(ct))
        {
            if (!mine.TryGetValue(link.BusinessId, out var name)) continue;
            var id = link.BusinessId;
            var (pending, parked) = await store.CountsAsync(id, ct);
            var differs = (await store.GetMetaAsync(IntegrityKey(id), ct) ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries);
            var unmerged = Read<List<DesktopMergeConflict>>(await store.GetMetaAsync(UnmergedKey(id), ct));
            var health = HealthOf(link, pending, parked, now,
                pending > 0 ? await store.OldestPendingAtAsync(id, ct) : null, differs.Length > 0,
                pending > 0 ? await store.LastSentAtAsync(id, ct) : null, unmerged?.Count ?? 0);
            links.Add(new SyncLinkStatus(id, name, link.State, pending, parked, link.LinkedAtUtc, link.LastSyncAtUtc,
                link.LastError, health, await store.SkippedCountAsync(id, ct), link.Mode, link.MergeId is not null,
                differs, unmerged, Read<HealResult>(await store.GetMetaAsync(HealKey(id), ct))));
        }

        var open = (await reviews.ReviewsAsync(ct)).Where(r => mine.ContainsKey(r.BusinessId)).ToList();
        return new SyncStatus(CloudSync(), account is not null, account?.Email, links, open);
    }

    /// <summary>
    /// Links a shop of this computer to the cloud: its data goes up whole and the cloud keeps it as
    /// this desktop's. Changes made meanwhile are queued and sent once the link stands; a refused
    /// link undoes everything it marked.
    /// </summary>
    public async Task<(bool Ok, string? Error)> LinkAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        var ready = await ReadyAsync(userId, businessId, ct);
        if (ready.Error is not null) return (false, ready.Error);
        if ((await store.LinksAsync(ct)).Any(l => l.BusinessId == businessId)) return (true, null);

        using var operation = state.BeginOperation(businessId);
        var attempt = Guid.NewGuid();
        var startedAt = DateTimeOffset.UtcNow;
        await store.UpsertLinkAsync(businessId, ready.Account!.UserId, LinkStates.Seeding, ct, LinkModes.Exclusive);
        // Linked from here on, so what is typed during the upload is captured and sent afterwards.
        state.SetLinked(businessId, true);

        CloudResult<object> sent;
        try
        {
            await using var file = TempFile();
            await snapshots.ExportAsync(businessId, file,
                (conn, tx) => DesktopSyncStore.MarkInSnapshotAsync(conn, tx, businessId, ct, attempt), ct);
            file.Position = 0;
            sent = await cloud.LinkAsync(ready.Token!, ready.License!, businessId, file, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Linking {BusinessId} failed.", businessId);
            sent = CloudResult<object>.Unreachable(ex.Message);
        }

        if (!sent.Ok)
        {
            state.SetLinked(businessId, false);
            await store.UndoRefusedLinkAsync(businessId, attempt, startedAt, CancellationToken.None);
            return (false, Why(sent, "The cloud refused to link this shop."));
        }

        await store.SetLinkStateAsync(businessId, LinkStates.Active, null, ct);
        state.Nudge();
        log.LogInformation("Shop {BusinessId} linked to the cloud.", businessId);
        return (true, null);
    }

    /// <summary>
    /// Brings a cloud shop down to this computer as a new shop. With cloud sync it stays linked and
    /// pulls what changes in the cloud; without, it is a copy.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ImportAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        var licenseToken = licenses.Token;
        if (licenseToken is null) return (false, NotLicensed);
        if (await db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.Id == businessId, ct))
            return (false, "This shop is already on this computer.");
        if (!(await entitlements.GetForUserAsync(userId, ct)).CanAddBusiness)
            return (false, "This licence does not allow another shop on this computer.");
        var (tokenState, token) = await session.AccessTokenAsync(ct);
        if (tokenState != CloudTokenState.Ok) return (false, tokenState == CloudTokenState.Offline ? Offline : NeedsSignIn);
        var account = await store.AccountAsync(ct);
        if (account is null) return (false, NeedsSignIn);

        var linked = CloudSync();
        using var operation = state.BeginOperation(businessId);
        await using var file = TempFile();
        var download = linked
            ? await cloud.DownloadSnapshotAsync(token!, licenseToken, businessId, file, ct)
            : await cloud.DownloadCopyAsync(token!, licenseToken, businessId, file, ct);
        if (!download.Ok) return (false, Why(download, "The cloud refused to send this shop."));

        file.Position = 0;
        try
        {
            await snapshots.ImportAsync(file, businessId, userId, null, ct, asOwner: true);
        }
        catch (BusinessSnapshotException ex) when (ex is not BusinessSnapshotTooNewException)
        {
            return (false, ex.Message);
        }

        if (linked)
        {
            await store.UpsertLinkAsync(businessId, account.UserId, LinkStates.Active, ct, LinkModes.Shared, download.Value);
            state.SetLinked(businessId, true);
            state.Nudge();
        }
        await entitlements.InvalidateAsync(userId, ct);
        return (true, null);
    }

    /// <summary>Ends the link here and in the cloud; what was still queued for the cloud is dropped.</summary>
    public async Task<(bool Ok, string? Error)> UnlinkAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        var ready = await ReadyAsync(userId, businessId, ct, needsCloudSync: false);
        if (ready.Error is not null) return (false, ready.Error);

        var answer = await cloud.UnlinkAsync(ready.Token!, ready.License!, businessId, ct);
        if (!answer.Ok && answer.Status != HttpStatusCode.NotFound)
            return (false, Why(answer, "The cloud refused to unlink this shop."));

        await store.RemoveLinkAsync(businessId, ct);
        state.SetLinked(businessId, false);
        return (true, null);
    }

    /// <summary>Stops tracking the shop here; its data and its queued changes stay on this computer.</summary>
    public async Task<(bool Ok, string? Error)> DisconnectKeepChangesAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (!await OwnsAsync(userId, businessId, ct)) return (false, NotOwner);
        await store.ForgetLinkKeepQueueAsync(businessId, ct);
        state.SetLinked(businessId, false);
        return (true, null);
    }

    /// <summary>
    /// Merges this computer's shop with the cloud's under <paramref name="mode"/>, then merges the
    /// cloud's result back here. Unless <paramref name="decided"/>, records that look typed twice
    /// stop the merge first and come back as a review.
    /// </summary>
    public async Task<MergeOutcome> MergeAsync(Guid userId, Guid businessId, DesktopMergeMode mode, bool deviceIsMain,
        CancellationToken ct, bool decided)
    {
        var ready = await ReadyAsync(userId, businessId, ct);
        if (ready.Error is not null) return new MergeOutcome(false, ready.Error);

        if (!decided)
        {
            var (ok, error, review) = await PreviewAsync(userId, businessId, ct);
            if (!ok) return new MergeOutcome(false, error);
            if (review is { Pairs.Count: > 0 })
                return new MergeOutcome(false, "Some records look typed twice. Choose which copy stays, then merge.", Review: review);
        }

        using var operation = state.BeginOperation(businessId);
        var link = (await store.LinksAsync(ct)).FirstOrDefault(l => l.BusinessId == businessId);
        if (link is null)
        {
            await store.UpsertLinkAsync(businessId, ready.Account!.UserId, LinkStates.Seeding, ct);
            state.SetLinked(businessId, true);
        }
        // An unanswered merge is sent again under its own id, so the cloud applies it once.
        var mergeId = link?.MergeId ?? Guid.CreateVersion7();
        await store.SetPendingMergeAsync(businessId, mergeId, ct);

        CloudResult<DesktopMergeResult> sent;
        await using (var file = TempFile())
        {
            await snapshots.ExportAsync(businessId, file,
                (conn, tx) => DesktopSyncStore.MarkMergedAsync(conn, tx, businessId, mergeId, ct), ct);
            file.Position = 0;
            sent = await cloud.MergeAsync(ready.Token!, ready.License!, businessId, mergeId, mode, deviceIsMain, file, ct);
        }

        if (!sent.Ok || sent.Value is null)
        {
            if (sent.Offline || sent.Status is null or >= HttpStatusCode.InternalServerError)
                await store.UnmarkMergeAsync(businessId, mergeId, CancellationToken.None);
            else
                await store.UnmarkUnfinishedMergesAsync(businessId, CancellationToken.None);
            if (link is null) await store.SetLinkStateAsync(businessId, LinkStates.NeedsMerge, Why(sent, "The merge failed."), ct);
            return new MergeOutcome(false, Why(sent, "The cloud refused the merge."));
        }

        var result = sent.Value;
        // The cloud now holds both sides; what it has that this computer lacks comes back down.
        await using var back = TempFile();
        var download = await cloud.DownloadSnapshotAsync(ready.Token!, ready.License!, businessId, back, ct);
        if (!download.Ok)
        {
            await store.FinishMergeAsync(businessId, ct);
            await store.SetLinkStateAsync(businessId, LinkStates.NeedsMerge, Why(download, "The merged shop could not be fetched."), ct);
            return new MergeOutcome(false, Why(download, "The merged shop could not be fetched."), result);
        }

        back.Position = 0;
        var cloudToLocal = (await store.GetUserMapAsync(businessId, ct)).ToDictionary(m => m.Value, m => m.Key);
        cloudToLocal[ready.Account!.UserId] = userId;
        var local = await snapshots.MergeAsync(back, businessId, userId,
            new SnapshotMergeOptions(SnapshotMergeRule.SourceWins, SourceIsMain: !deviceIsMain, UserMap: cloudToLocal), ct: ct);

        await store.FinishMergeAsync(businessId, ct);
        await store.UpsertLinkAsync(businessId, ready.Account.UserId, LinkStates.Active, ct,
            link?.Mode ?? LinkModes.Exclusive, download.Value);
        if (!string.IsNullOrEmpty(result.MediaPrefix)) await store.SetMediaPrefixAsync(businessId, result.MediaPrefix, ct);
        if (result.NeedFiles is { Count: > 0 } need) await store.NeedMediaAsync(businessId, need, ct);
        if (result.Conflicts.Count > 0)
            await store.SetMetaAsync(UnmergedKey(businessId), JsonSerializer.Serialize(result.Conflicts, Json), ct);
        else
            await store.DeleteMetaAsync(UnmergedKey(businessId), ct);
        await store.DeleteMetaAsync(IntegrityKey(businessId), ct);
        await reviews.SaveAsync(businessId, result.Duplicates ?? []);
        state.SetLinked(businessId, true);
        state.Nudge();
        return new MergeOutcome(true, null, result, local, await reviews.ReviewAsync(businessId, ct));
    }

    /// <summary>Asks the cloud what a merge would do, and keeps the records that look typed twice as the review.</summary>
    public async Task<(bool Ok, string? Error, DuplicateReview? Review)> PreviewAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        var ready = await ReadyAsync(userId, businessId, ct);
        if (ready.Error is not null) return (false, ready.Error, null);

        CloudResult<DesktopMergeResult> preview;
        await using (var file = TempFile())
        {
            await snapshots.ExportAsync(businessId, file, cancellationToken: ct);
            file.Position = 0;
            preview = await cloud.PreviewMergeAsync(ready.Token!, ready.License!, businessId, file, ct);
        }
        if (!preview.Ok || preview.Value is null) return (false, Why(preview, "The cloud refused the check."), null);

        await reviews.SaveAsync(businessId, preview.Value.Duplicates ?? []);
        return (true, null, await reviews.ReviewAsync(businessId, ct));
    }

    public Task<DuplicateReview?> ReviewAsync(Guid businessId, CancellationToken ct) => reviews.ReviewAsync(businessId, ct);

    /// <summary>Acts on the owner's choices for the records typed twice, then merges.</summary>
    public Task<ResolveOutcome> ResolveAsync(Guid userId, Guid businessId, IReadOnlyList<DuplicateDecision> decisions,
        Func<Guid, string, Guid, string, Task<CancelAnswer>> cancel, CancellationToken ct)
    {
        var defaults = new MergeInput(businessId);
        return reviews.ResolveAsync(businessId, decisions,
            async () => (await PreviewAsync(userId, businessId, ct)).Error,
            () => MergeAsync(userId, businessId, defaults.Mode, defaults.DeviceIsMain, ct, decided: true),
            cancel, ct);
    }

    public Task<IReadOnlyList<string>> RunWaitingCancelsAsync(Guid businessId,
        Func<Guid, string, Guid, string, Task<CancelAnswer>> cancel) => reviews.RunWaitingCancelsAsync(businessId, cancel);

    /// <summary>Compares this computer's tables with the cloud's, row counts and last changes.</summary>
    public async Task<VerifyReport> VerifyAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        var ready = await ReadyAsync(userId, businessId, ct, needsCloudSync: false);
        if (ready.Error is not null) return new VerifyReport(false, ready.Error);

        var remote = await cloud.SummaryAsync(ready.Token!, ready.License!, businessId, ct);
        if (!remote.Ok || remote.Value is null) return new VerifyReport(false, Why(remote, "The cloud refused the check."));
        var (pending, _) = await store.CountsAsync(businessId, ct);
        var (checkedTables, rows) = await CompareAsync(businessId, remote.Value, ct);
        return new VerifyReport(true, null, rows.Count == 0 && pending == 0, checkedTables, pending, rows);
    }

    public Task<List<ParkedCommand>> ParkedAsync(Guid businessId, CancellationToken ct) => store.ParkedAsync(businessId, ct);

    /// <summary>Puts a parked change back in the queue; false for a change too large to send alone.</summary>
    public async Task<bool> RetryAsync(Guid commandId, CancellationToken ct)
    {
        if (!await store.UnparkAsync(commandId, ct)) return false;
        state.Nudge();
        return true;
    }

    /// <summary>Drops a parked change; false for a change too large to send alone.</summary>
    public async Task<bool> SkipAsync(Guid commandId, CancellationToken ct)
    {
        if (await store.IsTooLargeAsync(commandId, ct)) return false;
        await store.SkipAsync(commandId, ct);
        return true;
    }

    /// <summary>Whether the shop agrees with the cloud; the tables that differ are kept for the status.</summary>
    public async Task<bool> CheckIntegrityAsync(Guid businessId, CancellationToken ct)
        => await IntegrityAsync(businessId, ct) == true;

    /// <summary>
    /// The automatic check of a shop for this build: a linked shop is compared with the cloud and
    /// what was found is kept; a shop here that the cloud holds without a link is left to its owner.
    /// False when the check could not run.
    /// </summary>
    public async Task<bool> AutoHealAsync(Guid businessId, bool unlinked, CancellationToken ct)
    {
        if (unlinked) return true;
        var agreed = await IntegrityAsync(businessId, ct);
        if (agreed is null) return false;
        var differs = (await store.GetMetaAsync(IntegrityKey(businessId), ct) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
        await store.SetMetaAsync(HealKey(businessId), JsonSerializer.Serialize(new HealResult(DateTimeOffset.UtcNow, 0, 0,
            agreed.Value ? null : "This shop differs from the cloud. Press Merge with cloud to settle it.", differs), Json), ct);
        return true;
    }

    /// <summary>
    /// Links every shop here that is not linked yet, as its owner; shops that get their data from
    /// another computer's hub stay out. True when all of them linked.
    /// </summary>
    public async Task<bool> LinkAllAsync(LanHubStore hubStore, CancellationToken ct)
    {
        var linked = (await store.LinksAsync(ct)).Select(l => l.BusinessId).ToHashSet();
        var shops = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted).Select(b => new { b.Id, b.OwnerUserId }).ToListAsync(ct);
        var all = true;
        foreach (var shop in shops.Where(s => !linked.Contains(s.Id)))
        {
            if (await hubStore.LinkAsync(shop.Id, ct) is not null) continue;
            var (ok, error) = await LinkAsync(shop.OwnerUserId, shop.Id, ct);
            if (!ok) log.LogWarning("Shop {BusinessId} could not be linked: {Error}", shop.Id, error);
            all &= ok;
        }
        return all;
    }

    // ---- internals

    private bool CloudSync() => licenses.Current is { IsValid: true, Claims: { } claims }
        && claims.HasCloudService(DesktopEntitlements.CloudSync, DateTimeOffset.UtcNow);

    private Task<bool> OwnsAsync(Guid userId, Guid businessId, CancellationToken ct) =>
        db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.Id == businessId && b.OwnerUserId == userId && !b.IsDeleted, ct);

    private sealed record Ready(string? Error, string? Token = null, string? License = null, CloudAccount? Account = null);

    /// <summary>The licence, the owner, and the cloud sign-in, in that order; the first missing one is the error.</summary>
    private async Task<Ready> ReadyAsync(Guid userId, Guid businessId, CancellationToken ct, bool needsCloudSync = true)
    {
        var license = licenses.Token;
        if (license is null) return new Ready(NotLicensed);
        if (needsCloudSync && !CloudSync()) return new Ready(NotEntitled);
        if (!await OwnsAsync(userId, businessId, ct)) return new Ready(NotOwner);
        var (tokenState, token) = await session.AccessTokenAsync(ct);
        if (tokenState != CloudTokenState.Ok || token is null)
            return new Ready(tokenState == CloudTokenState.Offline ? Offline : NeedsSignIn);
        var account = await store.AccountAsync(ct);
        return account is null ? new Ready(NeedsSignIn) : new Ready(null, token, license, account);
    }

    /// <summary>True when the shop agrees with the cloud, false when not, null when it cannot be told now.</summary>
    private async Task<bool?> IntegrityAsync(Guid businessId, CancellationToken ct)
    {
        var license = licenses.Token;
        if (license is null) return null;
        // Unsent changes make the two sides differ on purpose; the check waits for them.
        if ((await store.CountsAsync(businessId, ct)).queued > 0) return null;
        var (tokenState, token) = await session.AccessTokenAsync(ct);
        if (tokenState != CloudTokenState.Ok || token is null) return null;
        var remote = await cloud.SummaryAsync(token, license, businessId, ct);
        if (!remote.Ok || remote.Value is null) return null;

        var (_, rows) = await CompareAsync(businessId, remote.Value, ct);
        if (rows.Count == 0) await store.DeleteMetaAsync(IntegrityKey(businessId), ct);
        else await store.SetMetaAsync(IntegrityKey(businessId), string.Join(',', rows.Select(r => r.Table)), ct);
        return rows.Count == 0;
    }

    /// <summary>The tables both sides have, and those whose row counts differ.</summary>
    private async Task<(int Checked, List<VerifyRow> Rows)> CompareAsync(Guid businessId,
        IReadOnlyList<DesktopTableSummary> remote, CancellationToken ct)
    {
        var cloudTables = remote.ToDictionary(t => t.Table, StringComparer.Ordinal);
        var local = await snapshots.SummaryAsync(businessId, ct);
        var both = local.Where(t => cloudTables.ContainsKey(t.Table)).ToList();
        var rows = both.Select(t => (Local: t, Cloud: cloudTables[t.Table]))
            .Where(p => p.Local.Rows != p.Cloud.Rows)
            .Select(p => new VerifyRow(p.Local.Table, p.Local.Rows, p.Cloud.Rows, p.Local.LastChangedUtc, p.Cloud.LastChangedUtc))
            .ToList();
        return (both.Count, rows);
    }

    /// <summary>A temporary file that removes itself when closed.</summary>
    private static FileStream TempFile() => new(Path.Combine(Path.GetTempPath(), $"desktop-sync-{Guid.NewGuid():N}.bsnap"),
        FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);

    private static string Why<T>(CloudResult<T> result, string fallback)
        => result.Offline ? Offline : result.Error ?? result.Title ?? fallback;

    private static T? Read<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }
}
