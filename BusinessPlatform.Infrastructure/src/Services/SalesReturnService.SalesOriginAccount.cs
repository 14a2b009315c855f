using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesReturnService : ISalesReturnService
{
    // Derive the refund/reversal money account. A sales-origin return's monetary impact must be reversed
    // on whichever account the sale was settled on — not a hardcoded cash account.
    // The invoice may be supplied (create-time, to carry the explicit payment account up onto it); otherwise the default account is resolved.
    private async Task<Domain.Payments.FinancialAccount> ResolveSalesOriginAccountAsync(Guid? salesReturnInvoiceId, CancellationToken ct, Domain.Sales.SalesInvoice? invoice = null)
    {
        // With no invoice supplied, salesReturnInvoiceId is not used here and the default account
        // is returned.
        if (invoice is not null)
        {
            // Picks the account whose payments allocated the most to this invoice; a sale paid 70
            // through one account and 30 through another resolves to the first. Ties have no
            // defined order.
            var allocatedAccountId = await _db.PaymentAllocations.AsNoTracking()
                .Join(_db.Payments.AsNoTracking(), al => al.PaymentId, p => p.Id, (al, p) => new { al, p })
                .Where(x => x.al.TargetType == AllocationTargetType.SalesInvoice && x.al.TargetDocumentId == invoice.Id)
                .GroupBy(x => x.p.FinancialAccountId)
                .OrderByDescending(g => g.Sum(x => x.al.AllocatedAmount))
                .Select(g => (Guid?)g.Key)
                .FirstOrDefaultAsync(ct);
            // A null result means no allocations target this invoice, so the sale counts as
            // unpaid.
            if (allocatedAccountId.HasValue)
            {
                // This query is tracked, unlike the allocation lookup, so the returned account can
                // be changed and saved.
                var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == allocatedAccountId.Value, ct);
                if (account is not null)
                    return account;
            }
        }
        // Null is passed so the resolver falls back to its default account.
        return await FinancialAccountResolver.ResolveAsync(_db, null, ct);
    }
}
