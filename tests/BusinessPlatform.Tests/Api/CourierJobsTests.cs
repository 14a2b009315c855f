/*
 * Walks one sale through the courier endpoints. It connects a Steadfast account, books a delivery
 * sale as a parcel at the courier that host.Couriers provides, marks the parcel delivered there
 * and syncs it back, then reads the fraud check for the buyer's phone. Catalog items, stock and
 * parties are made with a random tag so the test can run again on the shared host.
 */
namespace BusinessPlatform.Tests.Api;

/// <summary>The courier jobs through the program's endpoints, against the courier stand-in.</summary>
[Collection(nameof(ProgramHost))]
public sealed class CourierJobsTests(ProgramHost host)
{
    private readonly OwnerCalls owner = new(host);

    [Fact]
    public async Task A_sale_is_sent_to_the_courier_synced_back_delivered_and_counted_in_the_fraud_check()
    {
        // A wrong secret is refused; the right one connects.
        var courier = host.Couriers;
        // The first PUT stores the account with a wrong secret; the id it returns builds the test
        // URL that is used twice below.
        var account = await owner.PutAsync("api/couriers/accounts", new { provider = "Steadfast", apiKey = courier.SteadfastApiKey, secretKey = "wrong" });
        var test = $"api/couriers/accounts/{account.GetProperty("id").GetGuid()}/test";
        Assert.False((await owner.PostAsync(test, new { })).GetProperty("ok").GetBoolean());
        // This PUT sends only the secret, and the same test URL then succeeds, so it updates the
        // stored account and keeps its api key.
        await owner.PutAsync("api/couriers/accounts", new { provider = "Steadfast", secretKey = courier.SteadfastSecretKey });
        Assert.True((await owner.PostAsync(test, new { })).GetProperty("ok").GetBoolean());

        // A sale for delivery is booked at the courier, which keeps the parcel under the sale's number.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var category = await owner.PostAsync("api/catalog/categories", new { name = "Clothing " + tag });
        var unit = await owner.PostAsync("api/catalog/units", new { name = "Piece " + tag, symbol = "pc" + tag, kind = 0 });
        var unitId = unit.GetProperty("id").GetGuid();
        var product = await owner.PostAsync("api/products", new { name = "Kurta " + tag, sku = "K-" + tag, description = "Cotton", categoryId = category.GetProperty("id").GetGuid(), baseUnitId = unitId, salePrice = 950m });
        var productId = product.GetProperty("id").GetGuid();
        var vendor = await owner.PostAsync("api/parties", new { name = "Weaver " + tag, kind = 1 });
        // One piece is bought first so the sale has stock to sell.
        await owner.PostAsync("api/purchases", new
        {
            partyId = vendor.GetProperty("id").GetGuid(), date = DateTime.UtcNow.ToString("yyyy-MM-dd"), purchaseType = 1,
            lines = new[] { new { productId, unitId, qty = 1m, rate = 600m } },
        });
        var party = await owner.PostAsync("api/parties", new { name = "Nadia " + tag, kind = 0, phone = "01811222333" });
        var sale = await owner.PostAsync("api/sales/invoices", new
        {
            partyId = party.GetProperty("id").GetGuid(), date = DateTime.UtcNow.ToString("yyyy-MM-dd"), saleType = 1, forDelivery = true,
            lines = new[] { new { productId, unitId, batchNo = "", qty = 1m, rate = 950m } },
        });
        var saleId = sale.GetProperty("id").GetGuid();
        var shipment = await owner.PostAsync("api/couriers/shipments", new
        {
            salesInvoiceId = saleId, provider = "Steadfast", recipientName = "Nadia", recipientPhone = "01811222333",
            recipientAddress = "House 4, Road 2, Mirpur", codAmount = 950m,
        });
        // The courier files the parcel under the sale's number, and its consignment id is what the
        // shipment reports.
        var parcel = Assert.Single(courier.Parcels.All, p => p.Invoice == sale.GetProperty("number").GetString());
        Assert.Equal(parcel.ConsignmentId, shipment.GetProperty("consignmentNo").GetString());

        // Delivered at the courier, the sync carries it onto the shipment and the sale.
        courier.Move(parcel.ConsignmentId, delivered: true);
        // The sync reads the parcel's new state from the courier and reports Delivered.
        var synced = await owner.PostAsync($"api/couriers/shipments/{shipment.GetProperty("id").GetGuid()}/sync", new { });
        Assert.Equal("Delivered", synced.GetProperty("outcome").GetString());
        Assert.Equal(4, (await owner.GetAsync($"api/sales/invoices/{saleId}")).GetProperty("deliveryStage").GetInt32());

        // The fraud check of the phone counts the delivered parcel, here and at the courier.
        var fraud = await owner.GetAsync("api/couriers/fraud-check?phone=01811222333");
        // One delivered parcel for the phone in the program's own records, and a delivery ratio of
        // 100 from the first courier listed.
        Assert.Equal(1, fraud.GetProperty("ownDelivered").GetInt32());
        Assert.Equal(100, fraud.GetProperty("couriers")[0].GetProperty("deliveryRatio").GetInt32());
    }
}
