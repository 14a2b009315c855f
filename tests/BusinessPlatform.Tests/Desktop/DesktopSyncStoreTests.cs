/*
 * Tests the desktop sync store on a PostgreSQL database made for each test instance and dropped
 * with FORCE afterwards. InitializeAsync creates the database, opens a data source on it and runs
 * the store's migration, which has to happen before any store call. The tests cover three areas:
 * the outgoing queue (its order, in-flight and parked commands, snapshot marking and undoing a
 * refused link), how the capture middleware rewrites a member route to the cloud member's id, and
 * duplicate reviews, which settle only when every pair has a decision.
 */
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace BusinessPlatform.Tests.Desktop;

/// <summary>The desktop's own sync tables, on a database of their own (server from BP_TEST_PG).</summary>
public class DesktopSyncStoreTests : IAsyncLifetime
{
    /// <summary>
    /// The server can be set through BP_TEST_PG; the database name is added per instance.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres";
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a database of its own.
    /// </summary>
    private readonly string _name = "desktop_test_" + Guid.NewGuid().ToString("N");
    private readonly Guid _shop = Guid.NewGuid();
    private NpgsqlDataSource _data = null!;
    private DesktopSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // Creating and dropping the database goes through AdminAsync, which connects to the
        // postgres database because neither can run on the database being created or dropped.
        await AdminAsync($"CREATE DATABASE \"{_name}\"");
        _data = NpgsqlDataSource.Create(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString);
        _store = new DesktopSyncStore(_data);
        await _store.MigrateAsync(default);
    }

    public async Task DisposeAsync()
    {
        // The data source is disposed before the drop so that its pooled connections stop holding
        // the database; FORCE ends any others.
        await _data.DisposeAsync();
        await AdminAsync($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
    }

    private static async Task AdminAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<CapturedRequest> CaptureAsync(string? parked = null)
    {
        // Version 7 ids sort by creation time; every capture uses the same shop and request.
        var request = new CapturedRequest(Guid.CreateVersion7(), _shop, "POST", "/api/sales", "", "{}", "application/json");
        // A non-null parked value captures the command as parked.
        await _store.CaptureOutsideAsync(request, new(), new(), parked, default);
        return request;
    }

    /// <summary>
    /// Commands passed as in flight are left out of the result, and at most 10 come back.
    /// </summary>
    private async Task<List<Guid>> PendingAsync(params Guid[] inFlight) =>
        (await _store.PendingAsync(_shop, 10, inFlight.ToHashSet(), default)).Select(p => p.Command.CommandId).ToList();

    [Fact]
    public async Task The_queue_sends_in_order_holds_parked_changes_and_a_refused_link_gives_back_what_it_took()
    {
        var first = await CaptureAsync();
        var second = await CaptureAsync();
        var tooLarge = await CaptureAsync(parked: DesktopSyncCaptureMiddleware.TooLarge);

        // The first command is in flight and the large one is parked, so the second is the only
        // one pending.
        Assert.Equal([second.CommandId], await PendingAsync(first.CommandId));
        // A change too large for one body neither comes out of its park nor can be skipped.
        Assert.False(await _store.UnparkAsync(tooLarge.CommandId, default));
        await _store.SkipAsync(tooLarge.CommandId, default);
        // Three captures give (2, 1), so the refused skip took nothing out.
        Assert.Equal((2, 1), await _store.CountsAsync(_shop, default));

        // The attempt id ties the snapshot marking to the undo further on.
        var attempt = Guid.NewGuid();
        await using (var conn = await _data.OpenConnectionAsync())
            await DesktopSyncStore.MarkInSnapshotAsync(conn, null, _shop, default, attempt);
        // Once the shop's queue is marked as in the snapshot, nothing is pending.
        Assert.Empty(await PendingAsync());
        // Taken before one more capture: the undo below gives back only what the attempt marked,
        // and that later capture is not among the pending commands.
        var startedAt = DateTimeOffset.UtcNow;
        await CaptureAsync();

        await _store.UndoRefusedLinkAsync(_shop, attempt, startedAt, default);
        Assert.Equal([first.CommandId, second.CommandId], await PendingAsync());
    }

    [Fact]
    public async Task A_member_sub_route_change_goes_to_the_same_sub_route_under_the_cloud_member_row()
    {
        // Only the local and cloud member ids matter to this test; the other two mapped ids are
        // random.
        Guid local = Guid.NewGuid(), cloud = Guid.NewGuid();
        await _store.SetUserMapAsync(_shop, Guid.NewGuid(), Guid.NewGuid(), local, cloud);
        var state = new DesktopSyncState();
        // The shop is marked as linked.
        state.SetLinked(_shop, true);
        string? pushedTo = null;
        // The next delegate stands in for the endpoint and reads the path held by the current
        // commit hook, which is where the change would be pushed.
        var capture = new DesktopSyncCaptureMiddleware(_ => { pushedTo = ((CaptureHook)SyncCommitHooks.Current!).WithActor().Path; return Task.CompletedTask; },
            state, _store, NullLogger<DesktopSyncCaptureMiddleware>.Instance);
        // The current user is given this shop.
        var http = new DefaultHttpContext { RequestServices = new ServiceCollection().AddSingleton<ICurrentUser>(new FixedTenantContext(_shop, Guid.NewGuid())).BuildServiceProvider() };
        http.Request.Method = "PUT";
        // The route names the local member id, and the test expects the cloud id in the pushed
        // path.
        http.Request.Path = $"/api/members/roles/{local}";
        http.Request.Headers["X-Business-Id"] = _shop.ToString();

        await capture.InvokeAsync(http);

        Assert.Equal($"/api/members/roles/{cloud}", pushedTo);
    }

    [Fact]
    public async Task Records_typed_twice_are_settled_only_for_the_whole_list_and_each_side_cancels_at_its_time()
    {
        // The two pairs are saved as one review list, so decisions are checked against both of
        // them.
        var reviews = new DuplicateReviews(_store);
        // The two sides of each pair differ only in their numbers.
        DesktopDocBrief Doc(string number) => new(number, new DateOnly(2025, 1, 5), "Karim Traders", 500m, 2, null);
        var keepCloud = new DesktopMergeDuplicate("sales_invoices", Guid.NewGuid(), Guid.NewGuid(), Doc("PC1-7"), Doc("INV-7"));
        var keepDevice = new DesktopMergeDuplicate("purchases", Guid.NewGuid(), Guid.NewGuid(), Doc("PC1-9"), Doc("PUR-9"));
        await reviews.SaveAsync(_shop, [keepCloud, keepDevice]);

        var steps = new List<string>();
        DuplicateDecision Keep(DesktopMergeDuplicate pair, string side) => new(pair.Table, pair.DeviceId, pair.CloudId, side);
        // Callbacks for the resolve: the first returns null, the merge logs "merge", and the
        // cancel logs which side it cancelled, working this out from the id it receives.
        Task<ResolveOutcome> ResolveAsync(params DuplicateDecision[] decisions) => reviews.ResolveAsync(_shop, decisions,
            () => Task.FromResult<string?>(null),
            () => { steps.Add("merge"); return Task.FromResult(new MergeOutcome(true, null)); },
            (_, _, id, _) => { steps.Add(id == keepCloud.DeviceId ? "cancel device copy" : id == keepDevice.CloudId ? "cancel cloud copy" : "?"); return Task.FromResult(new CancelAnswer(true)); },
            default);

        // One decision for two pairs is refused, and so is "either" as a side; the empty steps
        // show that nothing ran for either attempt.
        Assert.False((await ResolveAsync(Keep(keepCloud, "cloud"))).Ok);
        Assert.False((await ResolveAsync(Keep(keepCloud, "cloud"), Keep(keepDevice, "either"))).Ok);
        Assert.Empty(steps);

        var done = await ResolveAsync(Keep(keepCloud, "cloud"), Keep(keepDevice, "device"));
        Assert.True(done.Ok);
        // The device copy of the pair kept on the cloud side is cancelled before the merge, the
        // cloud copy of the other pair after it, and the review is then gone.
        Assert.Equal(["cancel device copy", "merge", "cancel cloud copy"], steps);
        Assert.Null(await reviews.ReviewAsync(_shop, default));
    }
}
