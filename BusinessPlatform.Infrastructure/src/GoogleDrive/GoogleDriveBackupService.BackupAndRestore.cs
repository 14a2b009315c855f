/*
 * Lets a business owner connect a Google Drive account, ask for a copy, list the copies and
 * restore one, and lets a background worker take scheduled copies. The state they share is the
 * GoogleDriveLink row found by business id: its protected refresh token, due time and RunRequested
 * flag. Owner actions set RunRequested and NextAttemptAtUtc and call Wake; DueAsync lists due
 * links, and RunOneAsync claims one, exports a snapshot to a temporary file, uploads it and prunes
 * old copies. Drive failures pass through DriveFailedAsync and RecordFailureAsync, which clear the
 * token when the sign-in is reported unusable, so the link shows as needing reconnection. A
 * restore downloads to a temporary file and checks its MD5 before the importer reads it.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.GoogleDrive;

// The copies a business keeps in its own Google Drive. Owner only, and the
// business must be on a plan that includes it. A copy is streamed from the
// snapshot exporter through a temporary file to Google. The copy is taken
// offline — the saved sign-in is exchanged for a short-lived permission of
// its own — so a copy still lands while the owner has their laptop shut.
public sealed class GoogleDriveBackupService
{
    private static readonly Error NotOwner = Error.Forbidden("Only the shop owner can manage Google Drive backup.");
    private static readonly Error NotSetUp = Error.Conflict("Google Drive is not set up yet.");
    private static readonly Error NotConnected = Error.Conflict("Google Drive is not connected.");

    /// <summary>
    /// Carries missingFeature = drive_backup in its metadata, so a client can tell which plan
    /// feature is lacking.
    /// </summary>
    private static readonly Error NotInPlan = Error.Forbidden(
        "Google Drive backup is not included in your current plan.",
        new Dictionary<string, object> { ["missingFeature"] = "drive_backup" });

    /// <summary>
    /// Measured from LastBackupAtUtc. With a last copy at 10:00, a request at 10:03 is refused (3
    /// &lt; 5 minutes) and one at 10:06 is queued.
    /// </summary>
    public static readonly TimeSpan BackupNowCooldown = TimeSpan.FromMinutes(5);

    // Said in the "too soon" answer so the client can tell it apart from other expected refusals.
    public const string TooSoonCode = "too_soon";

    private readonly AppDbContext db;
    private readonly IBusinessService businesses;
    private readonly IEntitlementService entitlements;
    private readonly DriveSecrets secrets;
    private readonly GoogleDriveOptions options;
    private readonly GoogleDriveClient drive;
    private readonly BusinessSnapshotService snapshots;
    private readonly ChangeSignals signals;
    /// <summary>
    /// Wake is called after a link is queued, either by ConnectAsync or by BackupNowAsync.
    /// </summary>
    private readonly DriveBackupWake wake;
    private readonly Microsoft.Extensions.Logging.ILogger<GoogleDriveBackupService> log;

    public GoogleDriveBackupService(
        AppDbContext db,
        IBusinessService businesses,
        IEntitlementService entitlements,
        DriveSecrets secrets,
        GoogleDriveOptions options,
        GoogleDriveClient drive,
        BusinessSnapshotService snapshots,
        ChangeSignals signals,
        DriveBackupWake wake,
        Microsoft.Extensions.Logging.ILogger<GoogleDriveBackupService> log)
    {
        this.db = db;
        this.businesses = businesses;
        this.entitlements = entitlements;
        this.secrets = secrets;
        this.options = options;
        this.drive = drive;
        this.snapshots = snapshots;
        this.signals = signals;
        this.wake = wake;
        this.log = log;
    }

    public async Task<Result<DriveStatusDto>> StatusAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        var owned = await businesses.OwnedBusinessAsync(userId, businessId, ct);
        if (owned is null) return NotOwner;
        // A link connected by a different user is passed on as null, so it reports as not
        // connected rather than exposing that user's account details.
        var link = await db.GoogleDriveLinks.AsNoTracking().FirstOrDefaultAsync(l => l.BusinessId == businessId, ct);
        return Result.Success(Status(link is null || link.OwnerUserId == userId ? link : null));
    }

    private DriveStatusDto Status(GoogleDriveLink? link)
    {
        // An empty protected token marks a link whose sign-in was cleared by RecordFailureAsync.
        // Such a link reports NeedsReconnect and is not connected.
        var connected = link is not null && link.RefreshTokenProtected.Length > 0;
        // NextAttemptAtUtc and RunRequested are hidden unless connected, because a cleared link
        // carries a due time ten years out.
        return new DriveStatusDto(
            IsConfigured: options.IsConfigured,
            Connected: connected,
            NeedsReconnect: link is not null && !connected,
            AccountEmail: link?.AccountEmail,
            ConnectedAtUtc: link?.ConnectedAtUtc,
            LastBackupAtUtc: link?.LastBackupAtUtc,
            LastBackupBytes: link?.LastBackupBytes,
            NextAttemptAtUtc: connected ? link!.NextAttemptAtUtc : null,
            RunRequested: connected && link!.RunRequested,
            LastError: link?.LastError,
            LastErrorAtUtc: link?.LastErrorAtUtc,
            Keep: options.Keep);
    }

    public async Task<Result<string>> AuthorizeUrlAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (!options.IsConfigured) return NotSetUp;
        if (await businesses.OwnedBusinessAsync(userId, businessId, ct) is null) return NotOwner;
        if (!await entitlements.HasFeatureAsync(userId, "drive_backup", ct)) return NotInPlan;

        // The state records business, user and time, so ConnectAsync can recover the business and
        // refuse a callback for another user.
        var state = secrets.SignState(businessId, userId, DateTimeOffset.UtcNow);
        return Result.Success(drive.AuthorizeUrl(state));
    }

    public async Task<Result<DriveStatusDto>> ConnectAsync(Guid userId, string? code, string? state, CancellationToken ct)
    {
        if (!options.IsConfigured) return NotSetUp;
        // A null result means the state could not be verified at this time; a state signed for
        // another user is refused the same way.
        var verified = secrets.VerifyState(state, DateTimeOffset.UtcNow);
        if (verified is null || verified.Value.UserId != userId)
            return Error.Validation("This Google sign-in link has expired or was not started here. Try connecting again.");
        if (string.IsNullOrWhiteSpace(code))
            return Error.Validation("Google did not send a sign-in code. Try again.");
        var businessId = verified.Value.BusinessId;

        if (await businesses.OwnedBusinessAsync(userId, businessId, ct) is null) return NotOwner;
        // Ownership and plan are checked again here, since either may have changed between the
        // authorize link and the callback.
        if (!await entitlements.HasFeatureAsync(userId, "drive_backup", ct)) return NotInPlan;

        GoogleDriveClient.Tokens tokens;
        try
        {
            tokens = await drive.ExchangeCodeAsync(code, ct);
        }
        catch (DriveException ex)
        {
            return Error.Validation(ex.Message);
        }

        // Without a refresh token no offline copy can be taken, so the connection is refused
        // before anything is stored.
        if (string.IsNullOrEmpty(tokens.RefreshToken))
            return Error.Validation("Google gave no lasting access. Remove Cytanex from your Google account's connected apps, then connect again.");

        var email = await drive.EmailAsync(tokens.AccessToken, ct);
        var now = DateTimeOffset.UtcNow;

        var link = await db.GoogleDriveLinks.FirstOrDefaultAsync(l => l.BusinessId == businessId, ct);
        // The previous token is read before it is overwritten, so it can be revoked once the new
        // one is saved.
        var previous = link is null ? null : secrets.Unprotect(link.RefreshTokenProtected, businessId);
        if (link is null)
        {
            link = new GoogleDriveLink { BusinessId = businessId };
            db.GoogleDriveLinks.Add(link);
        }

        link.OwnerUserId = userId;
        link.RefreshTokenProtected = secrets.Protect(tokens.RefreshToken, businessId);
        // When the account changes (compared case-insensitively), the remembered folder id belongs
        // to the other Drive, so it is cleared rather than reused.
        if (!string.Equals(link.AccountEmail, email, StringComparison.OrdinalIgnoreCase))
            link.FolderId = null;
        link.AccountEmail = email;
        link.ConnectedAtUtc = now;
        link.FailedAttempts = 0;
        link.LastError = null;
        link.LastErrorAtUtc = null;
        // Queues the first copy at once and resets the failure count and error left from any
        // earlier link.
        link.RunRequested = true;
        link.NextAttemptAtUtc = now;
        await db.SaveChangesAsync(ct);

        // The sign-in it replaces is revoked, so only one stays usable per shop.
        if (previous is not null && previous != tokens.RefreshToken)
            await drive.RevokeAsync(previous, ct);

        log.LogInformation("Google Drive backup connected for business {BusinessId} by {UserId}.", businessId, userId);
        wake.Wake();
        return Result.Success(Status(link));
    }

    public async Task<Result<DriveStatusDto>> BackupNowAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (!options.IsConfigured) return NotSetUp;
        if (await businesses.OwnedBusinessAsync(userId, businessId, ct) is null) return NotOwner;
        if (!await entitlements.HasFeatureAsync(userId, "drive_backup", ct)) return NotInPlan;

        var link = await db.GoogleDriveLinks.FirstOrDefaultAsync(l => l.BusinessId == businessId, ct);
        if (link is null || link.RefreshTokenProtected.Length == 0 || link.OwnerUserId != userId)
            return NotConnected;
        // If a copy is already requested, the status is returned with no new save and no cooldown
        // check, so repeated presses are harmless.
        if (link.RunRequested) return Result.Success(Status(link));

        // The cooldown applies only to explicit requests, and only once a copy has completed.
        if (link.LastBackupAtUtc is { } last && DateTimeOffset.UtcNow - last < BackupNowCooldown)
            return Error.Conflict(
                "A copy was taken a few minutes ago. Try again in a little while.",
                new Dictionary<string, object> { ["code"] = TooSoonCode });

        link.RunRequested = true;
        link.NextAttemptAtUtc = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        wake.Wake();
        return Result.Success(Status(link));
    }

    public async Task<Result<IReadOnlyList<DriveCopyDto>>> ListAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (await businesses.OwnedBusinessAsync(userId, businessId, ct) is null) return NotOwner;

        // OpenAsync supplies the link only when this user connected it, along with a fresh access
        // token. If it fails, its error is returned as is.
        var (link, access, failed) = await OpenAsync(userId, businessId, ct);
        if (failed is not null) return failed.Value;

        try
        {
            var folder = await drive.FolderIdAsync(access!, link!.FolderId, ct);
            // The business id is passed along with the folder, so the listing is limited to this
            // shop's copies.
            var files = await drive.ListAsync(access!, folder, businessId, ct);
            return Result.Success<IReadOnlyList<DriveCopyDto>>(files
                .Select(f => new DriveCopyDto(f.Id, f.Name, f.Size, f.CreatedTime))
                .ToList());
        }
        catch (DriveException ex)
        {
            return await DriveFailedAsync(link!, ex, ct);
        }
    }

    public async Task<Result<DriveRestoreResult>> RestoreAsync(
        Guid userId, Guid businessId, string? fileId, string? confirmName,
        bool restoreBusinessDetails, CancellationToken ct)
    {
        // The owned business is kept, because its name is the confirmation text.
        if (await businesses.OwnedBusinessAsync(userId, businessId, ct) is not { } owned) return NotOwner;

        // Typed back: this discards the current ledger for real.
        if (!string.Equals(confirmName?.Trim(), owned.Name, StringComparison.Ordinal))
            return Error.Validation("The typed name does not match — type the exact business name to confirm the restore.");

        // An empty id or one over 200 characters is rejected before any call to Drive.
        if (string.IsNullOrWhiteSpace(fileId) || fileId.Length > 200)
            return Error.Validation("Choose the copy to restore.");

        var (link, access, failed) = await OpenAsync(userId, businessId, ct);
        if (failed is not null) return failed.Value;

        // Streamed into a file owned here, removed on every path out, and only
        // read after the checksum matches — a copy that did not download
        // completely must never reach the importer.
        var path = Path.Combine(Path.GetTempPath(), $"cytanex-drive-{businessId:n}-{Guid.NewGuid():n}.bsnap");
        await using var file = new FileStream(
            path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
        try
        {
            var wanted = await drive.GetAsync(access!, fileId!, ct);
            // The metadata must pass DriveRules.ForShop for this business, so an id belonging to
            // another shop's copy is answered as not found.
            if (wanted is null || DriveRules.ForShop([wanted], businessId).Count == 0)
                return Error.NotFound("That copy is not one of this shop's backups.");
            // The declared size is checked against 2,147,483,648 bytes before download, and the
            // same cap is handed to DownloadAsync.
            if (wanted.Size > 2147483648L)
                return Error.Validation("That copy is larger than a shop backup can be. It was not restored.");

            var md5 = await drive.DownloadAsync(access!, fileId!, file, 2147483648L, ct);
            // The MD5 computed while streaming must match the one Drive reports; a mismatch ends
            // the restore before anything is imported.
            if (!DriveRules.Md5Matches(md5, wanted.Md5))
                return Error.Conflict("The copy did not download completely. Nothing was changed; try again.");
        }
        catch (DriveException ex)
        {
            return await DriveFailedAsync(link!, ex, ct);
        }

        // The download left the position at the end, so it is rewound for the importer.
        file.Position = 0;
        // The list always holds business_members. Unless business details are to be restored, it
        // also holds businesses and business_settings.
        var exclude = restoreBusinessDetails
            ? new[] { "business_members" }
            : new[] { "business_members", "businesses", "business_settings" };
        try
        {
            var header = await snapshots.ImportAsync(
                file, businessId, userId, ownerSql: null, ct: ct, tables: exclude);
            log.LogWarning(
                "Business {BusinessId} RESTORED from Google Drive copy taken {TakenAt:u} by {UserId}.",
                businessId, header.ExportedAtUtc, userId);
            return Result.Success(new DriveRestoreResult(header.ExportedAtUtc, header.BusinessName));
        }
        catch (BusinessSnapshotTooNewException ex)
        {
            // A snapshot too new for this server gets the update_required code, separate from
            // other unreadable snapshots.
            return Error.Conflict(ex.Message, new Dictionary<string, object> { ["code"] = "update_required" });
        }
        catch (BusinessSnapshotException ex)
        {
            return Error.Validation(ex.Message);
        }
    }

    public async Task<Result> DisconnectAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (await businesses.OwnedBusinessAsync(userId, businessId, ct) is null) return Result.Failure(NotOwner);
        var link = await db.GoogleDriveLinks.FirstOrDefaultAsync(l => l.BusinessId == businessId, ct);
        // With no link, disconnecting succeeds with nothing to do. A link is removed whichever
        // user connected it.
        if (link is null) return Result.Success();

        // The token is read before the row is deleted; revocation follows the save, as in
        // ConnectAsync.
        var token = secrets.Unprotect(link.RefreshTokenProtected, businessId);
        db.GoogleDriveLinks.Remove(link);
        await db.SaveChangesAsync(ct);

        if (token is not null) await drive.RevokeAsync(token, ct);
        log.LogInformation("Google Drive backup disconnected for business {BusinessId} by {UserId}.", businessId, userId);
        return Result.Success();
    }

    /// <summary>
    /// Ids of the connected links that are due at <paramref name="now"/>,
    /// the longest-waiting first, at most <paramref name="take"/> of them.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> DueAsync(DateTimeOffset now, int take, CancellationToken ct)
    {
        // An empty protected token excludes cleared links, and ordering by due time puts the
        // longest-waiting first.
        return await db.GoogleDriveLinks.AsNoTracking()
            .Where(l => l.NextAttemptAtUtc <= now && l.RefreshTokenProtected != "")
            .OrderBy(l => l.NextAttemptAtUtc)
            .Select(l => l.Id)
            .Take(take)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Takes one copy for a linked business. Called by the background worker,
    /// one link at a time, each under its own scope and cancellation token.
    /// Never lets an expected failure escape: that one shop retries later, all
    /// the others carry on.
    /// </summary>
    public async Task RunOneAsync(Guid linkId, CancellationToken ct)
    {
        // The update applies only if the link is still due and connected, so of two concurrent
        // passes only one sees a count of one. If the run then dies without recording anything,
        // the link becomes due again after 30 minutes.
        var now = DateTimeOffset.UtcNow;
        // Claimed by moving the due time on, so a queue pass that comes back
        // while this is still going does not take a second copy of the same shop.
        var claimed = await db.GoogleDriveLinks
            .Where(l => l.Id == linkId && l.NextAttemptAtUtc <= now && l.RefreshTokenProtected != "")
            .ExecuteUpdateAsync(s => s.SetProperty(l => l.NextAttemptAtUtc, now.AddMinutes(30)), ct);
        if (claimed == 0) return;

        // ExecuteUpdateAsync bypasses the change tracker, so the row is loaded afterwards to get a
        // tracked copy that includes the claimed due time.
        var link = await db.GoogleDriveLinks.FirstAsync(l => l.Id == linkId, ct);

        // The shop went away, or no longer belongs to the person holding the
        // link: stop taking copies of it, and stop the saved sign-in from
        // working at all.
        if (await businesses.OwnedBusinessAsync(link.OwnerUserId, link.BusinessId, ct) is null)
        {
            // The token is taken before removal and revoked only after the delete is saved.
            var token = secrets.Unprotect(link.RefreshTokenProtected, link.BusinessId);
            db.GoogleDriveLinks.Remove(link);
            await db.SaveChangesAsync(ct);
            if (token is not null) await drive.RevokeAsync(token, ct);
            log.LogInformation(
                "Google Drive backup for business {BusinessId} removed: the shop is gone or changed owner.",
                link.BusinessId);
            return;
        }

        // A plan ending stops backups without disconnecting, so resuming when
        // the plan comes back keeps the folder and its copies.
        if (!await entitlements.HasFeatureAsync(link.OwnerUserId, "drive_backup", ct))
        {
            // The link is rescheduled for the next daily slot and keeps its token, folder and
            // copies, with a visible reason.
            link.NextAttemptAtUtc = DriveRules.NextDaily(now, link.BusinessId);
            link.LastError = "Paused: the plan does not include Google Drive backup, or it has ended.";
            link.LastErrorAtUtc = now;
            await db.SaveChangesAsync(ct);
            return;
        }

        // Nothing changed since the last copy: push the next attempt out to
        // tomorrow and leave it. An explicit request always goes ahead.
        var version = signals.Version(link.BusinessId);
        // A copy is skipped only when nothing was requested, the change signals are listening, the
        // stored version equals the current one and a copy exists. If the signals are not
        // listening, the version is not relied on and a copy is taken.
        if (!link.RunRequested && signals.IsListening
            && link.LastBackupVersion == version && link.LastBackupAtUtc is not null)
        {
            link.NextAttemptAtUtc = DriveRules.NextDaily(now, link.BusinessId);
            await db.SaveChangesAsync(ct);
            return;
        }

        try
        {
            // An unreadable token is treated as signed out (the true flag), so RecordFailureAsync
            // clears it and the link awaits reconnection.
            var refreshToken = secrets.Unprotect(link.RefreshTokenProtected, link.BusinessId)
                ?? throw new DriveException("The saved Google sign-in can no longer be read. Connect it again.", true);
            var access = await drive.AccessTokenAsync(refreshToken, ct);
            var folder = await drive.FolderIdAsync(access, link.FolderId, ct);

            // Streamed to a file owned here, and the upload reads it back.
            // Removed on every path out.
            var path = Path.Combine(Path.GetTempPath(), $"cytanex-drive-{link.BusinessId:n}-{Guid.NewGuid():n}.bsnap");
            DriveFile uploaded;
            // The stream is disposed before the link is updated, so the temporary file is gone
            // whether export and upload succeed or throw.
            await using (var file = new FileStream(
                path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose))
            {
                var header = await snapshots.ExportAsync(link.BusinessId, file, cancellationToken: ct);

                uploaded = await drive.UploadAsync(
                    access, folder, link.BusinessId, DriveRules.FileName(header.BusinessName, header.ExportedAtUtc),
                    file, ct);
            }

            // Recorded with the version, so an untouched shop is not copied
            // again tomorrow to prove what is already safe.
            link.FolderId = folder;
            // The next daily time is computed from now, after the upload, not from the claim time.
            link.LastBackupAtUtc = DateTimeOffset.UtcNow;
            link.LastBackupBytes = uploaded.Size;
            link.LastBackupVersion = version;
            link.RunRequested = false;
            link.FailedAttempts = 0;
            link.LastError = null;
            link.LastErrorAtUtc = null;
            link.NextAttemptAtUtc = DriveRules.NextDaily(DateTimeOffset.UtcNow, link.BusinessId);
            await db.SaveChangesAsync(ct);

            log.LogInformation(
                "Google Drive backup of business {BusinessId} uploaded ({Bytes} bytes).",
                link.BusinessId, uploaded.Size);

            // Pruning runs after the success is saved, so a pruning problem cannot undo the record
            // of the new copy.
            await PruneAsync(access, folder, link.BusinessId, ct);
        }
        catch (Exception ex) when (
            ex is DriveException
                or BusinessSnapshotException
                or IOException
                or HttpRequestException
            || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // IOException and HTTP failures become DriveException messages flagged not signed out,
            // so they retry on the delay schedule. A TaskCanceledException counts only when ct was
            // not cancelled, i.e. a timeout; real cancellation and any other exception propagate,
            // leaving the 30-minute claim.
            await RecordFailureAsync(link, ex is DriveException or BusinessSnapshotException
                ? ex
                : ex is IOException
                    ? new DriveException("The backup could not be written on the server. It will try again later.", false)
                    : new DriveException("Google Drive could not be reached. It will try again later.", false), ct);
        }
    }

    private async Task PruneAsync(string access, string folder, Guid businessId, CancellationToken ct)
    {
        try
        {
            var files = await drive.ListAsync(access, folder, businessId, ct);
            // DriveRules.ToPrune picks from this shop's listing what goes beyond options.Keep;
            // only DriveException is caught, so each delete before a failure stands.
            foreach (var stale in DriveRules.ToPrune(files, businessId, options.Keep))
                await drive.DeleteAsync(access, stale.Id, ct);
        }
        catch (DriveException ex)
        {
            // The copy is already safe; tidying is a later concern.
            log.LogWarning("Could not remove old Google Drive copies for business {BusinessId}: {Reason}", businessId, ex.Message);
        }
    }

    private async Task RecordFailureAsync(GoogleDriveLink link, Exception ex, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // The incremented count feeds RetryDelay, so consecutive failures set the next due time.
        // Success and ConnectAsync reset it to zero.
        link.FailedAttempts++;
        link.LastError = Trim(ex.Message);
        link.LastErrorAtUtc = now;
        // Any pending explicit request is dropped, whatever the failure.
        link.RunRequested = false;
        if (ex is DriveException { SignedOut: true })
        {
            // Cleared, not deleted: the link stays so the owner sees that it
            // needs connecting again. Never due until then.
            link.RefreshTokenProtected = "";
            link.RunRequested = false;
            link.NextAttemptAtUtc = now.AddYears(10);
        }
        else
        {
            link.NextAttemptAtUtc = now + DriveRules.RetryDelay(link.FailedAttempts);
        }

        // Saved with CancellationToken.None, so the failure is recorded even when the caller's
        // token has just been cancelled.
        await db.SaveChangesAsync(CancellationToken.None);
        log.LogWarning(
            "Google Drive backup of business {BusinessId} failed (attempt {Attempt}): {Reason}",
            link.BusinessId, link.FailedAttempts, link.LastError);
    }

    // The link, the Drive access to use, or the error to answer with.
    private async Task<(GoogleDriveLink? link, string? access, Error? failed)>
        OpenAsync(Guid userId, Guid businessId, CancellationToken ct)
    {
        if (!options.IsConfigured) return (null, null, NotSetUp);

        // The link answers only to the owner who connected it.
        var link = await db.GoogleDriveLinks.FirstOrDefaultAsync(l => l.BusinessId == businessId, ct);
        // A link connected by another user is treated as absent and answered as NotConnected.
        if (link is not null && link.OwnerUserId != userId) link = null;

        var refreshToken = link is null ? null : secrets.Unprotect(link.RefreshTokenProtected, businessId);
        if (link is null || refreshToken is null) return (null, null, NotConnected);

        try
        {
            var access = await drive.AccessTokenAsync(refreshToken, ct);
            return (link, access, null);
        }
        catch (DriveException ex)
        {
            // The link is still returned so a caller can tell an access failure from a missing
            // link; the error is already built.
            return (link, null, await DriveFailedAsync(link, ex, ct));
        }
    }

    private async Task<Error> DriveFailedAsync(GoogleDriveLink link, DriveException ex, CancellationToken ct)
    {
        // Only a signed-out failure changes the link. Other Drive errors from owner actions are
        // reported without touching the schedule.
        if (ex.SignedOut) await RecordFailureAsync(link, ex, ct);
        return Error.Conflict(ex.Message);
    }

    /// <summary>
    /// Keeps stored error text to 500 characters; a 700-character message keeps its first 500.
    /// </summary>
    private static string Trim(string s) => s.Length <= 500 ? s : s[..500];
}
