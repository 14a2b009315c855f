/*
 * Exercises gold bills, service sales, prepaid packs and the paged production and serial lists
 * through the owner's API. GoldItemAsync sets the day's karat rate, makes a gold item with a fixed
 * making charge and stocks 2 vori of it; the gold tests then bill it with or without old gold
 * taken in. LedgerAsync sums the party's journal lines on a control account straight from the
 * database, so the tests check the books as well as the balances the API reports. The settings
 * change for production is undone in a finally block, because the host is shared by the
 * collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using BusinessPlatform.Domain.Enums;
using static BusinessPlatform.Tests.Api.OwnerCalls;

namespace BusinessPlatform.Tests.Api;

/// <summary>Gold bills, service sales, prepaid packs and the production and serial lists, through the program's endpoints.</summary>
[Collection(nameof(ProgramHost))]
public sealed class JewelleryAndServiceJobsTests(ProgramHost host)
{
    private readonly OwnerCalls owner = new(host);

    [Fact]
    public async Task A_gold_bill_that_takes_old_gold_sets_it_off_in_the_ledger_and_cancels_whole()
    {
        var (day, gold, vori) = await GoldItemAsync("22K");
        var customer = await owner.PartyAsync("Gold buyer", kind: 0);
        var bill = await owner.PostAsync("api/jewellery/bills", new
        {
            sale = new { partyId = customer, date = day, saleType = 1, lines = new[] { new { productId = gold, unitId = vori, batchNo = "", qty = 1m, rate = 105000m } } },
            oldGold = new[] { new { karat = "22K", weightRoti = 48m, cutPercent = 0m } },
            clientRef = Guid.NewGuid(),
        });
        // 45,000 is 48 roti of old gold valued at the 90,000 buy rate per vori, which makes 48
        // roti half a vori, as the report test also shows.
        Assert.Equal(45000m, bill.GetProperty("oldGoldSetAgainstBill").GetDecimal());
        var invoiceId = bill.GetProperty("sale").GetProperty("id").GetGuid();

        // What the customer owes for the bill and what the shop owes for the gold are set off.
        Assert.Equal(60000, await LedgerAsync(customer, ControlAccountType.AccountsReceivable));
        Assert.Equal(0, await LedgerAsync(customer, ControlAccountType.AccountsPayable));
        Assert.Equal(60000m, await owner.BalanceAsync(customer));

        // The cancel goes through host.Owner directly so a failure's body shows in the assertion
        // message.
        var cancel = await host.Owner.PostAsJsonAsync($"api/jewellery/bills/{invoiceId}/cancel", new { reason = "keyed twice" });
        Assert.True(cancel.IsSuccessStatusCode, await cancel.Content.ReadAsStringAsync());
        // Cancelling whole puts the vori back to the 2 in stock and clears the balance and both
        // ledger sides.
        Assert.Equal(2m, await owner.StockAsync(gold));
        Assert.Equal(0m, await owner.BalanceAsync(customer));
        Assert.Equal(0, await LedgerAsync(customer, ControlAccountType.AccountsReceivable));
        Assert.Equal(0, await LedgerAsync(customer, ControlAccountType.AccountsPayable));
    }

    [Fact]
    public async Task A_gold_bill_that_takes_old_gold_saves_for_a_customer_who_owes_on_another_bill()
    {
        var (day, gold, vori) = await GoldItemAsync("18K");
        var customer = await owner.PartyAsync("Owing gold buyer", kind: 0);
        var (ring, ringUnit) = await owner.ProductAsync("Silver ring");
        // An earlier 340 sale leaves the customer owing before the gold bill.
        await owner.BuyAsync(ring, ringUnit, 1, 200);
        await SellAsync(customer, new { productId = ring, unitId = ringUnit, batchNo = "", qty = 1m, rate = 340m });

        await owner.PostAsync("api/jewellery/bills", new
        {
            sale = new { partyId = customer, date = day, saleType = 1, lines = new[] { new { productId = gold, unitId = vori, batchNo = "", qty = 1m, rate = 105000m } } },
            oldGold = new[] { new { karat = "18K", weightRoti = 48m, cutPercent = 0m } },
            clientRef = Guid.NewGuid(),
        });
        // Stock drops from 2 to 1, and the balance is the earlier 340 plus this bill's 60,000
        // after the 45,000 set-off.
        Assert.Equal(1m, await owner.StockAsync(gold));
        Assert.Equal(340m + 60000m, await owner.BalanceAsync(customer));
    }

    [Fact]
    public async Task The_gold_report_lists_the_gold_a_bill_sold()
    {
        var (day, gold, vori) = await GoldItemAsync("21K");
        var customer = await owner.PartyAsync("Gold report buyer", kind: 0);
        await owner.PostAsync("api/jewellery/bills", new
        {
            sale = new { partyId = customer, date = day, saleType = 1, lines = new[] { new { productId = gold, unitId = vori, batchNo = "", qty = 0.5m, rate = 110000m } } },
            oldGold = Array.Empty<object>(),
            clientRef = Guid.NewGuid(),
        });

        // Only the 21K row is taken, since the other gold tests sell their own karats on the same
        // day.
        var sold = (await owner.GetAsync($"api/jewellery/report?from={day}&to={day}")).GetProperty("sold").EnumerateArray()
            .Single(r => r.GetProperty("karat").GetString() == "21K");
        // Half a vori is 48 roti; the gold value is 0.5 × 100,000 sell rate = 50,000, making is
        // the fixed 5,000, and revenue 55,000 is 0.5 × the 110,000 billed.
        Assert.Equal(48m, sold.GetProperty("weightRoti").GetDecimal());
        Assert.Equal(50000m, sold.GetProperty("goldValue").GetDecimal());
        Assert.Equal(5000m, sold.GetProperty("making").GetDecimal());
        Assert.Equal(55000m, sold.GetProperty("revenue").GetDecimal());
    }

    [Fact]
    public async Task A_service_sale_takes_its_consumables_out_of_stock_and_a_cancel_or_return_puts_them_back()
    {
        var (oil, oilUnit) = await owner.ProductAsync("Hair oil");
        await owner.BuyAsync(oil, oilUnit, 10, 40);
        var (service, unit) = await owner.ProductAsync("Hair spa", isService: true);
        // Each unit of the service uses 2 of the oil.
        await owner.PutAsync($"api/services/items/{service}/consumables", new[] { new { productId = oil, variantId = (Guid?)null, qty = 2m } });
        var customer = await owner.PartyAsync("Spa client", kind: 0);

        var first = await SellAsync(customer, new { productId = service, unitId = unit, batchNo = "", qty = 1m, rate = 300m });
        // 10 bought less 2 for one service leaves 8; the cancel below puts them back to 10.
        Assert.Equal(8m, await owner.StockAsync(oil));
        (await host.Owner.PostAsJsonAsync($"api/sales/invoices/{first.GetProperty("id").GetGuid()}/cancel", new { reason = "wrong client" })).EnsureSuccessStatusCode();
        Assert.Equal(10m, await owner.StockAsync(oil));

        var second = await SellAsync(customer, new { productId = service, unitId = unit, batchNo = "", qty = 2m, rate = 300m });
        // Two services take 4 and leave 6; returning one of them puts back 2, making 8.
        Assert.Equal(6m, await owner.StockAsync(oil));
        await owner.PostAsync("api/sales/returns", new
        {
            partyId = customer, salesInvoiceId = second.GetProperty("id").GetGuid(), date = Today,
            lines = new[] { new { productId = service, unitId = unit, batchNo = "", qty = 1m, rate = 300m } },
        });
        Assert.Equal(8m, await owner.StockAsync(oil));
    }

    [Fact]
    public async Task An_appointment_checkout_earns_the_provider_commission_at_their_default_rate()
    {
        var (service, _) = await owner.ProductAsync("Facial", isService: true);
        // A 10% default rate on an 800 service earns 80.
        var provider = (await owner.PostAsync("api/services/providers", new { name = "Stylist " + Tag(), defaultCommissionPercent = 10m })).GetProperty("id").GetGuid();
        var customer = await owner.PartyAsync("Facial client", kind: 0);
        var appointment = await owner.PostAsync("api/services/appointments", new
        {
            partyId = customer, providerId = provider, scheduledStartUtc = DateTimeOffset.UtcNow, scheduledEndUtc = (DateTimeOffset?)null, notes = "",
            lines = new[] { new { productId = service, providerId = (Guid?)null, qty = 1m, rate = 800m } },
        });
        await owner.PostAsync($"api/services/appointments/{appointment.GetProperty("id").GetGuid()}/checkout", new { });

        var balance = (await owner.GetAsync("api/services/commission-balances")).EnumerateArray()
            .SingleOrDefault(b => b.GetProperty("providerId").GetGuid() == provider);
        // A provider with no balance row reads as 0, so the assertion fails on the number rather
        // than on a missing element.
        Assert.Equal(80m, balance.ValueKind == JsonValueKind.Undefined ? 0m : balance.GetProperty("earned").GetDecimal());
    }

    [Fact]
    public async Task A_bill_wholly_covered_by_a_pack_session_saves()
    {
        var (service, unit) = await owner.ProductAsync("Massage", isService: true);
        // A pack of the massage service, sold below for 900.
        var (pack, packUnit) = await owner.ProductAsync("Massage x3", isService: true, packOf: service);
        var customer = await owner.PartyAsync("Pack client", kind: 0);
        await SellAsync(customer, new { productId = pack, unitId = packUnit, batchNo = "", qty = 1m, rate = 900m });
        var packId = (await owner.GetAsync($"api/parties/{customer}/packs")).EnumerateArray().Single().GetProperty("id").GetGuid();

        // The redeemed session makes the line free: grand total 0, one session used and 300 of the
        // pack's 900 released.
        var bill = await SellAsync(customer, new { productId = service, unitId = unit, batchNo = "", qty = 1m, rate = 0m, redeemPackId = packId });
        Assert.Equal(0m, bill.GetProperty("grandTotal").GetDecimal());
        var held = (await owner.GetAsync($"api/parties/{customer}/packs")).EnumerateArray().Single();
        Assert.Equal(1, held.GetProperty("sessionsUsed").GetInt32());
        Assert.Equal(300m, held.GetProperty("valueReleased").GetDecimal());
        // The balance stays at the 900 owed for the pack, since the covered bill adds nothing.
        Assert.Equal(900m, await owner.BalanceAsync(customer));

        var cancel = await host.Owner.PostAsJsonAsync($"api/sales/invoices/{bill.GetProperty("id").GetGuid()}/cancel", new { reason = "no visit" });
        Assert.True(cancel.IsSuccessStatusCode, await cancel.Content.ReadAsStringAsync());
        // Cancelling the covered bill gives the used session back.
        Assert.Equal(0, (await owner.GetAsync($"api/parties/{customer}/packs")).EnumerateArray().Single().GetProperty("sessionsUsed").GetInt32());
    }

    [Fact]
    public async Task The_production_and_serial_lists_serve_the_page_asked_for()
    {
        var tag = Tag().ToUpperInvariant();
        // Production is switched on for this test and back off after it; the EMI plans are left as they are.
        var settings = JsonNode.Parse((await owner.GetAsync("api/settings")).GetRawText())!;
        settings["emiPlans"] = null;
        // DeepClone leaves the original settings untouched for the restore in the finally block.
        var production = settings.DeepClone();
        production["enableProduction"] = true;
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/settings", production));
        try
        {
            var (flour, flourUnit) = await owner.ProductAsync("Flour " + tag);
            await owner.BuyAsync(flour, flourUnit, 10, 50);
            var (bread, _) = await owner.ProductAsync("Bread " + tag);
            var batches = new List<Guid>();
            // Two batches of the tagged bread, each using 1 flour.
            for (var i = 0; i < 2; i++)
                batches.Add((await owner.PostAsync("api/inventory/production", new
                {
                    warehouseId = (Guid?)null, date = Today, productId = bread, variantId = (Guid?)null, qtyBase = 1m,
                    lines = new[] { new { productId = flour, variantId = (Guid?)null, qtyBase = 1m } },
                })).GetProperty("id").GetGuid());
            // The search narrows the list to this run's bread, so the total is exactly the two
            // batches.
            var page = await owner.GetAsync($"api/inventory/production?search=Bread%20{tag}&page=2&pageSize=1");
            Assert.Equal(2, page.GetProperty("total").GetInt32());
            // With a page size of 1, page 2 holds the first batch made, so the list comes newest
            // first.
            Assert.Equal(batches[0], page.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetGuid());
        }
        finally
        {
            await ProgramHost.Json(await host.Owner.PutAsJsonAsync("api/settings", settings));
        }

        var (phone, phoneUnit) = await owner.ProductAsync("Phone " + tag, serials: true);
        await owner.PostAsync("api/purchases", new
        {
            partyId = await owner.PartyAsync("Phone vendor", kind: 1), date = Today, purchaseType = 1,
            lines = new[] { new { productId = phone, unitId = phoneUnit, qty = 2m, rate = 9000m, serials = new[] { tag + "-A", tag + "-B" } } },
        });
        var serials = await owner.GetAsync($"api/inventory/serials/register?search=Phone%20{tag}&page=2&pageSize=1");
        // Page 2 of size 1 holds the second serial bought, the one ending in -B.
        Assert.Equal(tag + "-B", serials.GetProperty("items").EnumerateArray().Single().GetProperty("serial").GetString());
    }

    /// <summary>Today's rate for the karat (1,00,000 sell / 90,000 buy per vori) and a gold item of it with a
    /// fixed making of 5,000, stocked 2 vori. Returns the business's day, the item and the vori unit.</summary>
    private async Task<(string Day, Guid Gold, Guid Vori)> GoldItemAsync(string karat)
    {
        // The date comes back from the rate call and serves as the business's day for the
        // purchase, the bills and the report.
        var rates = await owner.PutAsync("api/jewellery/rates", new { karat, sellPerVori = 100000m, buyPerVori = 90000m, confirmBigChange = true });
        var day = rates.GetProperty("date").GetString()!;
        // A new Vori unit is made on each call.
        var vori = (await owner.PostAsync("api/catalog/units", new { name = "Vori", symbol = "vori", kind = 1 })).GetProperty("id").GetGuid();
        var (gold, _) = await owner.ProductAsync("Gold chain " + karat, unitId: vori);
        await owner.PutAsync($"api/jewellery/products/{gold}", new { isGold = true, karat, makingType = MakingType.Fixed, makingValue = 5000m });
        // 2 vori bought at 80,000 each on the rate's day.
        await owner.BuyAsync(gold, vori, 2, 80000, day);
        return (day, gold, vori);
    }

    /// <summary>
    /// A one-line sale to the party, dated today.
    /// </summary>
    private Task<JsonElement> SellAsync(Guid partyId, object line) =>
        owner.PostAsync("api/sales/invoices", new { partyId, date = Today, saleType = 1, lines = new[] { line } });

    /// <summary>What the party's lines on the control account come to (debit less credit), in whole taka.</summary>
    private Task<long> LedgerAsync(Guid partyId, ControlAccountType control) =>
        host.CountAsync("SELECT COALESCE(sum(l.\"Debit\" - l.\"Credit\"), 0) FROM journal_lines l JOIN accounts a ON a.\"Id\" = l.\"AccountId\" " +
            $"WHERE l.\"PartyId\" = '{partyId}' AND a.\"ControlType\" = {(int)control}");
}
