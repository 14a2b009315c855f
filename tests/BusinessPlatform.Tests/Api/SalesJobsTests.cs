/*
 * Exercises after-sale flows through the HTTP API as the shared host's owner: an exchange and its
 * cancellation, an exchange settled onto the customer's balance, delivery-stage order and booking
 * checkout. Each test stocks fresh products through owner.BuyAsync. It then reads stock, the cash
 * drawer and the party balance around the operation, so every asserted figure follows from that
 * test's own purchases and sales.
 */
using System.Net;
using System.Net.Http.Json;
using static BusinessPlatform.Tests.Api.OwnerCalls;

namespace BusinessPlatform.Tests.Api;

/// <summary>Sales after the bill through the program's endpoints: exchanges, deliveries and booking checkout.</summary>
[Collection(nameof(ProgramHost))]
public sealed class SalesJobsTests(ProgramHost host)
{
    private readonly OwnerCalls owner = new(host);

    [Fact]
    public async Task Cancelling_an_exchange_puts_stock_drawer_and_balance_back()
    {
        var (shirt, shirtUnit) = await owner.ProductAsync("Shirt");
        var (pants, pantsUnit) = await owner.ProductAsync("Pants");
        // Both products start with 10 on hand.
        await owner.BuyAsync(shirt, shirtUnit, 10, 50);
        await owner.BuyAsync(pants, pantsUnit, 10, 50);
        var cash = await owner.CashAccountAsync();
        var customer = await owner.PartyAsync("Rahim Traders");
        // A cash sale (saleType 0) of 2 shirts at 100, paid in full, so the customer's balance
        // stays at 0.
        var bill = await owner.PostAsync("api/sales/invoices", new
        {
            partyId = customer, date = Today, saleType = 0,
            lines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 2m, rate = 100m } },
            payments = new[] { new { financialAccountId = cash, method = 0, amount = 200m } },
        });
        // The drawer is read after the sale so the exchange is measured on its own.
        var drawer = await owner.DrawerAsync(cash);

        // Returning one shirt worth 100 for pants at 150 leaves 50 owed; settlement 0 with
        // accountId takes it into the cash drawer.
        var exchange = await owner.PostAsync($"api/sales/invoices/{bill.GetProperty("id").GetGuid()}/exchange", new
        {
            clientRef = Guid.NewGuid(), accountId = cash, settlement = 0,
            returnLines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 1m, rate = 100m } },
            newLines = new[] { new { productId = pants, unitId = pantsUnit, batchNo = "", qty = 1m, rate = 150m } },
        });
        Assert.Equal(drawer + 50m, await owner.DrawerAsync(cash));

        var cancel = await host.Owner.PostAsJsonAsync(
            $"api/sales/invoices/{exchange.GetProperty("saleId").GetGuid()}/exchange/cancel", new { reason = "Wrong size" });
        // Cancelling answers 204 and undoes the exchange: one shirt leaves stock again (10 - 2 =
        // 8), the pants return to 10, the 50 leaves the drawer and the balance is 0.
        Assert.Equal(HttpStatusCode.NoContent, cancel.StatusCode);
        Assert.Equal(8m, await owner.StockAsync(shirt));
        Assert.Equal(10m, await owner.StockAsync(pants));
        Assert.Equal(drawer, await owner.DrawerAsync(cash));
        Assert.Equal(0m, await owner.BalanceAsync(customer));
    }

    [Fact]
    public async Task An_exchange_saves_for_a_customer_who_owes_on_other_bills()
    {
        var (shirt, shirtUnit) = await owner.ProductAsync("Kurta");
        var (cap, capUnit) = await owner.ProductAsync("Cap");
        await owner.BuyAsync(shirt, shirtUnit, 10, 50);
        await owner.BuyAsync(cap, capUnit, 10, 40);
        var cash = await owner.CashAccountAsync();
        var customer = await owner.PartyAsync("Owing Customer");
        // The customer already owes 340 from a credit sale of one kurta.
        await owner.PostAsync("api/sales/invoices", new
        {
            partyId = customer, date = Today, saleType = 1,
            lines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 1m, rate = 340m } },
        });
        var bill = await owner.PostAsync("api/sales/invoices", new
        {
            partyId = customer, date = Today, saleType = 0,
            lines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 2m, rate = 100m } },
            payments = new[] { new { financialAccountId = cash, method = 0, amount = 200m } },
        });
        var drawer = await owner.DrawerAsync(cash);

        // settlement 1 with no account: the 200 returned less the 80 cap leaves 120, which is
        // credited to the customer's balance instead of paid from the drawer.
        await owner.PostAsync($"api/sales/invoices/{bill.GetProperty("id").GetGuid()}/exchange", new
        {
            clientRef = Guid.NewGuid(), settlement = 1,
            returnLines = new[] { new { productId = shirt, unitId = shirtUnit, batchNo = "", qty = 2m, rate = 100m } },
            newLines = new[] { new { productId = cap, unitId = capUnit, batchNo = "", qty = 1m, rate = 80m } },
        });
        // Kurta: 10 bought, 1 and then 2 sold, and 2 returned, so 9 are left; caps are 10 less 1.
        Assert.Equal(9m, await owner.StockAsync(shirt));
        Assert.Equal(9m, await owner.StockAsync(cap));
        Assert.Equal(drawer, await owner.DrawerAsync(cash));
        // The 340 owed before is reduced by the 120 credit.
        Assert.Equal(340m - 120m, await owner.BalanceAsync(customer));
    }

    [Fact]
    public async Task A_delivered_bill_refuses_a_later_stage()
    {
        var (id, unitId) = await owner.ProductAsync("Kettle");
        await owner.BuyAsync(id, unitId, 5, 50);
        var bill = await owner.PostAsync("api/sales/invoices", new
        {
            partyId = await owner.PartyAsync("Nasrin Home"), date = Today, saleType = 1, forDelivery = true,
            lines = new[] { new { productId = id, unitId, batchNo = "", qty = 1m, rate = 100m } },
        });
        var stage = $"api/sales/invoices/{bill.GetProperty("id").GetGuid()}/delivery-stage";
        // Stage 4 is accepted; after it, stage 5 is refused with 409 Conflict, and the stored
        // stage stays 4.
        Assert.Equal(HttpStatusCode.NoContent, (await host.Owner.PostAsJsonAsync(stage, new { stage = 4 })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await host.Owner.PostAsJsonAsync(stage, new { stage = 5 })).StatusCode);
        Assert.Equal(4, (await owner.GetAsync($"api/sales/invoices/{bill.GetProperty("id").GetGuid()}")).GetProperty("deliveryStage").GetInt32());
    }

    [Fact]
    public async Task A_booking_with_an_advance_checks_out_for_a_customer_who_owes_on_another_bill()
    {
        var (item, unitId) = await owner.ProductAsync("Blanket");
        await owner.BuyAsync(item, unitId, 60, 50);
        var cash = await owner.CashAccountAsync();
        var guest = await owner.PartyAsync("Hotel Guest");
        await owner.PostAsync("api/sales/invoices", new
        {
            partyId = guest, date = Today, saleType = 1,
            lines = new[] { new { productId = item, unitId, batchNo = "", qty = 55m, rate = 100m } },
        });
        // 55 blankets at 100 on credit leave 5,500 owing before the booking.
        Assert.Equal(5500m, await owner.BalanceAsync(guest));

        var (room, _) = await owner.ProductAsync("Deluxe Room", isService: true);
        // Two units at 1,500 for a stay from today to two days later, with a 1,000 cash advance.
        var booking = await owner.PostAsync("api/booking/bookings", new
        {
            partyId = guest, productId = room, checkIn = Today, checkOut = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd"),
            units = 2m, rate = 1500m, advance = new { financialAccountId = cash, method = 0, amount = 1000m },
        });
        // The advance comes off the balance at once: 5,500 - 1,000.
        Assert.Equal(4500m, await owner.BalanceAsync(guest));

        var checkout = await owner.PostAsync($"api/booking/bookings/{booking.GetProperty("id").GetGuid()}/checkout",
            new { financialAccountId = cash, method = 0, amount = 1500m });
        // The checkout invoice totals units × rate, 2 × 1,500 = 3,000.
        var invoice = await owner.GetAsync($"api/sales/invoices/{checkout.GetProperty("salesInvoiceId").GetGuid()}");
        Assert.Equal(3000m, invoice.GetProperty("grandTotal").GetDecimal());
        // The invoice adds 3,000 and the 1,500 paid at checkout comes off, leaving 6,000; the
        // earlier debt does not block checkout.
        Assert.Equal(5500m + 3000m - 1000m - 1500m, await owner.BalanceAsync(guest));
    }
}
