/*
 * Maps a reconciled courier consignment's outcome onto its matched sales invoice and, for
 * delivered loads, records the cash on delivery against that invoice. PropagateToSaleAsync first
 * resolves the target stage. It then reads a no-tracking snapshot of the invoice in a fresh DI
 * scope and takes one of two paths: a sale without a delivery stage only gets a COD payment
 * through the payment service, while a staged sale is advanced through the sales service. COD is
 * capped at the invoice's outstanding balance on both paths. Failures are logged as warnings
 * rather than thrown, except cancellation.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TimeZoneResolver = BusinessPlatform.Infrastructure.Services.BusinessClock;

namespace BusinessPlatform.Infrastructure.Courier;


/// <summary>
/// Carries a reconciled consignment's settled status back onto the platform sale: <c>Ready</c> ⇒ Out for
/// Delivery, <c>Delivered</c> ⇒ Delivered + paid with the realised COD into the collection bank account,
/// <c>Returned</c> ⇒ Returned. A sale with no delivery stage yet only receives the delivered load's COD.
/// Advisory and best-effort: a failure here is logged and left for the owner to set.
/// </summary>
public sealed partial class CourierDispatchService : ICourierDispatchService
{
    private async Task PropagateToSaleAsync(CourierConsignment row, CancellationToken ct)
    {
        // Only consignments matched to a sale carry — firm stock/suspense matches don't touch one.
        if (row.MatchedInvoiceId is not { } invoiceId) return;
        // New vocabulary: Ready ⇒ OUT_FOR_DELIVERY, Delivered ⇒ DELIVERED, Returned ⇒ RETURNED.
        var stage = row.Outcome switch
        {
            CourierOutcome.Shipped => DeliveryStage.Shipped,
            CourierOutcome.Delivered => DeliveryStage.Delivered,
            CourierOutcome.Returned => DeliveryStage.Returned,
            _ => (DeliveryStage?)null
        };
        // Any other outcome has no stage to carry, so the sale is left untouched.
        if (stage is null) return;
        try
        {
            // A separate scope gives this work its own DbContext and services, disposed when the
            // method exits, instead of sharing the caller's.
            await using var scope = scopes.CreateAsyncScope();
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<AppDbContext>();
            var sales = sp.GetRequiredService<ISalesService>();
            var current = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == invoiceId)
                .Select(i => new { i.Number, i.PartyId, i.DeliveryStage, i.Status, i.GrandTotal, i.PaidAmount,
                    i.RewardRedeemed, i.ReturnSettled })
                .FirstOrDefaultAsync(ct);
            // A missing or cancelled invoice is skipped without logging.
            if (current is null || current.Status == DocumentStatus.Cancelled) return;
            if (current.DeliveryStage is not { } cur)
            {
                // No delivery stage on the sale: only a delivered load's COD is received.
                if (stage != DeliveryStage.Delivered) return;
                // Example: total 1000, paid 300, rewards 50 and returns 0 give 650 outstanding, so
                // a COD of 800 is capped to 650. A negative outstanding yields 0 through the Max.
                var outstanding = current.GrandTotal - current.PaidAmount
                    - current.RewardRedeemed - current.ReturnSettled;
                var cod = Math.Max(0m, Math.Min(row.CodAmount, outstanding));
                // Amounts at or below half a cent count as nothing to collect.
                if (cod <= 0.005m) return;
                var collection = await CollectionAccountAsync(db, sp, row, ct);
                // Without a collection account no payment is created.
                if (collection is null) return;
                var today = (await TimeZoneResolver.TodayAsync(db, ct)).Date;
                // The whole amount is allocated to this invoice, so it reduces the same
                // outstanding balance used for the cap.
                var paid = await sp.GetRequiredService<IPaymentService>().CreateAsync(
                    new CreatePayment(PaymentDirection.In, collection.Value, PaymentMethod.Cash, today, cod,
                        PartyId: current.PartyId, Reference: null, Note: $"Collected on delivery — {current.Number}",
                        Allocations: [new PaymentAllocationInput(AllocationTargetType.SalesInvoice, invoiceId, cod)],
                        OwnerTopUp: null),
                    ct);
                if (paid.IsFailure)
                    logger.LogWarning("Courier COD for sale {Invoice} not received: {Message}", invoiceId,
                        paid.Error.Message);
                return;
            }
            // Relies on the stage enum's numeric order. Once a sale is at Delivered or later,
            // every outcome is ignored, so a later Returned outcome does not move it.
            if ((int)cur >= (int)DeliveryStage.Delivered) return; // already delivered; nothing to carry
            Result statusResult;
            if (stage == DeliveryStage.Delivered)
            {
                var outstanding = current.GrandTotal - current.PaidAmount
                    - current.RewardRedeemed - current.ReturnSettled;
                var cod = Math.Max(0m, Math.Min(row.CodAmount, outstanding));
                // The collection account is only looked up when there is COD to record. Otherwise
                // the sale is marked delivered with zero collected.
                var collection = cod > 0.005m ? await CollectionAccountAsync(db, sp, row, ct) : null;
                var delivered = await sales.MarkDeliveredAsync(invoiceId,
                    new MarkDelivered(null, CollectedAccountId: collection, CollectedAmount: collection is null ? 0m : cod,
                        CollectedMethod: PaymentMethod.Cash), ct);
                statusResult = delivered.IsFailure ? Result.Failure(delivered.Error) : Result.Success();
            }
            else if ((int)cur >= (int)stage)
            {
                // Non-delivered outcomes never move a sale backwards or repeat its current stage.
                return;
            }
            else
            {
                statusResult = await sales.SetDeliveryStageAsync(invoiceId, stage.Value, ct);
            }
            // Both branches converge here, so a failed stage change is logged once and not
            // retried.
            if (statusResult.IsFailure)
                logger.LogWarning("Courier status {Status} not fully carried to sale {Invoice}: {Message}", row.Outcome,
                    invoiceId, statusResult.Error.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter lets cancellation propagate to the caller, while every other
            // error is swallowed here.
            logger.LogWarning(ex, "Courier status {Status} could not be carried to sale {Invoice}", row.Outcome,
                invoiceId);
        }
    }
}
