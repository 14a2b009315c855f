/*
 * Checks three platform jobs through the shared running program. The seeded super admin reaches
 * the platform admin endpoints while the owner is refused them. Front-end page registration and
 * route discovery keep each other's routes active in either order. A client error report lands in
 * the error_logs table. The collection attribute gives these tests the same ProgramHost fixture as
 * the other job classes, so the owner, business and database are shared.
 */
using System.Net;
using System.Net.Http.Json;

namespace BusinessPlatform.Tests.Api;

/// <summary>The platform operator Aegis seeds, and a hosted service doing its job in the running program.</summary>
[Collection(nameof(ProgramHost))]
public sealed class PlatformJobsTests(ProgramHost host)
{
    /// <summary>
    /// ProgramHost passes this as Aegis:DefaultSuperAdmin:Password and SuperAdminAsync signs in
    /// with it, so the seeded account and the login depend on the same value.
    /// </summary>
    public const string SuperAdminPassword = "Op3rator!Passw0rd#2026";

    [Fact]
    public async Task The_seeded_super_admin_signs_in_and_administers_the_platform_which_an_owner_may_not()
    {
        var admin = await host.SuperAdminAsync();

        await ProgramHost.Json(await admin.GetAsync("api/admin/platform/overview"));
        var users = await ProgramHost.Json(await admin.GetAsync("api/admin/platform/users?search=owner1"));
        // The search is matched against the whole serialized JSON text, so owner1 appearing in any
        // field passes.
        Assert.Contains("owner1", users.ToString());

        Assert.Equal(HttpStatusCode.Forbidden, (await host.Owner.GetAsync("api/admin/platform/overview")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Owner.GetAsync("api/admin/platform/users")).StatusCode);
    }

    [Fact]
    public async Task Registering_the_front_ends_pages_and_syncing_the_routes_leave_each_others_routes_in_force()
    {
        var admin = await host.SuperAdminAsync();
        var pages = new { routes = new[] { new { path = "/jobs/page-one", displayName = "Page one" }, new { path = "/jobs/page-two", displayName = "Page two" } } };

        // Pages, then discovery, then pages again: both orders.
        foreach (var step in new[] { "register-frontend", "sync", "register-frontend" })
        {
            // The same two-page body is sent to both endpoints, so each pass can count the same
            // templates afterwards.
            Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("api/aegis/routes/" + step, pages)).StatusCode);
            // The owner's refusals are checked again after each route change, not once.
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Owner.PutAsJsonAsync("api/admin/platform/signup-policy", new { primary = "phone" })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Owner.GetAsync("api/admin/platform/ip-bans")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Owner.GetAsync("api/admin/platform/audit-retention")).StatusCode);
            var routes = await ProgramHost.Json(await admin.GetAsync("api/aegis/routes"));
            // Exactly two active /jobs/page- templates after every step means no call deactivated
            // or duplicated the routes the other made.
            Assert.Equal(2, routes.EnumerateArray().Count(r => r.GetProperty("template").GetString()!.StartsWith("/jobs/page-") && r.GetProperty("isActive").GetBoolean()));
        }
    }

    [Fact]
    public async Task A_client_error_report_reaches_the_error_log_through_its_writer()
    {
        // The random suffix keeps the count below from matching rows other tests or earlier runs
        // left in the shared database.
        var message = "Checkout crashed " + Guid.NewGuid().ToString("N")[..8];
        var sent = await host.Owner.PostAsJsonAsync("api/telemetry/client-errors", new
        {
            businessId = host.BusinessId,
            items = new[] { new { source = "frontend", level = "error", message, detail = "TypeError\n at pay()", page = "/pos", @event = "pay", release = "1.0" } },
        });
        Assert.Equal(HttpStatusCode.NoContent, sent.StatusCode);

        var sql = $"SELECT count(*) FROM error_logs WHERE \"Message\" = '{message}' AND \"BusinessId\" = '{host.BusinessId}' AND \"Method\" = 'PAGE'";
        // The row may appear after the 204 reply, so it is polled every half second for up to
        // thirty seconds, then the exact count of one is asserted.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (await host.CountAsync(sql) == 0 && DateTime.UtcNow < deadline) await Task.Delay(500);
        Assert.Equal(1, await host.CountAsync(sql));
    }
}
