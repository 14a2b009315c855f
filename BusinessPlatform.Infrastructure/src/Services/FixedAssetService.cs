using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Assets;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Domain.Assets;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Fixed assets — a capital purchase recorded to the balance sheet that then ages
/// into a depreciation expense, month by month (that's straight-line — the classic
/// spread-the-cost-over-the-item's-life method).
///
/// The part that's easy to get wrong is that depreciation is a <em>non-cash</em>
/// expense: booking it doesn't touch a single account balance, because the cost was
/// paid in full on day one and the asset account still holds it. What depreciation
/// actually moves is a <em>contra-asset</em> — accumulated depreciation — and that's
/// the trick that makes the balance sheet come out right: the gross cost stays put on
/// the asset account, and the book value is cost minus everything depreciated so far.
///
/// So the run is: compute the target accumulated amount for the run date, book the
/// difference (straight-line, equal instalments, never below salvage). Running it
/// twice in a month does nothing the second time, because the target is a function
/// of the month and the asset, not of what had been booked before, so the run can be
/// safely repeated.
/// </summary>
public sealed partial class FixedAssetService : IFixedAssetService
{
    private readonly IBranchAccess? _branch;
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;

    /// <summary>
    /// The branch is optional. Without it, accounts resolve as for the owner and the branch
    /// permission checks are skipped.
    /// </summary>
    public FixedAssetService(AppDbContext db, INumberingService numbering,
        IJournalService journal, IBranchAccess? branch = null)
    {
        _db = db;
        _numbering = numbering;
        _journal = journal;
        _branch = branch;
    }

    /// <summary>
    /// These ledger accounts are created on first use by their code, so no setup is needed before
    /// the first purchase.
    /// </summary>
    private Task<Guid> AssetAccountAsync(CancellationToken ct)
        => _journal.EnsureAccountByCodeAsync("1500", "Fixed Assets",
            AccountType.Asset, NormalBalance.Debit, ControlAccountType.FixedAsset, ct);
    private Task<Guid> AccumDepAccountAsync(CancellationToken ct)
        => _journal.EnsureAccountByCodeAsync("1590", "Accumulated Depreciation",
            AccountType.Asset, NormalBalance.Credit, ControlAccountType.AccumulatedDepreciation, ct);
    private Task<Guid> DepExpenseAccountAsync(CancellationToken ct)
        => _journal.EnsureAccountByCodeAsync("6400", "Depreciation Expense",
            AccountType.Expense, NormalBalance.Debit, ControlAccountType.DepreciationExpense, ct);
    private Task<Guid> DisposalGainAccountAsync(CancellationToken ct)
        => _journal.EnsureAccountByCodeAsync("4920", "Gain on Asset Disposal",
            AccountType.Income, NormalBalance.Credit, ControlAccountType.AssetDisposalGain, ct);
    private Task<Guid> DisposalLossAccountAsync(CancellationToken ct)
        => _journal.EnsureAccountByCodeAsync("6600", "Loss on Asset Disposal",
            AccountType.Expense, NormalBalance.Debit, ControlAccountType.AssetDisposalLoss, ct);

    /// <summary>Cost that's left to depreciate, spread evenly across the life.</summary>
    private static decimal Monthly(FixedAsset a)
        => a.UsefulLifeMonths <= 0 ? 0m
            : Math.Round(a.DepreciableBase / a.UsefulLifeMonths, 2, MidpointRounding.AwayFromZero);

    /// <summary>Whole months from the purchase to the given date, floored at zero.</summary>
    private static int MonthsElapsed(DateOnly purchase, DateOnly asOf)
    {
        // Only the calendar month counts and the day is ignored. A purchase on the 31st reaches
        // one month on the 1st of the next month, and the purchase month itself gives zero.
        int months = (asOf.Year - purchase.Year) * 12 + (asOf.Month - purchase.Month);
        return months < 0 ? 0 : months;
    }

