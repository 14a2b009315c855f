/*
 * Drives the owner-approval flow through the running program. The owner enables one approval
 * group, a staff member with limited permissions asks for a gated action and gets 409 Conflict
 * with an approval id, and the owner's inbox shows the pending row with its group and amount. In
 * the first test the owner approves, and the held balance adjustment then takes effect. Both tests
 * share the ProgramHost collection's owner and business, so each one resets the enabled groups to
 * empty at its end.
 */
using System.Net;
using System.Net.Http.Json;
using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Domain.Approvals;

namespace BusinessPlatform.Tests.Api;

/// <summary>The owner-approval flow: a staff member's gated action waits until the owner approves it.</summary>
[Collection(nameof(ProgramHost))]
public sealed class ApprovalJobsTests(ProgramHost host)
{
    [Fact]
    public async Task A_staff_balance_adjustment_waits_for_the_owner_and_runs_once_approved()
    {
        var group = ApprovalKind.PartyBalanceAdjustment.GroupName();
        // Enabling only this group is what makes the staff request below wait instead of running.
        var policy = await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/approvals/policy", new { enabled = new[] { group } }));
        Assert.Contains(group, policy.GetProperty("enabled").EnumerateArray().Select(e => e.GetString()));

        var staff = await ProgramHost.SignUpAsync(host.App, "approvalstaff", "approvalstaff@shop.test");
        // This header scopes the staff member's requests to the owner's business.
        staff.DefaultRequestHeaders.Add("X-Business-Id", host.BusinessId.ToString());
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/members",
            new { role = 2, permissions = 1 | 2 | 16, email = "approvalstaff@shop.test" })); // Manager: no Approval.Decide
        var party = (await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/parties", new { name = "Karim Store", kind = 0, phone = "01711000077" })))
            .GetProperty("id").GetGuid();

        // The staff member asks for a 500 increase; the gate answers 409 Conflict instead of
        // applying it.
        var asked = await staff.PostAsJsonAsync($"api/parties/{party}/adjust-balance",
            new { amount = 500m, increase = true, date = DateOnly.FromDateTime(DateTime.UtcNow), remarks = "old khata" });
        Assert.Equal(HttpStatusCode.Conflict, asked.StatusCode);
        // The 409 body carries the id of the approval that holds the request.
        var approvalId = (await asked.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("approvalId").GetGuid();
        // The party balance is still 0 while the request waits.
        Assert.Equal(0m, (await ProgramHost.Json(await host.Owner.GetAsync($"api/parties/{party}"))).GetProperty("balance").GetDecimal());

        var inbox = await ProgramHost.Json(await host.Owner.GetAsync("api/approvals"));
        // The pending request is found in the inbox by its id and carries its group and the 500
        // asked for.
        var row = inbox.GetProperty("items").EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == approvalId);
        Assert.Equal(group, row.GetProperty("group").GetString());
        Assert.Equal(500m, row.GetProperty("amount").GetDecimal());

        (await host.Owner.PostAsJsonAsync($"api/approvals/{approvalId}/approve", new { note = "ok" })).EnsureSuccessStatusCode();
        // Approving runs the held adjustment, so the balance is now 500.
        Assert.Equal(500m, (await ProgramHost.Json(await host.Owner.GetAsync($"api/parties/{party}"))).GetProperty("balance").GetDecimal());
        // The decided list holds the request, marked Approved.
        var decided = await host.Owner.GetStringAsync("api/approvals?status=decided");
        Assert.Contains(approvalId.ToString(), decided);
        Assert.Contains("Approved", decided);

        // Switching the group off again keeps later tests on the shared host ungated.
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/approvals/policy", new { enabled = Array.Empty<string>() }));
    }

    [Fact]
    public async Task A_staff_payment_correction_waits_for_the_owner_at_the_larger_requested_amount()
    {
        var group = ApprovalKind.PaymentCorrection.GroupName();
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/approvals/policy", new { enabled = new[] { group } }));
        var staff = await ProgramHost.SignUpAsync(host.App, "correctstaff", "correctstaff@shop.test");
        staff.DefaultRequestHeaders.Add("X-Business-Id", host.BusinessId.ToString());
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/members",
            new { role = 2, permissions = 1 | 2 | 16 | 32, email = "correctstaff@shop.test" })); // Manager with payments
        var owner = new OwnerCalls(host);
        var account = await owner.CashAccountAsync();
        var party = await owner.PartyAsync("Rafiq Store");
        // The owner records a 1,200 payment that the staff member then tries to correct to 1,500.
        var paid = await owner.PostAsync("api/payments", new { direction = 0, financialAccountId = account, method = 0, date = OwnerCalls.Today, amount = 1200m, partyId = party });

        var asked = await staff.PostAsJsonAsync($"api/payments/{paid.GetProperty("id").GetGuid()}/correct", new
        {
            payment = new { direction = 0, financialAccountId = account, method = 0, date = OwnerCalls.Today, amount = 1500m, partyId = party, clientRef = Guid.NewGuid() },
            reason = "typed short",
        });
        Assert.Equal(HttpStatusCode.Conflict, asked.StatusCode);
        var approvalId = (await asked.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("approvalId").GetGuid();
        var inbox = await ProgramHost.Json(await host.Owner.GetAsync("api/approvals"));
        var row = inbox.GetProperty("items").EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == approvalId);
        // The inbox amount is 1,500, the larger of the original 1,200 and the corrected amount.
        Assert.Equal(1500m, row.GetProperty("amount").GetDecimal());

        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/approvals/policy", new { enabled = Array.Empty<string>() }));
    }
}
