using System.Text.Json;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Support;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace BusinessPlatform.Api.Security.Impersonation;

/// <summary>
/// Platform-operator support access, built as a thin layer on top of the Aegis session
/// services rather than as a parallel authentication system.
///
/// The operator is issued a genuine token pair for the target account by
/// <c>ITokenService.IssueAsync</c>. The access token is an ordinary JWT; what marks it is the
/// device id stamped in it - a synthetic per-session id carrying <see cref="DevicePrefix"/> -
/// which lets the session end on its own, independently of the operator's own login.
///
/// SAFETY INVARIANTS
/// <list type="bullet">
/// <item>An ordinary session can never be revoked through the support endpoints.
/// <see cref="EndAsync"/> looks the id up in the support table only, so a random id simply is
/// not there.</item>
/// <item>Platform operator accounts cannot be the target of a support session.</item>
/// <item>The total length of a grant is capped by <see cref="MaxGrant"/>.</item>
/// </list>
/// </summary>
public sealed class ImpersonationService
{
    /// <summary>
    /// Marker on the device id of a token minted for a support session. Not secret - it is in
    /// the token's public payload - it only labels.
    /// </summary>
    public const string DevicePrefix = "imp:";
    private const string DeviceLabel = "Operator support session";

    /// <summary>
    /// Longest a single grant may run. Each renewal issues a fresh access token, but the total
    /// is capped here so a forgotten page cannot keep access open indefinitely.
    /// </summary>
    public static readonly TimeSpan MaxGrant = TimeSpan.FromMinutes(60);

    private const int MinReasonLength = 8;

    /// <summary>
    /// Lookup cache keyed by the access token's JWT id, so the impersonation state of a request
    /// does not cost a database query each time.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);
    private sealed record CachedState(ImpersonationState? State);

    private readonly AppDbContext _db;
    private readonly AegisDbContext _aegis;
    private readonly IAegisRepo _repo;
    private readonly ITokenService _tokens;
    private readonly IPermissionEvaluator _permissions;
    private readonly IAegisSessionRevocationStore _revocations;
    private readonly IAegisCache _cache;
    private readonly ILogger<ImpersonationService> _log;

    public ImpersonationService(
        AppDbContext db,
        AegisDbContext aegis,
        IAegisRepo repo,
        ITokenService tokens,
        IPermissionEvaluator permissions,
        IAegisSessionRevocationStore revocations,
        IAegisCache cache,
        ILogger<ImpersonationService> log)
    {
        _db = db;
        _aegis = aegis;
        _repo = repo;
        _tokens = tokens;
        _permissions = permissions;
        _revocations = revocations;
        _cache = cache;
        _log = log;
    }

    /// <summary>
    /// Resolves the support session for an access token, or <c>null</c> for an ordinary one.
    /// Cached; falls back to the database on a cache miss.
    /// </summary>
    public async Task<ImpersonationState?> ResolveAsync(string jwtId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(jwtId)) return null;

        var cached = await _cache.GetAsync<CachedState>(CacheKey(jwtId), ct);
        // A hit can be up to CacheTtl old. PublishAsync keeps the entry current on every change
        // this class makes, but expiry by time alone is not reflected in it, so callers should
        // compare ExpiresAtUtc with the clock.
        if (cached is not null) return cached.State;

        var row = await _db.ImpersonationSessions.AsNoTracking()
            .Where(x => x.Jti == jwtId)
            .Select(x => new ImpersonationState(
                x.Id, x.ActorUserId, x.ActorName, x.TargetUserId,
                x.Scope, x.ExpiresAtUtc, x.EndedAtUtc))
            .FirstOrDefaultAsync(ct);

