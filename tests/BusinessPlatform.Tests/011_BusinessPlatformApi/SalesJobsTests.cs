using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BusinessPlatform.Tests.Api;

/// <summary>Sales after the bill through the program's endpoints: exchanges, deliveries and booking checkout.</summary>
[Collection(nameof(ProgramHost))]
public sealed class SalesJobsTests(ProgramHost host)
{
    private static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");

    [Fact]
    public async Task Cancelling_an_exchange_puts_stock_drawer_and_balance_back()
    {
        var (shirt, shirtUnit) = await ProductAsync("Shirt");
        var (pants, pantsUnit) = await ProductAsync("Pants");
        await BuyAsync(shirt, shirtUnit, 10, 50);
        await BuyAsync(pants, pantsUnit, 10, 50);
        var cash = await CashAccountAsync();
        var customer = await PartyAsync("Rahim Traders");
        var bill = await PostAsync("api/sales/invoices", new
        {
            partyId = customer, date = Today, saleType = 0,
            lines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 2m, rate = 100m } },
            payments = new[] { new { financialAccountId = cash, method = 0, amount = 200m } },
        });
        var drawer = await DrawerAsync(cash);

        var exchange = await PostAsync($"api/sales/invoices/{bill.GetProperty("id").GetGuid()}/exchange", new
        {
            clientRef = Guid.NewGuid(), accountId = cash, settlement = 0,
            returnLines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 1m, rate = 100m } },
            newLines = new[] { new { productId = pants, unitId = pantsUnit, batchNo = "", qty = 1m, rate = 150m } },
        });
        Assert.Equal(drawer + 50m, await DrawerAsync(cash));

        var cancel = await host.Owner.PostAsJsonAsync(
            $"api/sales/invoices/{exchange.GetProperty("saleId").GetGuid()}/exchange/cancel", new { reason = "Wrong size" });
        Assert.Equal(HttpStatusCode.NoContent, cancel.StatusCode);
        Assert.Equal(8m, await StockAsync(shirt));
        Assert.Equal(10m, await StockAsync(pants));
        Assert.Equal(drawer, await DrawerAsync(cash));
        Assert.Equal(0m, await BalanceAsync(customer));
    }

    [Fact]
    public async Task A_delivered_bill_refuses_a_later_stage()
    {
        var (id, unitId) = await ProductAsync("Kettle");
        await BuyAsync(id, unitId, 5, 50);
        var bill = await PostAsync("api/sales/invoices", new
        {
            partyId = await PartyAsync("Nasrin Home"), date = Today, saleType = 1, forDelivery = true,
            lines = new[] { new { productId = id, unitId, batchNo = "", qty = 1m, rate = 100m } },
        });
        var stage = $"api/sales/invoices/{bill.GetProperty("id").GetGuid()}/delivery-stage";
        Assert.Equal(HttpStatusCode.NoContent, (await host.Owner.PostAsJsonAsync(stage, new { stage = 4 })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await host.Owner.PostAsJsonAsync(stage, new { stage = 5 })).StatusCode);
        Assert.Equal(4, (await GetAsync($"api/sales/invoices/{bill.GetProperty("id").GetGuid()}")).GetProperty("deliveryStage").GetInt32());
    }

    [Fact]
    public async Task A_booking_with_an_advance_checks_out_for_a_customer_who_owes_on_another_bill()
    {
        var (item, unitId) = await ProductAsync("Blanket");
        await BuyAsync(item, unitId, 60, 50);
        var cash = await CashAccountAsync();
        var guest = await PartyAsync("Hotel Guest");
        await PostAsync("api/sales/invoices", new
        {
            partyId = guest, date = Today, saleType = 1,
            lines = new[] { new { productId = item, unitId, batchNo = "", qty = 55m, rate = 100m } },
        });
        Assert.Equal(5500m, await BalanceAsync(guest));

        var (room, _) = await ProductAsync("Deluxe Room", isService: true);
        var booking = await PostAsync("api/booking/bookings", new
        {
            partyId = guest, productId = room, checkIn = Today, checkOut = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd"),
            units = 2m, rate = 1500m, advance = new { financialAccountId = cash, method = 0, amount = 1000m },
        });
        Assert.Equal(4500m, await BalanceAsync(guest));

        var checkout = await PostAsync($"api/booking/bookings/{booking.GetProperty("id").GetGuid()}/checkout",
            new { financialAccountId = cash, method = 0, amount = 1500m });
        var invoice = await GetAsync($"api/sales/invoices/{checkout.GetProperty("salesInvoiceId").GetGuid()}");
        Assert.Equal(3000m, invoice.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(5500m + 3000m - 1000m - 1500m, await BalanceAsync(guest));
    }

    private async Task<(Guid Id, Guid UnitId)> ProductAsync(string name, bool isService = false)
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var category = await PostAsync("api/catalog/categories", new { name = "Sales " + tag });
        var unit = await PostAsync("api/catalog/units", new { name = "Piece " + tag, symbol = "pc" + tag, kind = 0 });
        var unitId = unit.GetProperty("id").GetGuid();
        var product = await PostAsync("api/products", new
        {
            name = $"{name} {tag}", sku = "SKU-" + tag, description = "Test item", categoryId = category.GetProperty("id").GetGuid(),
            baseUnitId = unitId, mrpPrice = 120m, wholesalePrice = 100m, salePrice = 110m, isService,
        });
        return (product.GetProperty("id").GetGuid(), unitId);
    }

    private async Task<Guid> PartyAsync(string name) =>
        (await PostAsync("api/parties", new { name = $"{name} {Guid.NewGuid().ToString("N")[..6]}", kind = 0 })).GetProperty("id").GetGuid();

    private async Task BuyAsync(Guid productId, Guid unitId, decimal qty, decimal rate) =>
        await PostAsync("api/purchases", new
        {
            partyId = (await PostAsync("api/parties", new { name = "Vendor " + Guid.NewGuid().ToString("N")[..6], kind = 1 })).GetProperty("id").GetGuid(),
            date = Today, purchaseType = 1, lines = new[] { new { productId, unitId, qty, rate } },
        });

    private async Task<Guid> CashAccountAsync() =>
        (await GetAsync("api/payments/accounts")).EnumerateArray().First(a => a.GetProperty("type").GetInt32() == 0).GetProperty("id").GetGuid();

    private async Task<decimal> DrawerAsync(Guid account) =>
        (await GetAsync("api/payments/accounts")).EnumerateArray()
            .Single(a => a.GetProperty("id").GetGuid() == account).GetProperty("currentBalance").GetDecimal();

    private async Task<decimal> StockAsync(Guid productId) =>
        (await GetAsync("api/reports/stock-summary?includeNeverStocked=true")).EnumerateArray()
            .Where(r => r.GetProperty("productId").GetGuid() == productId).Sum(r => r.GetProperty("qtyOnHand").GetDecimal());

    private async Task<decimal> BalanceAsync(Guid partyId) =>
        (await GetAsync($"api/parties/{partyId}")).GetProperty("balance").GetDecimal();

    private async Task<JsonElement> GetAsync(string path) => await ProgramHost.Json(await host.Owner.GetAsync(path));

    private async Task<JsonElement> PostAsync(string path, object body) =>
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync(path, body));
}
