using System.Net.Http.Json;
using System.Text.Json;

namespace BusinessPlatform.Tests.Api;

/// <summary>The trade cycle through the program's endpoints: catalogue, purchase, sale, payment.</summary>
[Collection(nameof(ProgramHost))]
public sealed class TradeJobsTests(ProgramHost host)
{
    private static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");

    [Fact]
    public async Task A_product_is_created_in_a_category_and_unit_and_read_back()
    {
        var (id, unitId) = await ProductAsync("Basmati Rice");
        var product = await GetAsync($"api/products/{id}");
        Assert.StartsWith("Basmati Rice", product.GetProperty("name").GetString());
        Assert.Equal(unitId, product.GetProperty("baseUnitId").GetGuid());
        Assert.Equal(120m, product.GetProperty("mrpPrice").GetDecimal());
        Assert.Contains(id.ToString(), (await GetAsync("api/products?search=Basmati")).ToString());
    }

    [Fact]
    public async Task A_purchase_from_a_vendor_raises_the_stock()
    {
        var (id, unitId) = await ProductAsync("Soybean Oil");
        Assert.Equal(0m, await StockAsync(id));
        var bill = await BuyAsync(id, unitId, 10, 50);
        Assert.Equal(500m, bill.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(10m, await StockAsync(id));
        Assert.Equal(-500m, await BalanceAsync(bill.GetProperty("partyId").GetGuid()));
    }

    [Fact]
    public async Task A_credit_sale_lowers_the_stock_and_raises_the_customers_balance()
    {
        var (id, unitId) = await ProductAsync("Lentils");
        await BuyAsync(id, unitId, 10, 50);
        var customer = await PartyAsync("Karim Store", kind: 0);
        var invoice = await SellAsync(id, unitId, customer, 3, 80);
        Assert.Equal(240m, invoice.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(7m, await StockAsync(id));
        Assert.Equal(240m, await BalanceAsync(customer));
    }

    [Fact]
    public async Task A_payment_received_against_the_invoice_settles_the_customers_balance()
    {
        var (id, unitId) = await ProductAsync("Sugar");
        await BuyAsync(id, unitId, 5, 60);
        var customer = await PartyAsync("Salma Mart", kind: 0);
        var invoiceId = (await SellAsync(id, unitId, customer, 2, 100)).GetProperty("id").GetGuid();
        Assert.Equal(200m, await BalanceAsync(customer));

        var cash = (await GetAsync("api/payments/accounts")).EnumerateArray().First(a => a.GetProperty("type").GetInt32() == 0);
        var account = cash.GetProperty("id").GetGuid();
        await PostAsync("api/payments", new
        {
            direction = 0, financialAccountId = account, method = 0, date = Today, amount = 200m, partyId = customer,
            allocations = new[] { new { targetType = 0, targetDocumentId = invoiceId, amount = 200m } },
        });
        Assert.Equal(0m, await BalanceAsync(customer));
        Assert.Equal(cash.GetProperty("currentBalance").GetDecimal() + 200m, (await GetAsync("api/payments/accounts")).EnumerateArray()
            .Single(a => a.GetProperty("id").GetGuid() == account).GetProperty("currentBalance").GetDecimal());
        Assert.Equal(200m, (await GetAsync($"api/sales/invoices/{invoiceId}")).GetProperty("paidAmount").GetDecimal());
    }

    private async Task<(Guid Id, Guid UnitId)> ProductAsync(string name)
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var category = await PostAsync("api/catalog/categories", new { name = "Grocery " + tag });
        var unit = await PostAsync("api/catalog/units", new { name = "Kilogram " + tag, symbol = "kg" + tag, kind = 1 });
        var unitId = unit.GetProperty("id").GetGuid();
        var product = await PostAsync("api/products", new
        {
            name = $"{name} {tag}", sku = "SKU-" + tag, description = "Test item", categoryId = category.GetProperty("id").GetGuid(),
            baseUnitId = unitId, mrpPrice = 120m, wholesalePrice = 100m, salePrice = 110m,
        });
        return (product.GetProperty("id").GetGuid(), unitId);
    }

    private async Task<Guid> PartyAsync(string name, int kind) =>
        (await PostAsync("api/parties", new { name, kind })).GetProperty("id").GetGuid();

    private async Task<JsonElement> BuyAsync(Guid productId, Guid unitId, decimal qty, decimal rate) =>
        await PostAsync("api/purchases", new
        {
            partyId = await PartyAsync("Vendor " + Guid.NewGuid().ToString("N")[..6], kind: 1), date = Today, purchaseType = 1,
            lines = new[] { new { productId, unitId, qty, rate } },
        });

    private Task<JsonElement> SellAsync(Guid productId, Guid unitId, Guid partyId, decimal qty, decimal rate) =>
        PostAsync("api/sales/invoices", new
        {
            partyId, date = Today, saleType = 1,
            lines = new[] { new { productId, unitId, batchNo = "", qty, rate } },
        });

    private async Task<decimal> StockAsync(Guid productId) =>
        (await GetAsync("api/reports/stock-summary?includeNeverStocked=true")).EnumerateArray()
            .Where(r => r.GetProperty("productId").GetGuid() == productId).Sum(r => r.GetProperty("qtyOnHand").GetDecimal());

    private async Task<decimal> BalanceAsync(Guid partyId) =>
        (await GetAsync($"api/parties/{partyId}")).GetProperty("balance").GetDecimal();

    private async Task<JsonElement> GetAsync(string path) => await ProgramHost.Json(await host.Owner.GetAsync(path));

    private async Task<JsonElement> PostAsync(string path, object body) =>
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync(path, body));
}
