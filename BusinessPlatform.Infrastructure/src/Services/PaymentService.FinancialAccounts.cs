using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Lists the accounts the caller may see, default accounts first, then by name. Visibility
    /// comes from the caller's branch access, so two users can get different lists.
    /// </summary>
    public async Task<IReadOnlyList<FinancialAccountDto>> GetFinancialAccountsAsync(CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        Guid? branchId = access.FilterBranchId;
        bool van = access.IsVanSeller;
        // Guid.Empty stands in when there is no van, so a van seller with no cash account assigned
        // matches no row and gets an empty list.
        Guid ownBag = access.Van?.CashAccountId ?? Guid.Empty;

        // I conti senza sede li vedono tutti; le casse/banche solo chi ha accesso alla
        // sede titolare.
        List<FinancialAccountDto> items = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => van ? a.Id == ownBag : (branchId == null || a.BranchId == branchId || a.BranchId == null))
            .OrderByDescending(a => a.IsDefault).ThenBy(a => a.Name)
            .Select(a => new FinancialAccountDto(a.Id, a.Name, a.Type, a.AccountNumber, a.CurrentBalance,
                a.IsDefault, a.IsActive, a.BranchId, a.Provider, a.IsAgent))
            .ToListAsync(ct);

        // Il drawer del POS vede SOLO i cassetti di pagamento ammessi: mai casse, banche
        // né il cassetto di un altro venditore o dell'Owner.
        return access.Drawers is not { } drawers || drawers.IsOwner
            ? items
            : items.Where(a => !drawers.Others.Contains(a.Id)
                    && (!(drawers.Locked && a.Type == FinancialAccountType.Cash) || a.Id == drawers.Own))
                .OrderByDescending(a => a.IsDefault).ThenBy(a => a.Name).ToList();
    }

    /// <summary>
    /// Returns null both when no payment id is given and when no payment with that id exists.
    /// </summary>
    private async Task<DocumentLink?> LinkAsync(Guid? paymentId, CancellationToken ct)
    {
        if (paymentId is not { } linked) return null;
        return await _db.Payments.AsNoTracking()
            .Where(p => p.Id == linked)
            .Select(p => new DocumentLink(p.Id, p.Number))
            .FirstOrDefaultAsync(ct);
    }
}
