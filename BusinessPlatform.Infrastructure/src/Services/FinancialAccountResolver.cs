using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Works out which financial account a write should use.
/// </summary>
internal static class FinancialAccountResolver
{
    /// <summary>
    /// The account a posting goes through. A named account wins. Otherwise a van
    /// seller uses the van's cash account, then the caller's own drawer, then the
    /// best active account of the working branch that is not another user's drawer.
    /// </summary>
    public static async Task<Result<FinancialAccount>> ResolveForPostingAsync(
        AppDbContext db,
        IBranchAccess branch,
        Guid? requested,
        CancellationToken ct)
    {
        if (requested == null || requested == Guid.Empty)
        {
            var scope = await branch.GetAsync(ct);
            if (scope.Van is { } van)
            {
                // A van seller with no cash account, or one that is switched off, gets no fallback
                // to a branch account, so van takings never land in a branch till.
                if (van.CashAccountId is not { } mine)
                    return BranchAccess.NoVanYet();

                var account = await db.FinancialAccounts
                    .FirstOrDefaultAsync(a => a.Id == mine && a.IsActive, ct);
                if (account == null) return BranchAccess.NoVanYet();
                requested = account.Id;
            }
            else
            {
                // A missing or switched-off own drawer is not an error here; resolution falls
                // through to the branch's best account.
                if (scope.Drawers?.Own is { } ownDrawer)
                {
                    var own = await db.FinancialAccounts
                        .FirstOrDefaultAsync(a => a.Id == ownDrawer && a.IsActive, ct);
                    if (own != null) requested = own.Id;
                }

                if (requested == null || requested == Guid.Empty)
                {
                    var working = await branch.CurrentOrDefaultAsync(ct);
                    var drawers = (await branch.GetAsync(ct)).Drawers;
                    // Other users' drawers are left out only when the caller is not the owner; an
                    // owner may post through any drawer.
                    var others = drawers is not null && !drawers.IsOwner
                        ? drawers.Others.ToList()
                        : new List<Guid>();

                    var requestedAccount = await db.FinancialAccounts
                        .Where(a => a.IsActive && (a.BranchId == working || a.BranchId == null))
                        .Where(a => !others.Contains(a.Id))
                        .OrderBy(a => a.BranchId == null)
                        .ThenByDescending(a => a.IsDefault)
                        .ThenBy(a => a.Type)
                        .ThenBy(a => a.Name)
                        .FirstOrDefaultAsync(ct);

                    if (requestedAccount is null)
                        return Result.Failure<FinancialAccount>(Error.Validation(
                            "No financial account configured. Add one in Settings → Accounts."));

                    requested = requestedAccount.Id;
                }
            }
        }

        // Every path, named or derived, is loaded again here, so a named id still gets the
        // not-found and switched-off checks.
        var entity = await db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == requested, ct);
        if (entity == null)
            return Result.Failure<FinancialAccount>(Error.NotFound("Account not found."));
        if (!entity.IsActive)
            return Result.Failure<FinancialAccount>(Error.Validation(
                $"{entity.Name} is switched off — pick another account."));

        // Access is checked last, after the account is known to exist and be active, so a failure
        // here concerns permission only.
        var posting = await branch.PostThroughAccountAsync(entity.Id, ct);
        if (posting.IsFailure)
            return Result.Failure<FinancialAccount>(posting.Error);

        return Result.Success(entity);
    }

    public static async Task<FinancialAccount?> ResolveAsync(
        AppDbContext db, Guid? requested, CancellationToken ct)
    {
        // An explicitly chosen account must be valid. Silently falling back to the
        // default would mean a user picks "bKash" and their payment quietly lands
        // in the main cash till — precisely the mistake this feature exists to stop.
        if (requested.HasValue && requested.Value != Guid.Empty)
        {
            var account = await db.FinancialAccounts
                .FirstOrDefaultAsync(a => a.Id == requested.Value, ct);
            if (account == null)
                throw new BusinessRuleException(
                    "যে হিসাবটি বেছে নেওয়া হয়েছে সেটি আর নেই। অন্য হিসাব বেছে নিন। The account picked no longer exists. Pick another account.");
            if (!account.IsActive)
                throw new BusinessRuleException(
                    $"'{account.Name}' বন্ধ করা আছে, অন্য হিসাব বেছে নিন। '{account.Name}' is switched off. Pick another account.");
            return account;
        }

        // With nothing named, the first active account by default flag, then type and name, across
        // all branches; null when none is active.
        return await db.FinancialAccounts
            .OrderByDescending(a => a.IsDefault)
            .ThenBy(a => a.Type)
            .ThenBy(a => a.Name)
            .FirstOrDefaultAsync(a => a.IsActive, ct);
    }

    /// <summary>
    /// The account for the caller: with none named, the van's cash account or the
    /// caller's own drawer; otherwise the named or default account. The caller's
    /// drawer access is checked before it is returned.
    /// </summary>
    public static async Task<Result<FinancialAccount>> ResolveForCallerAsync(
        AppDbContext db,
        IBranchAccess branch,
        Guid? requested,
        CancellationToken ct)
    {
        var scope = await branch.GetAsync(ct);
        FinancialAccount? account = null;

        if (requested == null || requested == Guid.Empty)
        {
            // The van's cash account wins over the caller's own drawer; if the chosen one is
            // missing or switched off, the named or default account is used.
            if ((scope.Van?.CashAccountId ?? scope.Drawers?.Own) is { } mine)
            {
                account = await db.FinancialAccounts
                    .FirstOrDefaultAsync(a => a.Id == mine && a.IsActive, ct);
            }
        }

        // A failed named account throws a BusinessRuleException instead of returning a failure.
        account ??= await ResolveAsync(db, requested, ct);

        if (account == null)
            return Error.Validation(
                "No financial account configured. Add one in Settings → Accounts.");

        // A non-null guard result is returned to the caller as the failure.
        var guard = await branch.GuardDrawerAsync(account.Id, ct);
        if (guard is { } error)
            return error;

        return Result.Success(account);
    }
}
