/*
 * Drives the running program through the owner's HTTP calls and checks reports against the
 * postings that fed them: party balances and statements, recurring cashbook rows, EMI settings,
 * purchase returns, bank and VAT reports, the branch profit plan and peak hours. Every test shares
 * the ProgramHost collection and its owner login, so figures are read as before-and-after
 * differences or for rows the test itself created. Tests that post cashbook entries cancel them at
 * the end. The private helpers at the bottom wrap purchase posting, entry cancellation, the summed
 * stock value and a control account's ledger closing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using BusinessPlatform.Domain.Enums;
using static BusinessPlatform.Tests.Api.OwnerCalls;

namespace BusinessPlatform.Tests.Api;

/// <summary>Party figures, recurring expenses, EMI plans, purchase returns, account statements and the profit plan.</summary>
[Collection(nameof(ProgramHost))]
public sealed class ReportsAndMoneyJobsTests(ProgramHost host)
{
    private readonly OwnerCalls owner = new(host);

    [Fact]
    public async Task The_party_overview_and_statement_agree_with_the_balance_after_waivers_and_adjustments()
    {
        var (product, unit) = await owner.ProductAsync("Flour");
        var vendor = await owner.PartyAsync("Flour Mill", kind: 1);
        // Stocking 10 at 50 from the vendor leaves the shop owing it 500, which shows later as a
        // negative balance.
        await BuyAsync(vendor, product, unit, 10, 50);
        var customer = await owner.PartyAsync("Hasan Store", kind: 0);
        // A credit sale (saleType 1) of 3 at 100 puts 300 on the customer's balance with no
        // payment taken.
        await owner.PostAsync("api/sales/invoices", new
        {
            partyId = customer, date = Today, saleType = 1,
            lines = new[] { new { productId = product, unitId = unit, batchNo = "", qty = 3m, rate = 100m } },
        });
        // Customer balance: 300 from the sale, less the 25 waiver, plus the 200 increase gives
        // 475.
        await owner.PostAsync($"api/parties/{customer}/waive", new { amount = 25m, reason = 0, date = Today });
        await owner.PostAsync($"api/parties/{customer}/adjust-balance", new { amount = 200m, increase = true, date = Today });
        // Vendor balance starts at -500; the waiver of 10 moves it toward zero to -490, and the
        // decrease of 20 takes it to -510.
        await owner.PostAsync($"api/parties/{vendor}/waive", new { amount = 10m, reason = 0, date = Today });
        await owner.PostAsync($"api/parties/{vendor}/adjust-balance", new { amount = 20m, increase = false, date = Today });

        // salesTotal stays at the invoiced 300 and the waiver is reported on its own, while
        // currentBalance reflects the sale, the waiver and the adjustment together.
        var totals = (await owner.GetAsync($"api/parties/{customer}/overview")).GetProperty("totals");
        Assert.Equal(300m, totals.GetProperty("salesTotal").GetDecimal());
        Assert.Equal(1, totals.GetProperty("invoiceCount").GetInt32());
        Assert.Equal(25m, totals.GetProperty("waived").GetDecimal());
        Assert.Equal(475m, totals.GetProperty("currentBalance").GetDecimal());
        // The statement's closingBalance must agree with the overview and the balance call for
        // each party.
        Assert.Equal(475m, (await owner.GetAsync($"api/reports/party-statement?partyId={customer}")).GetProperty("closingBalance").GetDecimal());
        Assert.Equal(-510m, await owner.BalanceAsync(vendor));
        Assert.Equal(-510m, (await owner.GetAsync($"api/reports/party-statement?partyId={vendor}")).GetProperty("closingBalance").GetDecimal());
    }

    [Fact]
    public async Task The_recurring_expense_list_keeps_to_the_business_and_its_undeleted_rows()
    {
        var category = (await owner.PostAsync("api/cashbook/categories", new { name = "Rent " + Tag(), kind = 0 })).GetProperty("id").GetGuid();
        var account = (await owner.GetAsync("api/payments/accounts")).EnumerateArray().First().GetProperty("id").GetGuid();
        // startMonth takes the yyyy-MM form of the current UTC month.
        var month = DateTime.UtcNow.ToString("yyyy-MM");
        // Both rows are identical apart from the name, so only the delete separates them in the
        // list.
        object Row(string name) => new { name, categoryId = category, financialAccountId = account, amount = 900m, dayOfMonth = 5, startMonth = month, autoPost = false };
        var kept = (await owner.PostAsync("api/cashbook/recurring", Row("Shop rent " + Tag()))).GetProperty("id").GetGuid();
        var gone = (await owner.PostAsync("api/cashbook/recurring", Row("Old godown " + Tag()))).GetProperty("id").GetGuid();
        (await host.Owner.DeleteAsync($"api/cashbook/recurring/{gone}")).EnsureSuccessStatusCode();

        // The list is checked as raw text for each id string.
        var list = await host.Owner.GetStringAsync("api/cashbook/recurring");
        Assert.Contains(kept.ToString(), list);
        Assert.DoesNotContain(gone.ToString(), list);

        // A second owner with a business of its own, selected through the X-Business-Id header,
        // must not see the first business's row.
        var other = await ProgramHost.SignUpAsync(host.App, "recurringowner", "recurringowner@shop.test");
        (await other.PostAsJsonAsync("api/onboarding/init", new { email = "recurringowner@shop.test", fullName = "Other Owner" })).EnsureSuccessStatusCode();
        var business = await ProgramHost.Json(await other.PostAsJsonAsync("api/businesses", new { name = "Other Shop", type = 1 }));
        other.DefaultRequestHeaders.Add("X-Business-Id", business.GetProperty("id").GetGuid().ToString());
        Assert.DoesNotContain(kept.ToString(), await other.GetStringAsync("api/cashbook/recurring"));
    }

    [Fact]
    public async Task Emi_plans_are_read_back_and_the_settings_save_again()
    {
        // Settings are edited as a mutable JsonObject, so only emiPlans changes and every other
        // field goes back as read.
        var settings = JsonNode.Parse(await host.Owner.GetStringAsync("api/settings"))!.AsObject();
        settings["emiPlans"] = JsonNode.Parse("""[{"months":3,"markupPercent":0},{"months":6,"markupPercent":5},{"months":12,"markupPercent":10}]""");
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/settings", settings));

        var back = JsonNode.Parse(await host.Owner.GetStringAsync("api/settings"))!.AsObject();
        // Plans must come back in the order sent, each compared as a (months, markupPercent) pair.
        Assert.Equal([(3, 0m), (6, 5m), (12, 10m)], back["emiPlans"]!.AsArray()
            .Select(p => (p!["months"]!.GetValue<int>(), p["markupPercent"]!.GetValue<decimal>())).ToList());
        // Putting the read-back object again, unchanged, checks that the shape the GET returns is
        // accepted by the PUT.
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/settings", back));
    }

    [Fact]
    public async Task A_purchase_return_takes_inventory_off_the_ledger_at_the_cost_the_stock_left_at_and_leaves_cash_alone()
    {
        var (product, unit) = await owner.ProductAsync("Ghee");
        var vendor = await owner.PartyAsync("Ghee Supplier", kind: 1);
        await BuyAsync(vendor, product, unit, 10, 50);
        await BuyAsync(vendor, product, unit, 10, 60);
        // Other tests post to the same ledger and stock, so the difference between the inventory
        // control balance and the summed stock value is kept as a baseline instead of either
        // figure alone.
        var gap = await LedgerAsync(ControlAccountType.Inventory) - await StockValueAsync();
        // Cash and bank is recorded so the return can be shown to leave it untouched.
        var cash = await LedgerAsync(ControlAccountType.CashAndBank);

        // Returns 2 of the 20 on hand at rate 60.
        await owner.PostAsync("api/purchases/returns", new
        {
            partyId = vendor, date = Today,
            lines = new[] { new { productId = product, unitId = unit, batchNo = "", qty = 2m, rate = 60m } },
        });
        // On-hand quantity for this product, summed across its stock-summary rows, drops from 20
        // to 18.
        Assert.Equal(18m, (await owner.GetAsync("api/reports/stock-summary")).EnumerateArray()
            .Where(r => r.GetProperty("productId").GetGuid() == product).Sum(r => r.GetProperty("qtyOnHand").GetDecimal()));
        // An unchanged gap, to 2 decimal places, means the inventory account fell by exactly the
        // value the stock summary took off for the 2 units.
        Assert.Equal(gap, await LedgerAsync(ControlAccountType.Inventory) - await StockValueAsync(), 2);
        Assert.Equal(cash, await LedgerAsync(ControlAccountType.CashAndBank));
    }

    [Fact]
    public async Task A_bank_statement_counts_a_journalled_opening_balance_once()
    {
        // The new account starts with an opening balance of 100,000.
        var bank = (await owner.PostAsync("api/payments/accounts", new
        {
            name = "City Bank " + Tag(), type = 1, accountNumber = "0011" + Tag(), openingBalance = 100_000m, isDefault = false,
        })).GetProperty("id").GetGuid();
        var category = (await owner.PostAsync("api/cashbook/categories", new { name = "Supplies " + Tag(), kind = 0 })).GetProperty("id").GetGuid();
        // A kind 0 entry of 22,600 paid from that account.
        var entry = await owner.PostAsync("api/cashbook/entries", new { kind = 0, categoryId = category, financialAccountId = bank, date = Today, amount = 22_600m });

        var statement = await owner.GetAsync($"api/reports/bank-statement?accountId={bank}");
        // 100,000 less 22,600; a statement that counted the opening balance twice would show
        // 177,400.
        Assert.Equal(77_400m, statement.GetProperty("closing").GetDecimal());
        await CancelAsync(entry); // the cashbook's totals stay as the other tests expect
    }

    [Fact]
    public async Task The_vat_return_files_a_taxed_income_entry_under_its_tax_rate()
    {
        // A kind 1 category and entry, which the VAT return lists under output tax.
        var category = (await owner.PostAsync("api/cashbook/categories", new { name = "Repairs " + Tag(), kind = 1 })).GetProperty("id").GetGuid();
        var entry = await owner.PostAsync("api/cashbook/entries", new
        {
            kind = 1, categoryId = category, financialAccountId = await owner.CashAccountAsync(), date = Today, amount = 1000m, taxAmount = 37m,
        });
        // The row is picked by its rate: 37 tax on 1,000 taxable is 3.7 percent.
        var row = (await owner.GetAsync($"api/reports/vat-return?from={Today}&to={Today}")).GetProperty("outputByRate").EnumerateArray()
            .Single(r => r.GetProperty("rate").GetDecimal() == 3.7m);
        Assert.Equal((1000m, 37m), (row.GetProperty("taxableValue").GetDecimal(), row.GetProperty("taxAmount").GetDecimal()));
        await CancelAsync(entry);
    }

    [Fact]
    public async Task The_profit_plan_branch_row_counts_entries_with_no_branch_under_the_default_branch()
    {
        var month = DateTime.UtcNow.ToString("yyyy-MM");
        // The default branch is the single branch flagged isDefault; Single fails the test if
        // there is none or more than one.
        var home = (await owner.GetAsync("api/branches")).EnumerateArray().Single(b => b.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        // Reads the default branch's netProfit from the current month's profit plan.
        async Task<decimal> DefaultBranchNetAsync() => (await owner.GetAsync($"api/profit-plan/{month}")).GetProperty("branches").EnumerateArray()
            .Single(b => b.GetProperty("branchId").GetGuid() == home).GetProperty("netProfit").GetDecimal();
        var before = await DefaultBranchNetAsync();

        var category = (await owner.PostAsync("api/cashbook/categories", new { name = "Godown rent " + Tag(), kind = 0 })).GetProperty("id").GetGuid();
        var cash = await owner.CashAccountAsync();
        // The entry names no branch: a 150 expense with an owner top-up of the same amount.
        var entry = await owner.PostAsync("api/cashbook/entries", new
        {
            kind = 0, categoryId = category, financialAccountId = cash, date = Today, amount = 150m, ownerTopUp = new { amount = 150m },
        });
        // Net profit falls by the full 150, so the unbranched expense landed on the default
        // branch's row.
        Assert.Equal(before - 150m, await DefaultBranchNetAsync());
        await CancelAsync(entry);
    }

    [Fact]
    public async Task Peak_hours_names_the_busiest_hour_and_the_busiest_weekday_each_in_its_place()
    {
        var (product, unit) = await owner.ProductAsync("Tea");
        await BuyAsync(await owner.PartyAsync("Tea Garden", kind: 1), product, unit, 10, 20);
        var customer = await owner.PartyAsync("Tea Stall", kind: 0);
        // Quantities 1, 3 and 1 at 100 make bills of 100, 300 and 100; with one bill per hour, the
        // 300 bill is what makes 10 the busiest hour instead of a three-way tie.
        foreach (var (qty, utcTime) in new[] { (1m, "2001-01-01 03:00"), (3m, "2001-01-01 04:00"), (1m, "2000-12-31 23:33") })
        {
            var bill = await owner.PostAsync("api/sales/invoices", new
            {
                partyId = customer, date = Today, saleType = 1,
                lines = new[] { new { productId = product, unitId = unit, batchNo = "", qty, rate = 100m } },
            });
            // Monday 1 January 2001, at 09:00, 10:00 and (after local midnight) 05:33 on the business's Dhaka clock.
            await host.CountAsync($"WITH moved AS (UPDATE sales_invoices SET \"Date\" = '2001-01-01', \"CreatedAtUtc\" = '{utcTime}+00' " +
                $"WHERE \"Id\" = '{bill.GetProperty("id").GetGuid()}' RETURNING 1) SELECT count(*) FROM moved");
        }

        var report = await owner.GetAsync("api/reports/peak-hours?from=2001-01-01&to=2001-01-01");
        Assert.Equal(10, report.GetProperty("busiestHour").GetInt32());
        // Weekday 1 is the Monday the bills were moved to.
        Assert.Equal(1, report.GetProperty("busiestWeekday").GetInt32());
        // Cells come back ordered by weekday, then hour; the 23:33 UTC bill sits at Monday 05:00
        // and not on Sunday, so hours are bucketed on the local clock.
        Assert.Equal(new[] { (1, 5), (1, 9), (1, 10) }, report.GetProperty("cells").EnumerateArray()
            .Select(c => (c.GetProperty("weekday").GetInt32(), c.GetProperty("hour").GetInt32())));
    }

    /// <summary>
    /// Cancels a cashbook entry by its id with a fixed reason; tests that post entries call it
    /// last.
    /// </summary>
    private Task<JsonElement> CancelAsync(JsonElement entry) =>
        owner.PostAsync($"api/cashbook/entries/{entry.GetProperty("id").GetGuid()}/cancel", new { reason = "test done" });

    /// <summary>
    /// Posts a one-line purchase of qty at rate, dated today, with no batch number on the line.
    /// </summary>
    private Task<JsonElement> BuyAsync(Guid partyId, Guid productId, Guid unitId, decimal qty, decimal rate) =>
        owner.PostAsync("api/purchases", new { partyId, date = Today, purchaseType = 1, lines = new[] { new { productId, unitId, qty, rate } } });

    /// <summary>
    /// Sums stockValue over every stock-summary row, so the figure covers the whole business, not
    /// one product.
    /// </summary>
    private async Task<decimal> StockValueAsync() =>
        (await owner.GetAsync("api/reports/stock-summary")).EnumerateArray().Sum(r => r.GetProperty("stockValue").GetDecimal());

    /// <summary>
    /// Returns the general-ledger closing of the one account whose controlType matches, and Single
    /// throws if none or several do. Starting from 2000-01-01 takes in every posting, including
    /// bills moved back to 2001.
    /// </summary>
    private async Task<decimal> LedgerAsync(ControlAccountType control)
    {
        var account = (await owner.GetAsync("api/accounting/accounts")).EnumerateArray()
            .Single(a => a.GetProperty("controlType").GetInt32() == (int)control).GetProperty("id").GetGuid();
        return (await owner.GetAsync($"api/reports/general-ledger?accountId={account}&from=2000-01-01")).GetProperty("closing").GetDecimal();
    }
}
