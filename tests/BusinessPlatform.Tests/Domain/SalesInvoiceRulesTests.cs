/*
 * Checks SalesInvoice.RecomputeStatus against a 1000 grand total. Each case sets the paid,
 * redeemed-points, settled-return and returned amounts, recomputes, and expects a status and an
 * open due.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Tests.Domain;

public class SalesInvoiceRulesTests
{
    // Grand total 1000 throughout: paid, redeemed points, settled returns, returned value.
    [Theory]
    [InlineData(DocumentStatus.Confirmed, 600, 400, 0, 0, DocumentStatus.Paid, 0)]
    [InlineData(DocumentStatus.Confirmed, 300, 100, 0, 0, DocumentStatus.PartiallyPaid, 600)]
    [InlineData(DocumentStatus.Paid, 0, 0, 0, 0, DocumentStatus.Confirmed, 1000)]
    [InlineData(DocumentStatus.Confirmed, 500, 0, 200, 200, DocumentStatus.PartiallyReturned, 300)]
    [InlineData(DocumentStatus.PartiallyPaid, 0, 0, 1000, 1000, DocumentStatus.Returned, 0)]
    [InlineData(DocumentStatus.Draft, 1000, 0, 0, 0, DocumentStatus.Draft, 0)]
    [InlineData(DocumentStatus.Cancelled, 0, 0, 0, 0, DocumentStatus.Cancelled, 1000)]
    public void Status_and_open_due_count_points_and_settled_returns(
        DocumentStatus from, decimal paid, decimal redeemed, decimal returnSettled, decimal returned,
        DocumentStatus expected, decimal openDue)
    {
        var invoice = new SalesInvoice
        {
            Status = from, GrandTotal = 1000, PaidAmount = paid, RewardRedeemed = redeemed,
            ReturnSettled = returnSettled, ReturnedTotal = returned,
        };
        // Case two: 1000 − 300 paid − 100 redeemed leaves 600 open, so PartiallyPaid. Case four:
        // 1000 − 500 paid − 200 settled leaves 300, and the 200 returned makes it
        // PartiallyReturned.
        invoice.RecomputeStatus();
        // Draft and Cancelled keep their status whatever is paid, and a Paid invoice with nothing
        // paid falls back to Confirmed.
        Assert.Equal(expected, invoice.Status);
        Assert.Equal(openDue, invoice.OpenDue);
    }
}
