using System.Linq.Expressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Loads one payment by id and resolves the payments it replaced and was replaced by.
    /// </summary>
    public async Task<Result<PaymentDto>> GetAsync(Guid id, CancellationToken ct = default)
    {
        // Only the listed columns are read, untracked. FirstAsync throws when no payment has this
        // id, so a missing id surfaces as an exception rather than a failed Result.
        var projected = await _db.Payments.AsNoTracking().Where(x => x.Id == id)
            .Select(x => new
            {
                x.Id, x.Number, x.Direction, x.PartyId, x.FinancialAccountId, x.Method, x.Date, x.Amount,
                x.AllocatedAmount, x.Reference, x.Status, x.ChequeNo, x.ChequeBank, x.ChequeDate,
                x.ChequeStatus, x.ReplacesPaymentId, x.ReplacedByPaymentId
            }).FirstAsync(ct);
        // Both replacement links are resolved in one call. Either id may be null when the payment
        // has no such link.
        var links = await DocumentLinks.ForPaymentsAsync(_db, new[] { projected.ReplacesPaymentId, projected.ReplacedByPaymentId }, ct);
        return Result.Success(new PaymentDto(
            projected.Id, projected.Number, projected.Direction, projected.PartyId, projected.FinancialAccountId,
            projected.Method, projected.Date, projected.Amount, projected.AllocatedAmount, projected.Reference,
            null, null, null,
            projected.Status, links.Of(projected.ReplacesPaymentId), links.Of(projected.ReplacedByPaymentId),
            projected.ChequeNo, projected.ChequeBank, projected.ChequeDate, projected.ChequeStatus));
    }
}
