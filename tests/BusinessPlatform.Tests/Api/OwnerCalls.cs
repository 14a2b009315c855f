using System.Net.Http.Json;
using System.Text.Json;

namespace BusinessPlatform.Tests.Api;

/// <summary>The shared owner's calls the job tests make: JSON requests that must succeed, and the products, parties, purchases and figures they build on.</summary>
public sealed class OwnerCalls(ProgramHost host)
{
    public static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");

    public static string Tag() => Guid.NewGuid().ToString("N")[..6];

    public async Task<JsonElement> GetAsync(string path) => await ProgramHost.Json(await host.Owner.GetAsync(path));

    public async Task<JsonElement> PostAsync(string path, object body) =>
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync(path, body));

    public async Task<JsonElement> PutAsync(string path, object body) =>
        await ProgramHost.Json(await host.Owner.PutAsJsonAsync(path, body));

    /// <summary>A product in a category of its own, in a new piece unit unless one is given; a pack covers three sessions of <paramref name="packOf"/>.</summary>
    public async Task<(Guid Id, Guid UnitId)> ProductAsync(string name, bool isService = false, Guid? packOf = null,
        Guid? unitId = null, bool serials = false)
    {
        var tag = Tag();
        var category = await PostAsync("api/catalog/categories", new { name = "Shop " + tag });
        unitId ??= (await PostAsync("api/catalog/units", new { name = "Piece " + tag, symbol = "pc" + tag, kind = 0 })).GetProperty("id").GetGuid();
        var product = await PostAsync("api/products", new
        {
            name = $"{name} {tag}", sku = "SKU-" + tag, description = "Test item", categoryId = category.GetProperty("id").GetGuid(),
            baseUnitId = unitId, mrpPrice = 120m, wholesalePrice = 100m, salePrice = 110m, isService = isService || packOf is not null,
            isPack = packOf is not null ? true : (bool?)null, packSessions = packOf is not null ? 3 : (int?)null, packCoversProductId = packOf,
            isSerialTracked = serials,
        });
        return (product.GetProperty("id").GetGuid(), unitId.Value);
    }

    /// <summary>A party (kind 0 customer, 1 vendor) named <paramref name="name"/> with a tag appended.</summary>
    public async Task<Guid> PartyAsync(string name, int kind = 0) =>
        (await PostAsync("api/parties", new { name = $"{name} {Tag()}", kind })).GetProperty("id").GetGuid();

    /// <summary>A credit purchase from a new vendor; returns the bill.</summary>
    public async Task<JsonElement> BuyAsync(Guid productId, Guid unitId, decimal qty, decimal rate, string? date = null) =>
        await PostAsync("api/purchases", new
        {
            partyId = await PartyAsync("Vendor", kind: 1), date = date ?? Today, purchaseType = 1,
            lines = new[] { new { productId, unitId, qty, rate } },
        });

    public async Task<decimal> StockAsync(Guid productId) =>
        (await GetAsync("api/reports/stock-summary?includeNeverStocked=true")).EnumerateArray()
            .Where(r => r.GetProperty("productId").GetGuid() == productId).Sum(r => r.GetProperty("qtyOnHand").GetDecimal());

    /// <summary>The business's first cash account.</summary>
    public async Task<Guid> CashAccountAsync() =>
        (await GetAsync("api/payments/accounts")).EnumerateArray().First(a => a.GetProperty("type").GetInt32() == 0).GetProperty("id").GetGuid();

    /// <summary>What the account holds now.</summary>
    public async Task<decimal> DrawerAsync(Guid account) =>
        (await GetAsync("api/payments/accounts")).EnumerateArray()
            .Single(a => a.GetProperty("id").GetGuid() == account).GetProperty("currentBalance").GetDecimal();

    public async Task<decimal> BalanceAsync(Guid partyId) =>
        (await GetAsync($"api/parties/{partyId}")).GetProperty("balance").GetDecimal();
}