    // Straight-line: equal instalments, never more than the cost, and never less
    // than the salvage value. <c>DepreciableBase</c> is cost minus salvage, and
    // <c>AccumulatedDepreciation</c> never exceeds it, so the book value naturally
    // floors at salvage.
    private static decimal TargetAccumulated(FixedAsset a, DateOnly asOf)
    {
        // Months are capped at the useful life. Example: cost 1200, salvage 0, life 36 gives a
        // monthly 33.33. At month 35 the target is 1166.55, and at month 36 it jumps to the full
        // 1200. The last instalment is therefore 33.45 and absorbs the rounding.
        var months = Math.Min(MonthsElapsed(a.PurchaseDate, asOf), a.UsefulLifeMonths);
        if (months >= a.UsefulLifeMonths) return a.DepreciableBase; // fully depreciated
        return Math.Min(Math.Round(Monthly(a) * months, 2, MidpointRounding.AwayFromZero),
            a.DepreciableBase);
    }

    /// <summary>
    /// Gain or loss is reported only for a disposed asset with recorded proceeds. After disposal
    /// the net book value is unchanged, so proceeds minus it matches the booked gain.
    /// </summary>
    private static FixedAssetDto ToDto(FixedAsset a) => new(
        a.Id, a.Number, a.Name, a.Category, a.PurchaseDate, a.Cost, a.SalvageValue,
        a.UsefulLifeMonths, a.AccumulatedDepreciation, a.NetBookValue, Monthly(a), a.Status,
        a.DisposalDate, a.DisposalProceeds,
        a.Status == FixedAssetStatus.Disposed && a.DisposalProceeds is { } p
            ? Math.Round(p - a.NetBookValue, 2, MidpointRounding.AwayFromZero)
            : (decimal?)null,
        a.Note, a.CancelReason);

    public async Task<AssetSummaryDto> SummaryAsync(CancellationToken ct)
    {
        // In use only — a disposed asset no longer sits on the balance sheet.
        var agg = await _db.FixedAssets.AsNoTracking()
            .Where(a => a.Status == FixedAssetStatus.Active)
            .GroupBy(a => 1)
            .Select(g => new { Count = g.Count(), Cost = g.Sum(x => x.Cost),
                Accum = g.Sum(x => x.AccumulatedDepreciation) })
            .SingleOrDefaultAsync(ct);
        // A constant GroupBy lets count and sums come back in one query. With no assets in use
        // there is no group, and the result is all zeros.
        return agg is null
            ? new AssetSummaryDto(0, 0m, 0m, 0m)
            : new AssetSummaryDto(agg.Count, agg.Cost, agg.Accum, agg.Cost - agg.Accum);
    }

    public async Task<IReadOnlyList<FixedAssetDto>> ListAsync(CancellationToken ct)
        => (await _db.FixedAssets.AsNoTracking()
            .OrderBy(a => a.Status).ThenByDescending(a => a.PurchaseDate).ThenByDescending(a => a.Number)
            .ToListAsync(ct)).Select(ToDto).ToList();

    public Task<Result<FixedAssetDto>> CreateAsync(CreateFixedAsset input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CreateCoreAsync(input, token), ct);

