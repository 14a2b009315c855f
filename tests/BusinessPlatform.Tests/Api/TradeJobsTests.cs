/*
 * Drives the trade cycle through the running program's HTTP endpoints as the business owner:
 * catalogue, purchase, credit sale, payment received and one member's access check. Each test
 * builds its own tagged category, unit, product and parties through OwnerCalls, so tests that
 * share the ProgramHost collection never read each other's rows. Stock and party figures are read
 * back by the new ids. The shared cash account is the one exception, so the payment test checks
 * only how much its drawer moved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static BusinessPlatform.Tests.Api.OwnerCalls;

namespace BusinessPlatform.Tests.Api;

/// <summary>The trade cycle through the program's endpoints: catalogue, purchase, sale, payment.</summary>
[Collection(nameof(ProgramHost))]
public sealed class TradeJobsTests(ProgramHost host)
{
    /// <summary>
    /// Every call made through this goes out on the host's owner client.
    /// </summary>
    private readonly OwnerCalls owner = new(host);

    [Fact]
    public async Task A_product_is_created_in_a_category_and_unit_and_read_back()
    {
        // ProductAsync appends a random tag to the name, which is why the name check below uses
        // StartsWith and not Equal.
        var (id, unitId) = await owner.ProductAsync("Basmati Rice");
        var product = await owner.GetAsync($"api/products/{id}");
        Assert.StartsWith("Basmati Rice", product.GetProperty("name").GetString());
        Assert.Equal(unitId, product.GetProperty("baseUnitId").GetGuid());
        // 120 is the MRP that ProductAsync sends for every product it creates.
        Assert.Equal(120m, product.GetProperty("mrpPrice").GetDecimal());
        // The search is on the untagged word, so other tests' rice products can match as well;
        // only this product's id is looked for in the result.
        Assert.Contains(id.ToString(), (await owner.GetAsync("api/products?search=Basmati")).ToString());
    }

    [Fact]
    public async Task A_variant_edit_without_its_price_cells_keeps_the_variants_sale_price()
    {
        // The category and unit are made by hand because ProductAsync sends no variants.
        var tag = Tag();
        var category = (await owner.PostAsync("api/catalog/categories", new { name = "Shop " + tag })).GetProperty("id").GetGuid();
        var unitId = (await owner.PostAsync("api/catalog/units", new { name = "Piece " + tag, symbol = "pc" + tag, kind = 0 })).GetProperty("id").GetGuid();
        // Create and update send the same product fields, so the variant passed in is the only
        // thing that differs between the two requests.
        object Body(object variant) => new
        {
            name = "Shirt " + tag, sku = "SKU-" + tag, description = "Test item", categoryId = category, baseUnitId = unitId,
            mrpPrice = 120m, wholesalePrice = 100m, salePrice = 110m, hasVariants = true, variants = new[] { variant },
        };
        // The variant is created with a price override of 150 and pricesIncluded set.
        var id = (await owner.PostAsync("api/products", Body(new
        {
            sku = "SKU-" + tag + "-R", variantName = "Red", attributesJson = "{}", priceOverride = 150m, pricesIncluded = true,
        }))).GetProperty("id").GetGuid();
        // The PUT below names the variant by this id.
        var variantId = (await owner.GetAsync($"api/products/{id}")).GetProperty("variants")[0].GetProperty("id").GetGuid();

        // The edit leaves out priceOverride and pricesIncluded; the check below expects the 150
        // set at creation to survive.
        await owner.PutAsync($"api/products/{id}", Body(new { id = variantId, sku = "SKU-" + tag + "-R", variantName = "Red Shirt", attributesJson = "{}" }));
        var variant = (await owner.GetAsync($"api/products/{id}")).GetProperty("variants")[0];
        Assert.Equal("Red Shirt", variant.GetProperty("variantName").GetString());
        Assert.Equal(150m, variant.GetProperty("priceOverride").GetDecimal());
    }

    [Fact]
    public async Task A_purchase_from_a_vendor_raises_the_stock()
    {
        var (id, unitId) = await owner.ProductAsync("Soybean Oil");
        // A new product shows 0 on hand, because the summary is asked to include never-stocked
        // products.
        Assert.Equal(0m, await owner.StockAsync(id));
        // 10 at 50 gives a bill of 500, and BuyAsync uses a new vendor each time, so that vendor's
        // balance holds only this bill.
        var bill = await owner.BuyAsync(id, unitId, 10, 50);
        Assert.Equal(500m, bill.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(10m, await owner.StockAsync(id));
        // The vendor's balance is -500, the full credit bill, with a negative sign.
        Assert.Equal(-500m, await owner.BalanceAsync(bill.GetProperty("partyId").GetGuid()));
    }

    [Fact]
    public async Task A_credit_sale_lowers_the_stock_and_raises_the_customers_balance()
    {
        var (id, unitId) = await owner.ProductAsync("Lentils");
        // Ten are bought first, so the sale of three below leaves seven.
        await owner.BuyAsync(id, unitId, 10, 50);
        var customer = await owner.PartyAsync("Karim Store", kind: 0);
        // 3 at 80 gives 240, and the credit sale puts the whole total on the customer's balance.
        var invoice = await SellAsync(id, unitId, customer, 3, 80);
        Assert.Equal(240m, invoice.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(7m, await owner.StockAsync(id));
        Assert.Equal(240m, await owner.BalanceAsync(customer));
    }

    [Fact]
    public async Task A_payment_received_against_the_invoice_settles_the_customers_balance()
    {
        var (id, unitId) = await owner.ProductAsync("Sugar");
        await owner.BuyAsync(id, unitId, 5, 60);
        var customer = await owner.PartyAsync("Salma Mart", kind: 0);
        // 2 at 100 gives an invoice of 200.
        var invoiceId = (await SellAsync(id, unitId, customer, 2, 100)).GetProperty("id").GetGuid();
        Assert.Equal(200m, await owner.BalanceAsync(customer));

        var account = await owner.CashAccountAsync();
        // The cash account is shared with every other test, so its balance is read first and only
        // the change is asserted.
        var drawer = await owner.DrawerAsync(account);
        // The 200 received is allocated in full to the invoice's id.
        await owner.PostAsync("api/payments", new
        {
            direction = 0, financialAccountId = account, method = 0, date = Today, amount = 200m, partyId = customer,
            allocations = new[] { new { targetType = 0, targetDocumentId = invoiceId, amount = 200m } },
        });
        // One allocation settles three things: the balance goes back to 0, the drawer rises by
        // 200, and the invoice shows 200 paid.
        Assert.Equal(0m, await owner.BalanceAsync(customer));
        Assert.Equal(drawer + 200m, await owner.DrawerAsync(account));
        Assert.Equal(200m, (await owner.GetAsync($"api/sales/invoices/{invoiceId}")).GetProperty("paidAmount").GetDecimal());
    }

    [Fact]
    public async Task A_van_seller_cannot_open_a_payment_outside_his_cash_bag()
    {
        // The owner records the payment, so it lies outside anything the seller set up.
        var paid = await owner.PostAsync("api/payments", new
        {
            direction = 0, financialAccountId = await owner.CashAccountAsync(), method = 0, date = Today, amount = 50m,
            partyId = await owner.PartyAsync("Karim Traders"),
        });
        // A fresh user is signed up and sends the business id header, and then the owner adds that
        // user as a member by email.
        var seller = await ProgramHost.SignUpAsync(host.App, "vanseller1", "vanseller1@shop.test");
        seller.DefaultRequestHeaders.Add("X-Business-Id", host.BusinessId.ToString());
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/members",
            new { role = 2, permissions = 1 | 2 | 16 | 32, roleName = "SalesRep", email = "vanseller1@shop.test" }));

        // The seller gets NotFound for the owner's payment, not a forbidden status.
        Assert.Equal(HttpStatusCode.NotFound, (await seller.GetAsync($"api/payments/{paid.GetProperty("id").GetGuid()}")).StatusCode);
    }

    /// <summary>
    /// Credit-sale invoice with one line and an empty batch number.
    /// </summary>
    private Task<JsonElement> SellAsync(Guid productId, Guid unitId, Guid partyId, decimal qty, decimal rate) =>
        owner.PostAsync("api/sales/invoices", new
        {
            partyId, date = Today, saleType = 1,
            lines = new[] { new { productId, unitId, batchNo = "", qty, rate } },
        });
}