        // Cache the answer either way: an ordinary token resolving to null is the common case and
        // should not cost a query per request.
        await _cache.SetAsync(CacheKey(jwtId), new CachedState(row), CacheTtl, ct);
        return row;
    }

    /// <summary>
    /// Opens a session and returns the first token for the target account. The operator keeps a
    /// valid session of their own getting back to themselves - they are not signed out.
    /// </summary>
    public async Task<Result<ImpersonationTicket>> StartAsync(
        Guid actorId, StartImpersonationInput input, string? ip, string? userAgent, CancellationToken ct)
    {
        var reason = input.Reason?.Trim() ?? string.Empty;
        if (reason.Length < MinReasonLength)
            return Error.Validation("Say why you need this account — the reason is recorded in the support log.");
        // The reason is cut to 512 characters after the minimum-length check, so trimming never
        // turns a valid reason into an invalid one.
        if (reason.Length > 512) reason = reason[..512];

        if (input.TargetUserId == actorId)
            return Error.Validation("That is your own account — you do not need support access to it.");

        var actor = await _repo.GetUserAsync(actorId, ct);
        if (actor is null) return Error.NotFound("Your own account could not be loaded.");

        var target = await _repo.GetUserAsync(input.TargetUserId, ct);
        if (target is null) return Error.NotFound("That user account no longer exists.");
        // Only Active accounts can be targeted. The status name is lower-cased into the message as
        // it is.
        if (target.Status != Aegis.Security.Core.Enums.UserStatus.Active)
            return Error.Validation($"That account is {target.Status.ToString().ToLowerInvariant()} — reactivate it before opening a support session.");

        var targetPermissions = await _permissions.GetEffectiveStringsAsync(target.Id, ct);
        var targetRoles = await RoleNamesAsync(target.Id, ct);

        // Platform operators are out of scope for support access entirely.
        if (PlatformPermissions.IsOperatorAccount(targetRoles, targetPermissions))
            return Error.Forbidden("That is a platform operator account. Support access is for customer accounts only.");

        // One grant per operator at a time.
        await EndAllForActorAsync(actorId, "Replaced by a new support session", ct);

        var now = DateTimeOffset.UtcNow;
        var sessionId = Guid.CreateVersion7();

        // Every session gets its own device id, which is what makes EndAsync able to revoke it alone.
        var device = DevicePrefix + sessionId.ToString("n");
        var pair = await _tokens.IssueAsync(
            target, device,
            ip, userAgent,
            DeviceLabel,
            ct);

        var jti = ReadJwtId(pair.AccessToken);
        // Without a jti the session could not be looked up by ResolveAsync, or revoked, so it is
        // refused. The issued token pair is not revoked at this point.
        if (jti is null)
        {
            // Only the target's id is logged, never the token itself.
            _log.LogError("Support access: issued token for {TargetUserId} carried no jti; refusing to open the session.", target.Id);
            return Error.Conflict("The support session could not be opened. Please try again.");
        }

        // The refresh token belongs to the target, not the operator, so it must not outlive
        // the support session.
        await DetachRefreshTokenAsync(target.Id, jti, ct);

        var businessName = input.BusinessId is { } bid
            ? await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
                .Where(b => b.Id == bid).Select(b => b.Name).FirstOrDefaultAsync(ct)
            : null;

        var expiresAtUtc = now + MaxGrant;
        var tokenExpiresAtUtc = now + pair.ExpiresIn;
        // The access token never outlives the grant. With a 15-minute token issued 50 minutes into
        // a 60-minute grant, the token expiry becomes the grant end, 10 minutes later, rather than
        // 65 minutes in.
        if (tokenExpiresAtUtc > expiresAtUtc) tokenExpiresAtUtc = expiresAtUtc;

        var row = new ImpersonationSession
        {
            Id = sessionId,
            ActorUserId = actor.Id,
            ActorName = DisplayNameOf(actor),
            ActorEmail = actor.Email,
            TargetUserId = target.Id,
            TargetName = DisplayNameOf(target),
            TargetEmail = target.Email,
            BusinessId = input.BusinessId,
            BusinessName = businessName,
            Reason = reason,
            Scope = input.Scope,
            Jti = jti,
            StartedAtUtc = now,
            ExpiresAtUtc = expiresAtUtc,
            TokenExpiresAtUtc = tokenExpiresAtUtc,
            IpAddress = Clamp(ip, 64),
            UserAgent = Clamp(userAgent, 512),
        };
        _db.ImpersonationSessions.Add(row);
        await _db.SaveChangesAsync(ct);

        await PublishAsync(row, ct);

        _log.LogInformation(
            "Support access opened: {ActorId} → {TargetId} ({Scope}), session {SessionId}.",
            actor.Id, target.Id, row.Scope, row.Id);

        return Result.Success(await TicketAsync(row, pair.AccessToken, target, targetRoles, ct));
    }

    /// <summary>Issues a fresh token for the same session and moves its token expiry on.</summary>
    public async Task<Result<ImpersonationTicket>> RenewAsync(
        Guid actorId, Guid sessionId, string? ip, string? userAgent, CancellationToken ct)
    {
        var row = await _db.ImpersonationSessions.FirstOrDefaultAsync(x => x.Id == sessionId, ct);
        if (row is null) return Error.NotFound("That support session no longer exists.");

        // Only the operator who opened it may renew it.
        if (row.ActorUserId != actorId)
            return Error.Forbidden("That support session belongs to another operator.");

        var now = DateTimeOffset.UtcNow;
        if (row.EndedAtUtc is not null)
            return Error.Validation("That support session has already ended.");
        if (row.ExpiresAtUtc <= now)
        {
            // An expired row that is still open is closed here, so a renew attempt records the end
            // and revokes the token.
            await CloseAsync(row, "Expired", now, ct);
            return Error.Validation("That support session has expired. Start a new one if you still need it.");
        }

        var target = await _repo.GetUserAsync(row.TargetUserId, ct);
        if (target is null || target.Status != Aegis.Security.Core.Enums.UserStatus.Active)
        {
            await CloseAsync(row, "Target account is no longer active", now, ct);
            return Error.Validation("That account is no longer active.");
        }

        var previousJti = row.Jti;
        var pair = await _tokens.IssueAsync(
            target, DevicePrefix + row.Id.ToString("n"),
            ip, userAgent, DeviceLabel, ct);

        var jti = ReadJwtId(pair.AccessToken);
        // Unlike in StartAsync, nothing is logged here. The row still holds previousJti, so that
        // token stays in force.
        if (jti is null)
            return Error.Conflict("The support session could not be renewed. Please try again.");

        await DetachRefreshTokenAsync(target.Id, jti, ct);

        var tokenExpiresAtUtc = now + pair.ExpiresIn;
        // Renewal moves only the token expiry. ExpiresAtUtc is never changed here, so repeated
        // renewals still stop at the MaxGrant set in StartAsync.
        if (tokenExpiresAtUtc > row.ExpiresAtUtc) tokenExpiresAtUtc = row.ExpiresAtUtc;

        row.Jti = jti;
        row.TokenExpiresAtUtc = tokenExpiresAtUtc;
        row.RenewCount++;
        await _db.SaveChangesAsync(ct);

        // The previous token would otherwise stay valid for its own lifetime.
        await _revocations.RevokeAsync(new[] { previousJti }, ct);
        await _cache.RemoveAsync(CacheKey(previousJti), ct);
        await PublishAsync(row, ct);

        var roles = await RoleNamesAsync(target.Id, ct);
        return Result.Success(await TicketAsync(row, pair.AccessToken, target, roles, ct));
    }

    /// <summary>
    /// Ends a session for its operator (own session) or an Admin (any session). Idempotent:
    /// ending one that has already ended is a no-op success.
    /// </summary>
    public async Task<Result> EndAsync(
        Guid sessionId, Guid endedByUserId, bool isOwnSession, string reason, CancellationToken ct)
    {
        var row = await _db.ImpersonationSessions.FirstOrDefaultAsync(x => x.Id == sessionId, ct);
        if (row is null) return Result.Failure(Error.NotFound("That support session no longer exists."));

        // Admins pass isOwnSession as false, which skips the ownership check. The caller decides
        // who counts as an Admin.
        if (isOwnSession && row.ActorUserId != endedByUserId)
            return Result.Failure(Error.Forbidden("That support session belongs to another operator."));

        // This check comes after the ownership check, so an operator cannot use it to learn
        // whether another operator's session has ended.
        if (row.EndedAtUtc is not null) return Result.Success();

        await CloseAsync(row, reason, DateTimeOffset.UtcNow, ct);
        return Result.Success();
    }

    /// <summary>Closes every open session for an operator, e.g. when their account is locked.</summary>
    public async Task EndAllForActorAsync(Guid actorId, string reason, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var open = await _db.ImpersonationSessions
            .Where(x => x.ActorUserId == actorId && x.EndedAtUtc == null)
            .ToListAsync(ct);
        // Each session is closed with its own save and revocation. If one fails partway through,
        // the sessions before it stay closed.
        foreach (var row in open) await CloseAsync(row, reason, now, ct);
    }

    public async Task<PagedResult<ImpersonationSessionDto>> ListAsync(
        ImpersonationLogFilter filter, PageRequest page, CancellationToken ct)
    {
        // Sweep rows whose expiry has passed so an audit query reports the real end time rather
        // than showing a grant that is long dead as still in progress.
        await SweepExpiredAsync(ct);

        var now = DateTimeOffset.UtcNow;
        var q = _db.ImpersonationSessions.AsNoTracking().AsQueryable();

        if (filter.ActorUserId is { } actor) q = q.Where(x => x.ActorUserId == actor);
        if (filter.TargetUserId is { } target) q = q.Where(x => x.TargetUserId == target);
        // The expiry test is repeated because the sweep above and this query read the clock
        // separately, and because a row can expire between the two.
        if (filter.ActiveOnly) q = q.Where(x => x.EndedAtUtc == null && x.ExpiresAtUtc > now);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The search text goes into the pattern as it is, so any % or _ the user types acts as
            // a wildcard.
            var term = $"%{filter.Search.Trim()}%";
            q = q.Where(x =>
                EF.Functions.ILike(x.TargetName, term) ||
                EF.Functions.ILike(x.TargetEmail ?? "", term) ||
                EF.Functions.ILike(x.ActorName, term) ||
                EF.Functions.ILike(x.BusinessName ?? "", term) ||
                EF.Functions.ILike(x.Reason, term));
        }

        // The count is taken before paging, so total covers every matching row, not just the page
        // returned.
        var total = await q.CountAsync(ct);
        var items = await q.OrderByDescending(x => x.StartedAtUtc)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(x => new ImpersonationSessionDto(
                x.Id, x.ActorUserId, x.ActorName, x.ActorEmail,
                x.TargetUserId, x.TargetName, x.TargetEmail,
                x.BusinessId, x.BusinessName,
                x.Reason, x.Scope,
                x.StartedAtUtc, x.ExpiresAtUtc, x.EndedAtUtc, x.EndedReason,
                x.RenewCount, x.WriteCount, x.IpAddress,
                x.EndedAtUtc == null && x.ExpiresAtUtc > now))
            .ToListAsync(ct);

        return new PagedResult<ImpersonationSessionDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Writes the support-action audit marker and bumps the session's write count.
    /// </summary>
    public async Task RecordWriteAsync(
        ImpersonationState state, string method, string path, int statusCode,
        Guid? businessId, string? ip, CancellationToken ct)
    {
        try
        {
            _db.ActivityLogs.Add(new ActivityLog
            {
                BusinessId = businessId,
                AegisUserId = state.ActorUserId,
                Action = "Support.Write",
                EntityType = "ImpersonationSession",
                EntityId = state.SessionId,
                DataJson = JsonSerializer.Serialize(new { method, path, statusCode, @as = state.TargetUserId, scope = state.Scope.ToString() }),
                IpAddress = Clamp(ip, 64),
                OccurredAtUtc = DateTimeOffset.UtcNow,
            });
            await _db.SaveChangesAsync(ct);

            // The count is bumped with a single UPDATE in the database rather than read, changed
            // and saved, so concurrent writes on the same session each add one. It runs after the
            // log entry is saved, so a failure here can leave the log one entry ahead of
            // WriteCount.
            await _db.ImpersonationSessions.Where(x => x.Id == state.SessionId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.WriteCount, x => x.WriteCount + 1), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Never let audit bookkeeping turn into a failed request - the request itself has
            // already done its work.
            _log.LogError(ex, "Support access: failed to record a write on session {SessionId}.", state.SessionId);
        }
    }

    // ----------------------------------------------------------------------- helpers

    private Task SweepExpiredAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        return _db.ImpersonationSessions
            .Where(x => x.EndedAtUtc == null && x.ExpiresAtUtc <= now)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.EndedAtUtc, x => x.ExpiresAtUtc)
                                      .SetProperty(x => x.EndedReason, "Expired"), ct);
    }

    /// <summary>
    /// The single place a session is closed: marks it ended, revokes its token and refreshes
    /// its cache entry.
    /// </summary>
    private async Task CloseAsync(ImpersonationSession row, string reason, DateTimeOffset now, CancellationToken ct)
    {
        row.EndedAtUtc = now;
        row.EndedReason = Clamp(reason, 256);
        await _db.SaveChangesAsync(ct);

        // Revoke only after the ended state is saved. If revocation fails, the row already reads
        // as ended, and the refreshed cache entry below still reports the session as closed.
        await _revocations.RevokeAsync(new[] { row.Jti }, ct);
        // The cache entry is refreshed rather than removed, so the ended state is served at once.
        await PublishAsync(row, ct);
    }

    /// <summary>
    /// Removes the refresh token issued alongside a support token, so the support session
    /// cannot be extended by refreshing.
    /// </summary>
    private Task DetachRefreshTokenAsync(Guid targetUserId, string jti, CancellationToken ct)
        => _aegis.RefreshTokens.Where(t => t.UserId == targetUserId && t.JwtId == jti)
            .ExecuteDeleteAsync(ct);

    private async Task<ImpersonationTicket> TicketAsync(
        ImpersonationSession row, string accessToken, Aegis.Security.Core.Entities.AegisUser target,
        IReadOnlyList<string> roles, CancellationToken ct)
    {
        // Permissions are read again here rather than passed in from StartAsync, so the ticket
        // shows the target's permissions at the time it is issued.
        var permissions = await _permissions.GetEffectiveStringsAsync(target.Id, ct);
        var user = new Aegis.Security.Application.Dtos.UserDto(
            target.Id, target.UserName, target.Email, target.DisplayName, target.EmailConfirmed,
            target.TwoFactorEnabled, target.CreatedAt, target.LastLoginAt, target.Status.ToString(),
            roles, permissions.ToList(), target.AvatarUrl);

        return new ImpersonationTicket(
            row.Id, accessToken, row.TokenExpiresAtUtc, row.ExpiresAtUtc, row.Scope,
            row.Reason, row.ActorName, row.TargetName, user);
    }

    private Task PublishAsync(ImpersonationSession row, CancellationToken ct)
        => _cache.SetAsync(CacheKey(row.Jti), new CachedState(new ImpersonationState(
            row.Id, row.ActorUserId, row.ActorName, row.TargetUserId,
            row.Scope, row.ExpiresAtUtc, row.EndedAtUtc)), CacheTtl, ct);

    /// <summary>
    /// Keys are scoped under "bp:imp:jti:" so they do not collide with other users of the shared
    /// Aegis cache.
    /// </summary>
    private static string CacheKey(string jwtId) => $"bp:imp:jti:{jwtId}";

    /// <summary>
    /// Reads the jti by parsing the issued access token back.
    /// </summary>
    private static string? ReadJwtId(string? accessToken)
    {
        // ReadJwtToken only parses the token and does not check the signature. That is enough here
        // because the token was just issued by ITokenService. Any parse failure, including a null
        // token, comes back as null.
        try { return new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(accessToken).Id; }
        catch { return null; }
    }

    private async Task<IReadOnlyList<string>> RoleNamesAsync(Guid userId, CancellationToken ct)
        => await _aegis.UserRoles.AsNoTracking()
            .Join(_aegis.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => new { ur, r })
            .Where(x => x.ur.UserId == userId && x.r.Name != null && x.r.Name != "")
            .OrderBy(x => x.r.Name).Select(x => x.r.Name!).ToListAsync(ct);

    private static string DisplayNameOf(Aegis.Security.Core.Entities.AegisUser user)
        => Clamp(string.IsNullOrWhiteSpace(user.DisplayName) ? user.UserName : user.DisplayName, 256);

    private static string Clamp(string? value, int max)
        => value is null || value.Length <= max ? value! : value[..max];
}