    private async Task<Result<FixedAssetDto>> CreateCoreAsync(CreateFixedAsset input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Asset name is required.");
        if (input.Cost <= 0) return Error.Validation("Asset cost must be positive.");
        // Salvage may equal cost, which leaves a depreciable base of zero and nothing to
        // depreciate.
        if (input.SalvageValue < 0 || input.SalvageValue > input.Cost)
            return Error.Validation("Salvage value must be between 0 and the cost.");
        if (input.UsefulLifeMonths <= 0)
            return Error.Validation("Useful life (months) must be greater than zero.");

        var account = await ThroughAsync(input.FinancialAccountId, ct);
        if (account.IsFailure) return account.Error;

        var asset = new FixedAsset
        {
            Number = await _numbering.NextAsync("FA", input.PurchaseDate, ct),
            Name = input.Name.Trim(),
            Category = input.Category,
            PurchaseDate = input.PurchaseDate,
            Cost = input.Cost,
            SalvageValue = input.SalvageValue,
            UsefulLifeMonths = input.UsefulLifeMonths,
            AccumulatedDepreciation = 0m,
            Status = FixedAssetStatus.Active,
            Note = input.Note,
        };
        _db.FixedAssets.Add(asset);

        // CurrentBalance is kept in step with the ledger credit below, which lowers the paying
        // account by the cost.
        account.Value.CurrentBalance -= input.Cost;

        var lines = new List<JournalLineInput>
        {
            new(await AssetAccountAsync(ct), input.Cost, 0m, null, $"Asset: {asset.Name}"),
            new(account.Value.LedgerAccountId, 0m, input.Cost, null, "Asset purchase"),
        };
        var post = await _journal.PostAsync(input.PurchaseDate, JournalSource.Manual, null,
            asset.Id, "Asset purchase " + asset.Number, lines, ct);
        if (post.IsFailure) return post.Error;

        // Saving comes last, so a failed validation or post returns before anything is written.
        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(asset));
    }

    public Task<Result<DepreciationRunResultDto>> RunDepreciationAsync(DateOnly asOf, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // The business clock's date, not the server date, limits how far a run may reach.
            if (asOf > (await BusinessClock.TodayAsync(_db, token)).Item1)
                return Result.Failure<DepreciationRunResultDto>(
                    Error.Validation("Depreciation can't be run for a future date."));

            // Ids are read and locked in ascending order so that concurrent runs take the
            // per-asset locks in the same sequence. Reading them first keeps the lock set fixed
            // before any asset row is loaded.
            var ids = await _db.FixedAssets.Where(a => a.Status == FixedAssetStatus.Active)
                .Select(a => a.Id).OrderBy(a => a).ToListAsync(token);
            foreach (var id in ids)
                await UnitOfWork.LockDocumentAsync(_db, "fixed-asset", id, token);

            // Assets are reloaded after locking and the status is checked again, because an asset
            // can be disposed or cancelled between the id query and acquiring its lock. Such an
            // asset then drops out here.
            var due = await _db.FixedAssets
                .Where(a => ids.Contains(a.Id) && a.Status == FixedAssetStatus.Active)
                .ToListAsync(token);

            decimal total = 0m;
            int affected = 0;
            foreach (var a in due)
            {
                var target = TargetAccumulated(a, asOf);
                // The amount is the target minus what is already booked, so a repeat run for the
                // same month gives zero. A run dated earlier than a previous one gives a negative
                // amount, which is skipped rather than reversed.
                var amount = target - a.AccumulatedDepreciation;
                // Anything under half a cent counts as nothing due, so rounding dust never
                // produces a journal line or moves LastDepreciatedOn.
                if (amount <= 0.005m) continue;
                a.AccumulatedDepreciation += amount;
                a.LastDepreciatedOn = asOf;
                total += amount;
                affected++;
            }

            // When no asset is due, no entry is posted and nothing is saved, so an empty run
            // leaves no trace in the ledger.
            if (affected > 0)
            {
                var lines = new List<JournalLineInput>
                {
                    new(await DepExpenseAccountAsync(token), total, 0m, null, "Depreciation"),
                    new(await AccumDepAccountAsync(token), 0m, total, null, "Accumulated depreciation"),
                };
                // One combined entry covers every asset in the run. Each asset's share shows only
                // in its own AccumulatedDepreciation, not as a separate journal line.
                var post = await _journal.PostAsync(asOf, JournalSource.Manual, null, null,
                    $"Depreciation run {asOf:yyyy-MM-dd}", lines, token);
                if (post.IsFailure) return Result.Failure<DepreciationRunResultDto>(post.Error);

                await _db.SaveChangesAsync(token);
            }

            return Result.Success(new DepreciationRunResultDto(affected, total, asOf));
        }, ct);

    public Task<Result<FixedAssetDto>> DisposeAsync(Guid id, DisposeFixedAsset input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => DisposeCoreAsync(id, input, token), ct);

    private async Task<Result<FixedAssetDto>> DisposeCoreAsync(Guid id, DisposeFixedAsset input, CancellationToken ct)
    {
        await UnitOfWork.LockDocumentAsync(_db, "fixed-asset", id, ct);
        var asset = await _db.FixedAssets.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (asset is null) return Error.NotFound("Asset not found.");
        if (asset.Status == FixedAssetStatus.Disposed)
            return Error.Conflict("This asset has already been disposed.");
        if (asset.Status != FixedAssetStatus.Active)
            return Error.Conflict("This asset was cancelled, so there is nothing to dispose.");
        if (input.Date < asset.PurchaseDate)
            return Error.Validation("An asset can't be disposed of before the day it was bought.");
        // Depreciation already booked runs through `LastDepreciatedOn`, so a
        // disposal can't be backdated into a period that has already been charged.
        if (asset.LastDepreciatedOn is { } booked && input.Date < booked)
            return Error.Validation($"Depreciation is already booked up to {booked:yyyy-MM-dd}, so the disposal can't be dated before that.");

        // Negative proceeds are treated as zero, and positive proceeds are converted through
        // Money.ToPoisha before any arithmetic.
        var proceeds = input.Proceeds < 0 ? 0m : Money.ToPoisha(input.Proceeds);

        // With branch access in play, the disposal has to be allowed on the account the
        // purchase was paid from. When that account can't be found, a user pinned to a
        // branch can't dispose of the asset; only the owner can.
        if (_branch is not null)
        {
            // A null here means the paying account could not be found, which the branch check
            // below handles.
            var paidFrom = await PaidFromAsync(asset, ct);
            if (paidFrom is { } acc)
            {
                var notYours = await _branch.PostThroughAccountAsync(acc, ct);
                if (notYours is not null && notYours.IsFailure) return notYours.Error;
            }
            else if ((await _branch.GetAsync(ct)).PinnedBranchId is not null)
            {
                return Error.Forbidden("Only the owner can dispose of this asset.");
            }
        }

        // What's left of the asset on the books: everything paid less what it has
        // been written down by. `NetBookValue` is exactly that.
        var net = asset.NetBookValue;
        // Example: cost 1000, accumulated 400, net 600, proceeds 700 gives a gain of 100. The
        // entry is debit cash 700 and accumulated depreciation 400, against credit asset 1000 and
        // gain 100, so both sides total 1100.
        var gain = Math.Round(proceeds - net, 2, MidpointRounding.AwayFromZero);
        var accumDep = asset.AccumulatedDepreciation;

        var lines = new List<JournalLineInput>();

        // With no proceeds, no financial account is resolved or touched, so a write-off needs no
        // paying account. The whole net value then becomes the loss.
        if (proceeds > 0.005m)
        {
            var account = await ThroughAsync(input.FinancialAccountId, ct);
            if (account.IsFailure) return account.Error;

            account.Value.CurrentBalance += proceeds;
            lines.Add(new(account.Value.LedgerAccountId, proceeds, 0m, null, "Asset sale proceeds"));
        }

        // Take the accumulated depreciation off the balance sheet along with the cost.
        if (accumDep > 0.005m)
            lines.Add(new(await AccumDepAccountAsync(ct), accumDep, 0m, null,
                "Remove accumulated depreciation"));

        // The whole cost comes off, wherever the money came from.
        lines.Add(new(await AssetAccountAsync(ct), 0m, asset.Cost, null, $"Dispose: {asset.Name}"));

        if (gain > 0.005m)
            lines.Add(new(await DisposalGainAccountAsync(ct), 0m, gain, null, "Gain on disposal"));
        else if (gain < -0.005m)
            lines.Add(new(await DisposalLossAccountAsync(ct), -gain, 0m, null, "Loss on disposal"));

        // The status changes before posting. If posting fails, the method returns before
        // SaveChangesAsync.
        asset.Status = FixedAssetStatus.Disposed;
        asset.DisposalDate = input.Date;
        asset.DisposalProceeds = proceeds;
        // An empty note keeps the existing one instead of blanking it.
        if (!string.IsNullOrWhiteSpace(input.Note)) asset.Note = input.Note;

        var post = await _journal.PostAsync(input.Date, JournalSource.Manual, null, asset.Id,
            "Asset disposal " + asset.Number, lines, ct);
        if (post.IsFailure) return post.Error;

        await _db.SaveChangesAsync(ct);
        return Result.Success(ToDto(asset));
    }

    /// <summary>
    /// Edit the details of an asset that is still in use. The name, category and note
    /// can always change. The cost, date, salvage value, life and paying account can
    /// only change while no depreciation has been booked; a change to the cost, date
    /// or paying account reverses the original purchase entry and books it again.
    /// </summary>
    public Task<Result<FixedAssetDto>> UpdateAsync(Guid id, UpdateFixedAsset input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            await UnitOfWork.LockDocumentAsync(_db, "fixed-asset", id, token);
            var asset = await _db.FixedAssets.FirstOrDefaultAsync(a => a.Id == id, token);
            if (asset is null) return Result.Failure<FixedAssetDto>(Error.NotFound("Asset not found."));
            if (asset.Status != FixedAssetStatus.Active)
                return Result.Failure<FixedAssetDto>(Error.Conflict("Only an asset still in use can be changed."));
            if (string.IsNullOrWhiteSpace(input.Name))
                return Result.Failure<FixedAssetDto>(Error.Validation("Asset name is required."));
            if (input.Cost <= 0)
                return Result.Failure<FixedAssetDto>(Error.Validation("Asset cost must be positive."));
            if (input.SalvageValue < 0 || input.SalvageValue > input.Cost)
                return Result.Failure<FixedAssetDto>(Error.Validation("Salvage value must be between 0 and the cost."));
            if (input.UsefulLifeMonths <= 0)
                return Result.Failure<FixedAssetDto>(Error.Validation("Useful life (months) must be greater than zero."));

            // When the asset stays on the account it was paid from, that account is used
            // as it stands; a branch must still be allowed to post through it.
            Domain.Payments.FinancialAccount? ownAccount = null;
            var paidFrom = await PaidFromAsync(asset, token);
            if (paidFrom is { } own
                && (input.FinancialAccountId is null || input.FinancialAccountId == own))
            {
                // Query filters are bypassed, and the business is matched explicitly instead, so
                // the row is still confined to the current business.
                ownAccount = await _db.FinancialAccounts.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(a => a.Id == own && a.BusinessId == _db.CurrentBusinessId, token);
            }

            Domain.Payments.FinancialAccount account;
            if (ownAccount is not null)
            {
                if (_branch is not null)
                {
                    var notYours = await _branch.PostThroughAccountAsync(ownAccount.Id, token);
                    if (notYours is not null && notYours.IsFailure)
                        return Result.Failure<FixedAssetDto>(notYours.Error);
                }
                account = ownAccount;
            }
            else
            {
                // With no account requested, this falls back to the account the purchase was paid
                // from. A null from both leaves the choice to the resolver.
                var resolved = await ThroughAsync(input.FinancialAccountId ?? paidFrom, token);
                if (resolved.IsFailure) return Result.Failure<FixedAssetDto>(resolved.Error);
                account = resolved.Value!;
            }

            // Salvage and life count here as well, so that they too are frozen once any
            // depreciation is booked.
            var moneyAffected = input.Cost != asset.Cost || input.PurchaseDate != asset.PurchaseDate
                || input.SalvageValue != asset.SalvageValue || input.UsefulLifeMonths != asset.UsefulLifeMonths
                || (paidFrom is { } prev && prev != account.Id);

            asset.Name = input.Name.Trim();
            asset.Category = input.Category;
            asset.Note = input.Note;

            if (moneyAffected)
            {
                // Once depreciation exists, changing cost, date, salvage or life would make the
                // booked accumulated amount disagree with TargetAccumulated for the new figures.
                if (asset.AccumulatedDepreciation > 0m)
                    return Result.Failure<FixedAssetDto>(Error.Conflict(
                        "Depreciation is already booked on this asset, so its cost, date and life "
                        + "can't change. Only the name, category and note can."));

                // Undo what booking the purchase did, give the old account its money back,
                // then book the purchase again with the new figures.
                if (input.Cost != asset.Cost || input.PurchaseDate != asset.PurchaseDate
                    || (paidFrom is not null && paidFrom != account.Id))
                {
                    // The reversal is looked up by the asset id, the "Asset purchase " prefix and
                    // the stored purchase date. It must therefore run before PurchaseDate is
                    // overwritten below, or the original entry would no longer match.
                    var reversed = await _journal.ReverseBySourceIdAsync(asset.Id,
                        "Asset purchase ", asset.PurchaseDate, "Corrected " + asset.Number, token);
                    if (reversed.IsFailure) return Result.Failure<FixedAssetDto>(reversed.Error);
                    if (paidFrom is { } old)
                    {
                        var oldFa = await _db.FinancialAccounts.IgnoreQueryFilters()
                            .FirstAsync(a => a.Id == old && a.BusinessId == _db.CurrentBusinessId, token);
                        // The old account gets back the old cost, which is why this runs before
                        // asset.Cost takes the new value. When old and new accounts are the same
                        // tracked row, this credit and the debit below both land on it, for a net
                        // change of old cost minus new cost.
                        oldFa.CurrentBalance += asset.Cost;
                    }

                    account.CurrentBalance -= input.Cost;
                    var post = await _journal.PostAsync(input.PurchaseDate, JournalSource.Manual,
                        null, asset.Id, "Asset purchase " + asset.Number,
                        [new(await AssetAccountAsync(token), input.Cost, 0m, null, $"Asset: {asset.Name}"),
                         new(account.LedgerAccountId, 0m, input.Cost, null, "Asset purchase")], token);
                    if (post.IsFailure) return Result.Failure<FixedAssetDto>(post.Error);
                }

                asset.Cost = input.Cost;
                asset.PurchaseDate = input.PurchaseDate;
                asset.SalvageValue = input.SalvageValue;
                asset.UsefulLifeMonths = input.UsefulLifeMonths;
            }

            await _db.SaveChangesAsync(token);
            return Result.Success(ToDto(asset));
        }, ct);

    /// <summary>
    /// Cancel an asset entered by mistake, rather than selling or writing it off.
    ///
    /// Disposal is the wrong tool for this and the distinction matters: disposing
    /// books a gain or loss against what's left of an asset that genuinely changed
    /// hands, which is a true statement. An asset entered in error never changed hands —
    /// booking a "loss on disposal" for it would be a false one in the books. Cancelling
    /// reverses what the purchase booked and leaves the account exactly as if it
    /// had never been entered.
    ///
    /// Only while nothing has been written down yet. Once depreciation has been
    /// booked there *is* something against it, and the right move is to dispose of it.
    /// </summary>
    public Task<Result<FixedAssetDto>> CancelAsync(Guid id, CancelRecord input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            await UnitOfWork.LockDocumentAsync(_db, "fixed-asset", id, token);
            var asset = await _db.FixedAssets.FirstOrDefaultAsync(a => a.Id == id, token);
            if (asset is null) return Result.Failure<FixedAssetDto>(Error.NotFound("Asset not found."));
            if (asset.Status == FixedAssetStatus.Cancelled)
                return Result.Failure<FixedAssetDto>(Error.Conflict("This asset is already cancelled."));
            if (asset.Status == FixedAssetStatus.Disposed)
                return Result.Failure<FixedAssetDto>(Error.Conflict(
                    "This asset was sold or written off, so it can't be cancelled."));
            // Cancelling requires that nothing has been written down. Otherwise the reversal would
            // leave accumulated depreciation with nothing behind it.
            if (asset.AccumulatedDepreciation > 0m)
                return Result.Failure<FixedAssetDto>(Error.Conflict(
                    "Depreciation is already booked on this asset. Record it as sold or written off instead."));

            // A branch has to be allowed to post through the account the purchase was
            // paid from before that purchase can be reversed.
            var paidFrom = await PaidFromAsync(asset, token);
            if (_branch is not null && paidFrom is { } cancelFrom)
            {
                var notYours = await _branch.PostThroughAccountAsync(cancelFrom, token);
                if (notYours is not null && notYours.IsFailure)
                    return Result.Failure<FixedAssetDto>(notYours.Error);
            }

            // Undo the purchase the same way `UpdateAsync` reverses it — one
            // reversing entry, so the audit trail shows what actually happened: the
            // asset was given the cost and then taken back, not quietly edited away.
            var reversed = await _journal.ReverseBySourceIdAsync(asset.Id,
                "Asset purchase ", asset.PurchaseDate, "Cancelled " + asset.Number, token);
            if (reversed.IsFailure) return Result.Failure<FixedAssetDto>(reversed.Error);

            // The purchase reduced the paying account's `CurrentBalance`; reversing the
            // ledger entry doesn't restore it, so it is put back here.
            if (paidFrom is not null)
            {
                // The paying account receives back the asset's current cost, which is the amount
                // the latest purchase entry took from it.
                var acc = await _db.FinancialAccounts.IgnoreQueryFilters()
                    .FirstAsync(a => a.Id == paidFrom && a.BusinessId == _db.CurrentBusinessId, token);
                acc.CurrentBalance += asset.Cost;
            }

            asset.Status = FixedAssetStatus.Cancelled;
            asset.CancelledAtUtc = DateTimeOffset.UtcNow;
            // The reason is trimmed and cut to at most 256 characters. A blank reason is stored as
            // null.
            asset.CancelReason = string.IsNullOrWhiteSpace(input.Reason) ? null
                : input.Reason.Trim()[..Math.Min(256, input.Reason.Trim().Length)];
            await _db.SaveChangesAsync(token);
            return Result.Success(ToDto(asset));
        }, ct);

    /// <summary>
    /// The financial account an asset's money moves through. With branch access the
    /// resolver picks an account the branch may post to; without it (report builders,
    /// seeders, anything that isn't a route's request) the account resolves as though
    /// the owner were asking.
    /// </summary>
    /// <summary>
    /// The money account the asset was paid from: the one whose ledger the standing (not
    /// reversed) purchase journal credited. Null when it can't be found.
    /// </summary>
    private async Task<Guid?> PaidFromAsync(FixedAsset asset, CancellationToken ct)
    {
        var memo = "Asset purchase " + asset.Number;
        var ledger = await _db.JournalEntries.AsNoTracking()
            .Where(j => j.SourceDocumentId == asset.Id && !j.IsReversal && j.Memo == memo
                        && !_db.JournalEntries.Any(r => r.IsReversal && r.ReversesJournalEntryId == j.Id))
            .OrderByDescending(j => j.PostedAtUtc)
            .SelectMany(j => j.Lines.Where(l => l.Credit > 0).Select(l => (Guid?)l.AccountId))
            .FirstOrDefaultAsync(ct);
        if (ledger is null) return null;
        return await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.LedgerAccountId == ledger).Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct);
    }

    private async Task<Result<BusinessPlatform.Domain.Payments.FinancialAccount>> ThroughAsync(Guid? requested, CancellationToken ct)
    {
        // With branch access, the resolver returns its own failure. Without it, a missing account
        // becomes the validation error below.
        if (_branch is not null)
            return await FinancialAccountResolver.ResolveForPostingAsync(_db, _branch, requested, ct);

        var account = await FinancialAccountResolver.ResolveAsync(_db, requested, ct);
        return account is null
            ? Error.Validation("No financial account configured. Add one in Settings → Accounts.")
            : Result.Success(account);
    }
}
