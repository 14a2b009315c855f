/*
 * Keeps a business's team members in step with its member list in the cloud. Each change first
 * maps the local user to a cloud login through the store's user map. It then finds the cloud's row
 * id for that login, taking it from the store or else from the cloud's member list, and writes a
 * found row back to the store. Only after that does it fetch the owner's access token and call the
 * cloud. Offline answers become Unreachable errors with one of the two connection messages, and
 * cloud refusals become Validation errors.
 */
using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Desktop.Sync;

namespace BusinessPlatform.Desktop.Cloud;

public sealed class DesktopCloudTeamBridge : ICloudTeamBridge
{
    /// <summary>
    /// Web defaults write request bodies with camelCase names and read property names without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string NeedsNetwork = "Connect to the internet to add a team member. On Cytanex Cloud Desktop, team logins live in your Cytanex account. · টিম মেম্বার যোগ করতে ইন্টারনেট সংযোগ দিন। Cytanex Cloud Desktop-এ টিমের লগইন আপনার Cytanex অ্যাকাউন্টে থাকে।";
    private const string ChangeRule = "Connect to the internet to change your team. On Cytanex Cloud Desktop, team logins live in your Cytanex account. · টিম পরিবর্তন করতে ইন্টারনেট সংযোগ দিন। Cytanex Cloud Desktop-এ টিমের লগইন আপনার Cytanex অ্যাকাউন্টে থাকে।";

    private DesktopSyncStore store;
    private CloudClient cloud;
    private DesktopCloudSession session;

    public DesktopCloudTeamBridge(DesktopSyncStore store, CloudClient cloud, DesktopCloudSession session)
    {
        this.store = store;
        this.cloud = cloud;
        this.session = session;
    }

    /// <summary>
    /// A business counts as active only when a stored link for it is shared; an unshared or missing
    /// link gives false.
    /// </summary>
    public async Task<bool> IsActiveAsync(Guid businessId, CancellationToken ct)
    {
        var links = await store.LinksAsync(ct);
        return links.Any(l => l.BusinessId == businessId && l.IsShared);
    }

    public Task<bool> IsInCloudAsync(Guid businessId, Guid localUserId, CancellationToken ct)
        => store.IsUserMappedAsync(businessId, localUserId, ct);

    /// <summary>
    /// The new member's cloud login id is read from the "userId" string of the response object. Any
    /// other shape, or an empty Guid, is a Validation failure even though the cloud accepted the
    /// call.
    /// </summary>
    public async Task<Result<Guid>> AddAsync(Guid businessId, object addMemberBody, CancellationToken ct)
    {
        var account = await OwnerTokenAsync(NeedsNetwork, ct);
        if (account.IsFailure) return account.Error;
        var resp = await cloud.AddCloudMemberAsync(account.Value, businessId, JsonSerializer.Serialize(addMemberBody, Json), ct);
        if (resp.Offline) return Error.Unreachable(NeedsNetwork);
        if (!resp.Ok) return Error.Validation(resp.Error ?? "Cytanex Cloud refused to add this team member.");
        if (resp.Value.ValueKind != JsonValueKind.Object
            || !resp.Value.TryGetProperty("userId", out var id)
            || id.ValueKind != JsonValueKind.String
            || id.GetGuid() == Guid.Empty)
            return Error.Validation("Cytanex Cloud did not return the new member's account.");
        return Result.Success(id.GetGuid());
    }

    /// <summary>
    /// A local user with no mapped cloud login fails with NotFound before any token is requested.
    /// </summary>
    public async Task<Result> UpdateAsync(Guid businessId, Guid localUserId, object updateBody, CancellationToken ct)
    {
        var cloudUserId = await MappedCloudUserAsync(businessId, localUserId, ct);
        if (cloudUserId is not { } known) return NotInCloud();
        var row = await RowForAsync(businessId, localUserId, known, ct);
        if (row.Error is { } problem) return Result.Failure(problem);
        if (row.CloudRow is not { } cloudRow) return NotInCloud();
        var account = await OwnerTokenAsync(ChangeRule, ct);
        if (account.IsFailure) return Result.Failure(account.Error);
        var resp = await cloud.UpdateCloudMemberAsync(
            account.Value, businessId, cloudRow, JsonSerializer.Serialize(updateBody, Json), ct);
        if (resp.Offline) return Result.Failure(Error.Unreachable(ChangeRule));
        if (!resp.Ok) return Result.Failure(Error.Validation(resp.Error ?? "Cytanex Cloud refused this change."));
        // Pin the (login, row) pair the cloud just approved.
        await store.SetUserMapAsync(businessId, localUserId, known, default, cloudRow, ct);
        return Result.Success();
    }

    /// <summary>
    /// A user with no mapped cloud login counts as removed at once, with no network call. A mapped
    /// login whose row cannot be found fails with NotFound.
    /// </summary>
    public async Task<Result> RemoveAsync(Guid businessId, Guid localUserId, CancellationToken ct)
    {
        if (await MappedCloudUserAsync(businessId, localUserId, ct) is not { } cloudUserId)
            return Result.Success();
        var row = await RowForAsync(businessId, localUserId, cloudUserId, ct);
        if (row.Error is { } problem) return Result.Failure(problem);
        if (row.CloudRow is not { } cloudRow) return NotInCloud();
        var account = await OwnerTokenAsync(ChangeRule, ct);
        if (account.IsFailure) return Result.Failure(account.Error);
        var resp = await cloud.RemoveCloudMemberAsync(account.Value, businessId, cloudRow, ct);
        if (resp.Offline) return Result.Failure(Error.Unreachable(ChangeRule));
        return resp.Ok ? Result.Success() : Result.Failure(Error.Validation(resp.Error ?? "Cytanex Cloud refused this change."));
    }

