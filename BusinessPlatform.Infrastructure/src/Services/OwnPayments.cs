using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Finds the payments a document took with it, so they can be unwound with it.
/// </summary>
internal static class OwnPayments
{
    /// <summary>
    /// The allocations against this document and the payments behind them.
    /// Refuses when one of those payments was recorded separately from the
    /// document, or also settled other documents.
    /// </summary>
    public static async Task<Result<Found>> ForDocumentAsync(
        AppDbContext db,
        AllocationTargetType targetType,
        Guid documentId,
        string what,
        CancellationToken ct)
    {
        // Every allocation that targets this exact document, of this target type.
        var allocations = await db.PaymentAllocations
            .Where(a => a.TargetType == targetType && a.TargetDocumentId == documentId)
            .ToListAsync(ct);

        // A payment split over several allocations on this document is fetched only once.
        var paymentIds = allocations.Select(a => a.PaymentId).Distinct().ToList();
        // With no allocations the query is skipped and the result is empty, which passes both
        // checks below.
        var payments = paymentIds.Count == 0
            ? []
            : await db.Payments.Where(p => paymentIds.Contains(p.Id)).ToListAsync(ct);
        // A payment with no origin document counts as recorded separately, just like one that
        // comes from another document.
        if (payments.Any(p => p.OriginDocumentId is not { } origin || origin != documentId))
        {
            return Error.Conflict(
                $"Money was recorded against this {what} separately from it. Cancel that " +
                $"{(targetType == AllocationTargetType.SalesInvoice ? "receipt" : "payment")} first " +
                $"(open it under Payments and choose Cancel), then change the {what}.");
        }

        // This looks for any allocation of these payments outside this document; the && skips the
        // query when there are no payments.
        var shared = paymentIds.Count > 0
            && await db.PaymentAllocations.AnyAsync(
                a => paymentIds.Contains(a.PaymentId) && !(a.TargetType == targetType && a.TargetDocumentId == documentId), ct);
        if (shared)
        {
            return Error.Conflict(
                "A payment taken with this " + what + " also settled other bills, so it can't be unwound " +
                "here. Raise a return for the goods instead.");
        }

        // The allocations and payments are the tracked entities loaded above, so the caller can
        // unwind them in the same context.
        return Result.Success(new Found(allocations, payments));
    }

    public sealed record Found(List<PaymentAllocation> Allocations, List<Payment> Payments);
}
