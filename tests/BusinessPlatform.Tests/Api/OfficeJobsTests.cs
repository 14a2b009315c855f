/*
 * Drives the running program over HTTP as a client would, through the shared ProgramHost fixture.
 * That fixture gives an owner client already scoped to a business by its X-Business-Id header, SQL
 * counts against the database, and captured SMTP and SMS traffic. All tests share one host and
 * database, so each uses its own user names and emails, or a random tag, to keep its records
 * apart. Some checks go around the API on purpose: a direct SQL update followed by starting a
 * hosted service by hand, or polling a log table until a row appears.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BusinessPlatform.Tests.Api;

/// <summary>The office jobs of a business, through the program's endpoints as a client calls them.</summary>
[Collection(nameof(ProgramHost))]
public sealed class OfficeJobsTests(ProgramHost host)
{
    [Fact]
    public async Task The_owner_adds_a_staff_member_who_then_works_in_the_business()
    {
        // A freshly signed-up account that sends the header for a business it doesn't belong to is
        // refused.
        var staff = await ProgramHost.SignUpAsync(host.App, "staff1", "staff1@shop.test");
        staff.DefaultRequestHeaders.Add("X-Business-Id", host.BusinessId.ToString());
        Assert.Equal(HttpStatusCode.Forbidden, (await staff.GetAsync("api/parties")).StatusCode);

        // Manager (2) with dashboard, sales and parties.
        var added = await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/members",
            new { role = 2, permissions = 1 | 2 | 16, email = "staff1@shop.test" }));
        Assert.True(added.GetProperty("ok").GetBoolean());
        Assert.Contains("staff1@shop.test", await host.Owner.GetStringAsync("api/members"));

        // The member's own record says it is not the owner and supplies the id the owner later
        // deletes.
        var me = await ProgramHost.Json(await staff.GetAsync("api/members/me"));
        Assert.False(me.GetProperty("isOwner").GetBoolean());
        await ProgramHost.Json(await staff.PostAsJsonAsync("api/parties", new { name = "Staff Customer", kind = 0, phone = "01711000001" }));
        Assert.Contains("Staff Customer", await staff.GetStringAsync("api/parties"));

        // Removed, the member is shut out again.
        (await host.Owner.DeleteAsync($"api/members/{me.GetProperty("id").GetGuid()}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden, (await staff.GetAsync("api/parties")).StatusCode);

        // Signing up and naming the business is not enough to read its member list.
        var stranger = await ProgramHost.SignUpAsync(host.App, "stranger2", "stranger2@shop.test");
        stranger.DefaultRequestHeaders.Add("X-Business-Id", host.BusinessId.ToString());
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync("api/members")).StatusCode);
    }

    [Fact]
    public async Task At_start_an_account_whose_only_business_was_deleted_loses_the_owner_grant()
    {
        var former = await ProgramHost.SignUpAsync(host.App, "formerowner1", "formerowner1@shop.test");
        (await former.PostAsJsonAsync("api/onboarding/init", new { email = "formerowner1@shop.test", fullName = "Former Owner" })).EnsureSuccessStatusCode();
        var shop = await ProgramHost.Json(await former.PostAsJsonAsync("api/businesses", new { name = "Closed Shop", type = 1 }));
        // Counts the OWNER role grants held by this one account; creating the business produced
        // exactly one.
        const string ownerGrants = "SELECT count(*) FROM aegis.\"UserRoles\" ur JOIN aegis.\"Roles\" r ON r.\"Id\" = ur.\"RoleId\" "
            + "JOIN aegis.\"Users\" u ON u.\"Id\" = ur.\"UserId\" WHERE r.\"NormalizedName\" = 'OWNER' AND u.\"NormalizedUserName\" = 'FORMEROWNER1'";
        Assert.Equal(1, await host.CountAsync(ownerGrants));

        // The business is soft-deleted straight in the database, so only the reconciler can notice
        // that the account no longer owns anything.
        await using (var connection = new Npgsql.NpgsqlConnection(host.ConnectionString))
        {
            await connection.OpenAsync();
            await new Npgsql.NpgsqlCommand("UPDATE businesses SET \"IsDeleted\" = true WHERE \"Id\" = @id", connection)
                { Parameters = { new("id", shop.GetProperty("id").GetGuid()) } }.ExecuteNonQueryAsync();
        }
        // Starts the reconciler as program start would. Single requires exactly one such hosted
        // service to be registered.
        await host.App.Services.GetServices<IHostedService>().OfType<BusinessPlatform.Api.Security.MemberRoleReconciler>().Single().StartAsync(default);

        Assert.Equal(0, await host.CountAsync(ownerGrants));
    }

    [Fact]
    public async Task A_staff_login_refused_for_an_unknown_role_leaves_no_sign_in_behind()
    {
        // An unknown roleName makes the request fail with 400, and no user row exists for the
        // requested login afterwards, so no sign-in account is left behind.
        var refused = await host.Owner.PostAsJsonAsync("api/members",
            new { role = 2, permissions = 1, roleName = "No Such Role", login = "orphan1@shop.test", password = ProgramHost.OwnerPassword });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(0, await host.CountAsync("SELECT count(*) FROM aegis.\"Users\" WHERE \"NormalizedEmail\" = 'ORPHAN1@SHOP.TEST'"));
    }

    [Fact]
    public async Task An_expense_is_recorded_against_a_money_account_and_shows_in_the_cashbook()
    {
        // Uses the first money account the business already has.
        var accounts = await ProgramHost.Json(await host.Owner.GetAsync("api/payments/accounts"));
        var account = accounts.EnumerateArray().First().GetProperty("id").GetGuid();
        var category = await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/cashbook/categories", new { name = "Shop rent", kind = 0 }));
        // Kind 0 is used for the category, the entry and the filters below alike.
        var entry = await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/cashbook/entries", new
        {
            kind = 0, categoryId = category.GetProperty("id").GetGuid(), financialAccountId = account,
            date = DateOnly.FromDateTime(DateTime.UtcNow), amount = 250m, note = "December rent",
            ownerTopUp = new { amount = 250m }, // the new drawer is empty: the owner puts the rent in first
        }));
        Assert.Equal(250m, entry.GetProperty("amount").GetDecimal());

        // The entry appears in the list filtered to kind 0, and the kind-0 total below counts its
        // 250.
        Assert.Contains(entry.GetProperty("id").GetGuid().ToString(), await host.Owner.GetStringAsync("api/cashbook/entries?kind=0"));
        var summary = await ProgramHost.Json(await host.Owner.GetAsync("api/cashbook/entries/summary?kind=0"));
        Assert.Equal(250m, summary.GetProperty("total").GetDecimal());

        // A cancelled expense leaves the totals.
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync($"api/cashbook/entries/{entry.GetProperty("id").GetGuid()}/cancel", new { reason = "typo" }));
        // After cancellation, the kind-0 total drops from 250 to 0.
        summary = await ProgramHost.Json(await host.Owner.GetAsync("api/cashbook/entries/summary?kind=0"));
        Assert.Equal(0m, summary.GetProperty("total").GetDecimal());
    }

    [Fact]
    public async Task An_account_cannot_be_moved_under_its_own_sub_account()
    {
        // Six characters from a new GUID keep account codes unique across runs against the shared
        // database.
        var tag = Guid.NewGuid().ToString("N")[..6];
        async Task<Guid> Add(string code, Guid? parentId) => (await ProgramHost.Json(await host.Owner.PostAsJsonAsync(
            "api/accounting/accounts", new { code = code + tag, name = "Office " + code, type = 0, parentId }))).GetProperty("id").GetGuid();
        var top = await Add("T", null);
        // Builds the chain T, then C under T, then G under C.
        var grandchild = await Add("G", await Add("C", top));

        // Moving T under its own grandchild would form a cycle, and the API answers 400.
        var moved = await host.Owner.PutAsJsonAsync($"api/accounting/accounts/{top}", new { code = "T" + tag, name = "Office T", type = 0, parentId = grandchild });
        Assert.Equal(HttpStatusCode.BadRequest, moved.StatusCode);
    }

    [Fact]
    public async Task A_changed_business_setting_reads_back()
    {
        // Reads the whole settings object, so the PUT sends every field back with only two
        // changed.
        var settings = JsonNode.Parse(await host.Owner.GetStringAsync("api/settings"))!.AsObject();
        var wholesale = settings["enableWholesalePrice"]!.GetValue<bool>();
        // Flipping the current value guarantees a real change, whatever the starting value.
        settings["enableWholesalePrice"] = !wholesale;
        settings["defaultDiscountPercent"] = 2.5m;
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/settings", settings));

        var back = await ProgramHost.Json(await host.Owner.GetAsync("api/settings"));
        Assert.Equal(!wholesale, back.GetProperty("enableWholesalePrice").GetBoolean());
        Assert.Equal(2.5m, back.GetProperty("defaultDiscountPercent").GetDecimal());

        // A 150 percent discount is refused with 400.
        settings["defaultDiscountPercent"] = 150m;
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Owner.PutAsJsonAsync("api/settings", settings)).StatusCode);
    }

    [Fact]
    public async Task Sign_up_mails_a_verification_link_and_texts_a_code_to_the_saved_mobile()
    {
        var owner = await ProgramHost.SignUpAsync(host.App, "smsowner", "smsowner@shop.test");
        (await owner.PostAsJsonAsync("api/onboarding/init", new { email = "smsowner@shop.test", fullName = "Sms Owner", phone = "01722333444" })).EnsureSuccessStatusCode();
        await host.Smtp.Messages.WaitForAsync(m => m.Recipients.Contains("smsowner@shop.test"), TimeSpan.FromSeconds(30));
        // The mail log keeps the account mail's row, without its subject.
        for (var i = 0; i < 50 && await host.CountAsync("SELECT count(*) FROM email_logs WHERE \"ToAddress\" = 'smsowner@shop.test' AND \"Subject\" = ''") == 0; i++)
            await Task.Delay(200);
        Assert.Equal(1, await host.CountAsync("SELECT count(*) FROM email_logs WHERE \"ToAddress\" = 'smsowner@shop.test' AND \"Subject\" = ''"));

        await ProgramHost.Json(await owner.PostAsJsonAsync("api/onboarding/verification/code", new { channel = 0 }));
        // Matches on the trailing digits, so any prefix added to the saved number doesn't matter.
        var sms = await host.Sms.Messages.WaitForAsync(m => m.To.EndsWith("1722333444"), TimeSpan.FromSeconds(30));
        Assert.Matches(@"^\d{6} is your verification code", sms.Message);
    }
}