    /// <summary>
    /// Works from a cloud login id alone, so the store is never read here. The row id always comes
    /// from the cloud's current member list.
    /// </summary>
    public async Task<Result> UndoAddAsync(Guid businessId, Guid cloudUserId, CancellationToken ct)
    {
        var account = await OwnerTokenAsync(NeedsNetwork, ct);
        if (account.IsFailure) return Result.Failure(account.Error);
        var row = await CloudRowOfAsync(businessId, cloudUserId, account.Value, ct);
        if (row.IsFailure) return Result.Failure(row.Error);
        var resp = await cloud.RemoveCloudMemberAsync(account.Value, businessId, row.Value, ct);
        if (resp.Offline) return Result.Failure(Error.Unreachable(NeedsNetwork));
        return resp.Ok ? Result.Success() : Result.Failure(Error.Validation(resp.Error ?? "Cytanex Cloud refused to remove this team member."));
    }

    /// <summary>
    /// The local mapping is written first, without a row, so it is kept even when offline. A second
    /// write adds the row id only when the business is shared, a token is available and the cloud
    /// lists the login. Every failure after the first write is silent.
    /// </summary>
    public async Task MapAsync(Guid businessId, Guid localUserId, Guid localMemberId, Guid cloudUserId, CancellationToken ct)
    {
        await store.SetUserMapAsync(businessId, localUserId, cloudUserId, localMemberId, default, ct);
        if (!await IsActiveAsync(businessId, ct)) return;
        var account = await OwnerTokenAsync("Connect to the internet to add a team member. On Cytanex Cloud Desktop, team logins live in your Cytanex account. · টিম মেম্বার যোগ করতে ইন্টারনেট সংযোগ দিন। Cytanex Cloud Desktop-এ টিমের লগইন আপনার Cytanex অ্যাকাউন্টে থাকে।", ct);
        if (account.IsFailure) return;
        var row = await CloudRowOfAsync(businessId, cloudUserId, account.Value, ct);
        if (row.IsSuccess) await store.SetUserMapAsync(businessId, localUserId, cloudUserId, localMemberId, row.Value, ct);
    }

    /// <summary>
    /// Shared NotFound answer for a login or row that the map or the cloud does not know.
    /// </summary>
    private static Result<Guid> NotInCloud() => Error.NotFound("That team member is not in your Cytanex account yet.");

    /// <returns>The cloud row id this computer holds for the member, or the one
    /// the cloud currently holds for its login, or the problem a change must
    /// refuse with.</returns>
    private async Task<(Guid? CloudRow, Error? Error)> RowForAsync(Guid businessId, Guid localUserId, Guid cloudUserId, CancellationToken ct)
    {
        // A stored row is used without any network call; only a missing row triggers the cloud
        // lookup.
        var cloudRow = await store.CloudMemberRowForUserAsync(businessId, localUserId, ct);
        if (cloudRow is { } row) return (row, null);
        var token = await OwnerTokenAsync(ChangeRule, ct);
        // A missing token becomes Conflict rather than Unreachable, so callers report a refused
        // change.
        if (token.IsFailure) return (null, Error.Conflict(ChangeRule));
        var found = await CloudRowOfAsync(businessId, cloudUserId, token.Value, ct);
        // An unreachable lookup is likewise turned into Conflict, while other lookup errors such
        // as NotFound pass through unchanged.
        if (found.IsFailure)
            return (null, found.Error.IsUnreachable ? Error.Conflict(ChangeRule) : found.Error);
        // Record what we just found now, while the lookup's answer is in hand.
        await store.SetUserMapAsync(businessId, localUserId, cloudUserId, default(Guid), found.Value, ct);
        return (found.Value, null);
    }

    private async Task<Result<string>> OwnerTokenAsync(string offlineMessage, CancellationToken ct)
    {
        // Any state other than Ok, or a null token, becomes Unreachable with the caller's message,
        // so Offline and NeedsSignIn look the same to callers.
        var (state, token) = await session.AccessTokenAsync(ct, false);
        return state == CloudTokenState.Ok && token != null
            ? Result.Success(token)
            : Result.Failure<string>(Error.Unreachable(offlineMessage));
    }

    private async Task<Guid?> MappedCloudUserAsync(Guid businessId, Guid localUserId, CancellationToken ct)
    {
        // An empty local id never maps, so it is treated as not being in the cloud.
        if (localUserId == Guid.Empty) return null;
        var map = await store.GetUserMapAsync(businessId, ct);
        return map.TryGetValue(localUserId, out var cloudUserId) ? cloudUserId : null;
    }

    /// <returns>The cloud's <em>current</em> row id of this exact login, read from
    /// the cloud's member list — never a cached one.</returns>
    private async Task<Result<Guid>> CloudRowOfAsync(Guid businessId, Guid cloudUserId, string? token, CancellationToken ct)
    {
        // An empty login id cannot match any member, so it is NotFound without a network call.
        if (cloudUserId == Guid.Empty) return NotInCloud();
        var members = await cloud.CloudMembersAsync(token, businessId, ct);
        if (members.Offline)
            return Error.Unreachable(ChangeRule);
        if (!members.Ok || members.Value is null)
            return Error.Validation(members.Error ?? "Cytanex Cloud did not answer.");
        // The first member whose AegisUserId equals the login is taken, and any later match is
        // ignored.
        var row = members.Value.FirstOrDefault(m => m.AegisUserId == cloudUserId);
        return row is not null ? Result.Success(row.Id) : NotInCloud();
    }
}
