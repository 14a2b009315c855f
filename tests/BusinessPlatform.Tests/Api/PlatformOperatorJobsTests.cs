/*
 * Drives the platform operator's outreach mail, manual SMS credit top-ups, marketing cap setting
 * and hardware store over HTTP as the seeded super admin. Results are checked through the SMTP
 * server's mailbox and SQL counts on the shared database. Outreach rows are read by status number:
 * 2 once a mail went out, 3 once a send is settled as failed. The lifecycle service and dispatcher
 * are resolved from a fresh DI scope and run directly. Settings a test changes are restored in
 * finally blocks because the host is shared with the other job classes.
 */
using System.Net.Http.Json;
using BusinessPlatform.Application.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Tests.Api;

/// <summary>The platform operator's outreach, SMS top-ups and hardware store, through the running program.</summary>
[Collection(nameof(ProgramHost))]
public sealed class PlatformOperatorJobsTests(ProgramHost host)
{
    [Fact]
    public async Task Outreach_to_one_account_to_a_segment_without_a_message_and_from_a_lifecycle_round_is_kept()
    {
        var admin = await host.SuperAdminAsync();
        // Three fresh owners, each with a business and no products, one per outreach path. The
        // order matters: group is created last, so it is the newest owner the limit-1 no_products
        // segment picks.
        var due = await NewOwnerAsync("reach23c");
        var one = await NewOwnerAsync("reach23a");
        var group = await NewOwnerAsync("reach23b");

        // One account: the mail goes out once and its row is kept.
        var sent = await ProgramHost.Json(await admin.PostAsJsonAsync("api/admin/platform/outreach/send",
            new { templateKey = "OutreachCustom", userId = one, subject = "A word from us", message = "Thank you for joining." }));
        // sent counts mails delivered by this call; one user id gives exactly one.
        Assert.Equal(1, sent.GetProperty("sent").GetInt32());
        Assert.Single(host.Smtp.Messages.All, m => m.Recipients.Contains("reach23a@shop.test") && m.Subject.Contains("A word from us"));
        // The kept row for that recipient must carry status 2.
        Assert.Equal(1, await host.CountAsync($"SELECT count(*) FROM outreach_messages WHERE \"RecipientUserId\" = '{one}' AND \"Status\" = 2"));

        // A lifecycle round: an account signed up seven hours ago with a business is due its welcome.
        Assert.Equal(1, await host.CountAsync($"WITH aged AS (UPDATE account_profiles SET \"CreatedAtUtc\" = now() - interval '7 hours' WHERE \"UserId\" = '{due}' RETURNING 1) SELECT count(*) FROM aged"));
        // Lifecycle mail is switched on only around the direct run and switched off in finally, so
        // a failing assert does not leave the shared host sending welcomes.
        await ProgramHost.Json(await admin.PutAsJsonAsync("api/admin/platform/outreach/automation", new { lifecycleEmail = true }));
        try
        {
            using var scope = host.App.Services.CreateScope();
            // Any positive count passes, since other accounts in the shared database may be due at
            // the same time.
            Assert.True(await scope.ServiceProvider.GetRequiredService<IPlatformOutreachService>().RunLifecycleAsync(default) > 0);
        }
        finally
        {
            await ProgramHost.Json(await admin.PutAsJsonAsync("api/admin/platform/outreach/automation", new { lifecycleEmail = false }));
        }
        // Exactly one auto:welcome row for the aged owner.
        Assert.Equal(1, await host.CountAsync($"SELECT count(*) FROM outreach_messages WHERE \"RecipientUserId\" = '{due}' AND \"Segment\" = 'auto:welcome'"));

        // A segment without a message: queued for the newest owner without products, then sent by the dispatcher
        // (a row is marked sent once the mail server took it).
        var queued = await ProgramHost.Json(await admin.PostAsJsonAsync("api/admin/platform/outreach/send",
            new { templateKey = "OutreachAddProducts", segment = "no_products", limit = 1 }));
        // The segment send only creates rows; the DrainAsync call below, with a batch of 100, is
        // what delivers them.
        Assert.Equal(1, queued.GetProperty("queued").GetInt32());
        using (var scope = host.App.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IOutreachDispatcher>().DrainAsync(100, default);
        // Status 2 for group confirms the newest owner was picked and the mail server took the
        // message.
        Assert.Equal(1, await host.CountAsync($"SELECT count(*) FROM outreach_messages WHERE \"RecipientUserId\" = '{group}' AND \"Segment\" = 'no_products' AND \"Status\" = 2"));

        // A send whose worker died on its last attempt is settled as failed, not left sending.
        Assert.Equal(1, await host.CountAsync($"WITH died AS (UPDATE outreach_messages SET \"Status\" = 1, \"Attempts\" = 3, \"UpdatedAtUtc\" = now() - interval '1 hour' WHERE \"RecipientUserId\" = '{group}' AND \"Segment\" = 'no_products' RETURNING 1) SELECT count(*) FROM died"));
        using (var scope = host.App.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IOutreachDispatcher>().DrainAsync(100, default);
        // After a second drain the row is status 3, failed, instead of staying at 1.
        Assert.Equal(1, await host.CountAsync($"SELECT count(*) FROM outreach_messages WHERE \"RecipientUserId\" = '{group}' AND \"Segment\" = 'no_products' AND \"Status\" = 3"));
    }

    [Fact]
    public async Task A_manual_sms_top_up_without_a_sender_number_adds_the_credits()
    {
        var admin = await host.SuperAdminAsync();
        // The owner's Aegis user id is the accountId the credits go to.
        var owner = (await ProgramHost.Json(await host.Owner.GetAsync("api/aegis/auth/me"))).GetProperty("id").GetGuid();
        // Reading the balance before and after keeps the check independent of earlier tests: 40
        // before must give 270 after.
        var before = (await ProgramHost.Json(await host.Owner.GetAsync("api/sms/balance"))).GetProperty("balance").GetInt32();

        await ProgramHost.Json(await admin.PostAsJsonAsync("api/admin/sms/topups/manual",
            new { requestId = Guid.NewGuid(), accountId = owner, credits = 230, method = "cash" }));

        var after = (await ProgramHost.Json(await host.Owner.GetAsync("api/sms/balance"))).GetProperty("balance").GetInt32();
        Assert.Equal(before + 230, after);
    }

    [Fact]
    public async Task The_daily_marketing_cap_reads_back_as_saved()
    {
        var admin = await host.SuperAdminAsync();
        try
        {
            await ProgramHost.Json(await admin.PutAsJsonAsync("api/admin/platform/outreach/automation", new { marketingDailyCap = 5 }));
            var read = await ProgramHost.Json(await admin.GetAsync("api/admin/platform/outreach/automation"));
            // The saved cap is read back under switches.
            Assert.Equal(5, read.GetProperty("switches").GetProperty("marketingDailyCap").GetInt32());
        }
        finally
        {
            // Sets the cap back to 1 whether or not the assert passed.
            await ProgramHost.Json(await admin.PutAsJsonAsync("api/admin/platform/outreach/automation", new { marketingDailyCap = 1 }));
        }
    }

    [Fact]
    public async Task A_hardware_order_takes_its_stock_once_and_gives_it_back_when_cancelled_or_rejected()
    {
        var admin = await host.SuperAdminAsync();
        var name = "Scanner " + Guid.NewGuid().ToString("N")[..8];
        // The product starts with 8 in stock and a unique name.
        var product = await ProgramHost.Json(await admin.PostAsJsonAsync("api/admin/billing/hardware/products", new
        {
            kind = "scanner", name, nameBn = name, slug = name.ToLowerInvariant().Replace(' ', '-'), description = "USB barcode scanner",
            descriptionBn = "USB barcode scanner", images = Array.Empty<string>(), price = 2500m, listPrice = 0m,
            warranty = "1 year", warrantyBn = "1 year", specs = "USB", advanceAmount = 0m,
            isActive = true, isPublic = true, sortOrder = 0, stockOnHand = 8, costPrice = 1800m,
        }));
        var productId = product.GetProperty("id").GetGuid();
        // A client with no token: orders are placed as an anonymous shopper.
        var shop = host.App.CreateClient();
        async Task<Guid> Order() => (await ProgramHost.Json(await shop.PostAsJsonAsync("api/hardware/orders", new
        {
            lines = new[] { new { kind = "product", id = productId, quantity = 1 } },
            customerName = "Karim", customerPhone = "01711000023", address = "House 23, Road 4", district = "Dhaka",
            deliveryZone = "dhaka", paymentOption = "cod",
        }))).GetProperty("id").GetGuid();
        // Searches by the unique name; items[0] relies on the random suffix making it the only
        // match.
        async Task<int> Stock() => (await ProgramHost.Json(await admin.GetAsync($"api/admin/billing/hardware/products?search={Uri.EscapeDataString(name)}")))
            .GetProperty("items")[0].GetProperty("stockOnHand").GetInt32();
        Task<HttpResponseMessage> Close(Guid id, string how) =>
            admin.PostAsJsonAsync($"api/admin/billing/hardware/orders/{id}/{how}", new { reason = "Customer changed their mind" });

        // Placing an order takes one: 8 becomes 7.
        var confirmed = await Order();
        Assert.Equal(7, await Stock());
        await ProgramHost.Json(await admin.PostAsync($"api/admin/billing/hardware/orders/{confirmed}/confirm", null));
        // Confirming takes nothing more, so stock stays at 7.
        Assert.Equal(7, await Stock());
        await ProgramHost.Json(await Close(confirmed, "cancel"));
        // Cancelling the confirmed order returns its unit: 7 becomes 8.
        Assert.Equal(8, await Stock());

        // An unconfirmed order placed and cancelled goes 8 to 7 and back, so stock reads 8.
        await ProgramHost.Json(await Close(await Order(), "cancel"));
        Assert.Equal(8, await Stock());
        // The same holds for a rejected order.
        await ProgramHost.Json(await Close(await Order(), "reject"));
        Assert.Equal(8, await Stock());
    }

    /// <summary>A new owner with a business of their own and no products; returns the user id.</summary>
    private async Task<Guid> NewOwnerAsync(string userName)
    {
        var email = userName + "@shop.test";
        // Every account made this way gets the shared owner password.
        var client = await ProgramHost.SignUpAsync(host.App, userName, email);
        (await client.PostAsJsonAsync("api/onboarding/init", new { email, fullName = userName })).EnsureSuccessStatusCode();
        await ProgramHost.Json(await client.PostAsJsonAsync("api/businesses", new { name = userName + " Shop", type = 1 }));
        // The id from auth/me is the one outreach rows store as RecipientUserId.
        return (await ProgramHost.Json(await client.GetAsync("api/aegis/auth/me"))).GetProperty("id").GetGuid();
    }
}
