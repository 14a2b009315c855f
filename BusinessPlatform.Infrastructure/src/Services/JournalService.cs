using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Posts journal vouchers, enforcing double-entry at the boundary.</summary>
public sealed class JournalService : IJournalService
{
    private readonly AppDbContext _db;
    private readonly ITenantContext _tenant;
    private readonly INumberingService _numbering;
    private readonly IBranchAccess _branch;

    public JournalService(AppDbContext db, ITenantContext tenant, INumberingService numbering, IBranchAccess branch)
    {
        _db = db;
        _tenant = tenant;
        _numbering = numbering;
        _branch = branch;
    }

    private const decimal Tolerance = 0.005m;

    /// <summary>The leg that books a residual within tolerance to the rounding-difference account, or null
    /// when the legs already balance.</summary>
    private async Task<JournalLineInput?> CloseResidualAsync(decimal debit, decimal credit, CancellationToken ct)
    {
        // Rounded to 4 places to match the stored scale. Example: debit 100.0000 and credit
        // 100.0030 give a residual of 0.0030, which becomes a 0.0030 debit on the rounding
        // account.
        decimal residual = Math.Round(credit - debit, 4);
        if (residual == 0m) return null;

        // The residual leg books to the rounding-difference control account, which is created with
        // code 6900 if the business has none yet.
        Guid rounding = await EnsureControlAccountAsync(ControlAccountType.RoundOff, "6900", "Rounding Difference",
            AccountType.Expense, NormalBalance.Debit, ct);
        return residual > 0m
            ? new JournalLineInput(rounding, residual, 0m, null, "Rounding difference")
            : new JournalLineInput(rounding, 0m, -residual, null, "Rounding difference");
    }

    public async Task<Result> PostAsync(DateOnly date, JournalSource source, AllocationTargetType? sourceType, Guid? sourceId,
        string? memo, IReadOnlyList<JournalLineInput> lines, CancellationToken ct)
    {
        if (lines.Count == 0) return Result.Failure(Error.Validation("A journal voucher needs at least one line."));

        // Money columns store at 18,4, so normalise both legs to that scale before summing.
        lines = ToStoredScale(lines);

        // Locked-period check runs after rounding but before the duplicate check, so a locked date
        // fails even for a document that already posted.
        if (await BooksLock.CheckAsync(_db, _tenant.BusinessId, date, ct) is { } fiscal) return Result.Failure(fiscal);

        // One journal voucher per document.
        if (sourceType is { } st && sourceId is { } sid &&
            (await _db.JournalEntries.AnyAsync(j => j.SourceDocumentType == st && j.SourceDocumentId == sid && !j.IsReversal, ct)
             || _db.JournalEntries.Local.Any(j => j.SourceDocumentType == st && j.SourceDocumentId == sid && !j.IsReversal)))
            return Result.Success();   // already posted — idempotent

        // Balance is tested after rounding to the stored scale, so inputs like 0.00004 that round
        // to zero cannot tip the comparison.
        decimal debit = lines.Sum(l => l.Debit), credit = lines.Sum(l => l.Credit);
        // A difference of up to 0.005 is accepted and closed by a rounding leg; anything larger
        // rejects the whole voucher.
        if (Math.Abs(debit - credit) > Tolerance)
            return Result.Failure(Error.Conflict($"Journal not balanced: debit {debit} != credit {credit}."));

        // Close the residual before anything else is derived from the lines.
        if (await CloseResidualAsync(debit, credit, ct) is { } residualLeg)
        {
            // Sums are recomputed so debit and credit are exactly equal once the residual leg is
            // included.
            lines = [.. lines, residualLeg];
            debit = lines.Sum(l => l.Debit);
            credit = lines.Sum(l => l.Credit);
        }

        var entry = new JournalEntry
        {
            BusinessId = _tenant.BusinessId,
            Number = await _numbering.NextAsync("JV", date, ct),
            Date = date,
            Source = source,
            SourceDocumentType = sourceType,
            SourceDocumentId = sourceId,
            Memo = memo,
            // The branch this voucher is recorded at — the current posting branch, never a caller-supplied id.
            BranchId = _branch.PostingBranchId,
            IsPosted = true,
            PostedAtUtc = DateTimeOffset.UtcNow,
        };
        int n = 0;
        foreach (var l in lines)
        {
            // A negative or two-sided line fails the whole voucher even after the entry object is
            // built; nothing has been added to the context yet at this point.
            if (l.Debit < 0 || l.Credit < 0 || (l.Debit > 0 && l.Credit > 0))
                return Result.Failure(Error.Validation("Each journal line must be one-sided and non-negative."));
            // Zero lines are dropped without consuming a line number, so LineNo stays contiguous
            // from 1.
            if (l.Debit == 0 && l.Credit == 0) continue;
            entry.Lines.Add(new JournalLine
            {
                BusinessId = _tenant.BusinessId,
                AccountId = l.AccountId,
                PartyId = l.PartyId,
                Debit = l.Debit,
                Credit = l.Credit,
                Memo = l.Memo,
                LineNo = ++n,
            });
        }
        // Only queued in the context; nothing is written until the caller saves.
        _db.JournalEntries.Add(entry);
        // A real posting advances the party's activity date to at least this voucher's date; imported
        // vouchers are deliberately not stamped.
        if (source != JournalSource.Opening) await StampPartyActivityAsync(lines, date, ct);
        return Result.Success();
    }

    /// <summary>
    /// Stamps <c>Party.LastActivityOn</c> upward for every party touched by these journal lines. It never
    /// moves the date backward. Parties already tracked by this context are updated in memory; the rest
    /// are updated in one set-based statement.
    /// </summary>
    private async Task StampPartyActivityAsync(IReadOnlyList<JournalLineInput> lines, DateOnly date, CancellationToken ct)
    {
        var ids = lines.Where(l => l.PartyId is not null).Select(l => l.PartyId!.Value).Distinct().ToList();
        if (ids.Count == 0) return;

        // Tracked parties are updated in memory so the save writes them, instead of a set-based
        // update that the tracked copy would later overwrite.
        var parties = _db.Parties.Local.Where(p => ids.Contains(p.Id)).ToList();
        foreach (var party in parties)
            if (party.LastActivityOn is null || party.LastActivityOn < date)
                party.LastActivityOn = date;

        var untracked = ids.Except(parties.Select(p => p.Id)).ToList();
        if (untracked.Count > 0)
            await _db.Parties.Where(p => untracked.Contains(p.Id) && (p.LastActivityOn == null || p.LastActivityOn < date))
                             .ExecuteUpdateAsync(u => u.SetProperty(p => p.LastActivityOn, date), ct);
    }

    public async Task<Result> ReverseAsync(AllocationTargetType sourceType, Guid sourceId, DateOnly date, string? memo,
        IReadOnlyList<JournalLineInput>? extraLines, CancellationToken ct)
    {
        // SELF-CONTAINED: the original voucher is read straight from the journal, not handed in by the
        // caller, and its lines are swapped here.
        var candidates = await _db.JournalEntries.AsNoTracking()
            .Where(j => j.SourceDocumentType == sourceType && j.SourceDocumentId == sourceId)
            .Select(j => new { j.Id, j.IsReversal, j.BranchId, Lines = j.Lines.Select(l => new { l.AccountId, l.PartyId, l.Debit, l.Credit, l.Memo }).ToList() })
            .ToListAsync(ct);
        // Only the non-reversal row is the original; a reversal of the same document would have no
        // source type here, so this mainly guards against mixed rows.
        var original = candidates.FirstOrDefault(j => !j.IsReversal);
        if (original is null) return Result.Failure(Error.NotFound("This document never posted a journal voucher, so there is nothing to reverse."));

        // Debit and credit are swapped per line so the new voucher mirrors the original exactly.
        var lines = original.Lines
            .Select(l => new JournalLineInput(l.AccountId, l.Credit, l.Debit, l.PartyId, l.Memo)).ToList();
        return await ReverseCoreAsync(new(original.Id, original.BranchId, lines), date, memo, extraLines, ct);
    }

    /// <summary>
    /// Reverses the single manual voucher tied to no source document whose memo equals
    /// <paramref name="originalMemo"/> and whose date is <paramref name="originalDate"/>. Fails when none or
    /// more than one matches.
    /// </summary>
    public async Task<Result> ReverseUntaggedAsync(string originalMemo, DateOnly originalDate, DateOnly date,
        string memo, CancellationToken ct)
    {
        var matches = await _db.JournalEntries.AsNoTracking()
            .Where(j => !j.IsReversal && j.Source == JournalSource.Manual && j.SourceDocumentType == null
                     && j.Memo == originalMemo && j.Date == originalDate)
            .OrderBy(j => j.Id)
            .Select(j => new { j.Id, j.BranchId, Lines = j.Lines.Select(l => new { l.AccountId, l.PartyId, l.Debit, l.Credit, l.Memo }).ToList() })
            .Take(2).ToListAsync(ct);   // one is certainty; two is already an error — never read a third
        if (matches.Count == 0) return Result.Failure(Error.NotFound("No journal voucher of its own was found for this entry, so there is nothing to reverse."));
        if (matches.Count > 1) return Result.Failure(Error.Conflict("More than one journal voucher matches this entry, so it can't be reversed automatically."));
        var original = matches[0];
        var lines = original.Lines.Select(l => new JournalLineInput(l.AccountId, l.Credit, l.Debit, l.PartyId, l.Memo)).ToList();
        return await ReverseCoreAsync(new(original.Id, original.BranchId, lines), date, memo, extraLines: null, ct);
    }

    /// <summary>
    /// Reverses the newest live voucher that carries <paramref name="sourceId"/> without a source document
    /// type and whose memo starts with <paramref name="memoPrefix"/>. A voucher that already has a reversal
    /// is not a candidate.
    /// </summary>
    public async Task<Result> ReverseBySourceIdAsync(Guid sourceId, string memoPrefix, DateOnly date, string memo,
        CancellationToken ct)
    {
        var original = await _db.JournalEntries.AsNoTracking()
            .Where(j => !j.IsReversal
                     && j.SourceDocumentType == null && j.SourceDocumentId == sourceId
                     && j.Memo != null && j.Memo.StartsWith(memoPrefix)
                     && !_db.JournalEntries.Any(r => r.IsReversal && r.ReversesJournalEntryId == j.Id))
            .OrderByDescending(j => j.CreatedAtUtc).ThenByDescending(j => j.Id)
            .Select(j => new { j.Id, j.BranchId, Lines = j.Lines.Select(l => new { l.AccountId, l.PartyId, l.Debit, l.Credit, l.Memo }).ToList() })
            .FirstOrDefaultAsync(ct);
        if (original is null) return Result.Failure(Error.NotFound("No live journal voucher was found for this record, so there is nothing to reverse."));
        var lines = original.Lines.Select(l => new JournalLineInput(l.AccountId, l.Credit, l.Debit, l.PartyId, l.Memo)).ToList();
        return await ReverseCoreAsync(new(original.Id, original.BranchId, lines), date, memo, extraLines: null, ct);
    }

    private sealed record Original(Guid Id, Guid? BranchId,
        List<JournalLineInput> Swapped);

    private async Task<Result> ReverseCoreAsync(Original original,
        DateOnly date, string? memo, IReadOnlyList<JournalLineInput>? extraLines, CancellationToken ct)
    {
        // A voucher is reversed at most once — checked against committed rows and against reversals
        // already queued in this context.
        if (await _db.JournalEntries.AnyAsync(j => j.IsReversal && j.ReversesJournalEntryId == original.Id, ct)
            || _db.JournalEntries.Local.Any(j => j.IsReversal && j.ReversesJournalEntryId == original.Id))
            return Result.Failure(Error.Conflict("This document has already been reversed."));

        var lines = original.Swapped.ToList();
        // Extra lines are appended before rounding and balancing, so they must net out against
        // each other for the reversal to stay within tolerance.
        if (extraLines is { Count: > 0 }) lines.AddRange(extraLines);
        // Snapping the reversal to the stored scale keeps it an exact mirror of the original.
        lines = ToStoredScale(lines);

        if (await BooksLock.CheckAsync(_db, _tenant.BusinessId, date, ct) is { } fiscal) return Result.Failure(fiscal);

        decimal debit = lines.Sum(l => l.Debit), credit = lines.Sum(l => l.Credit);
        if (Math.Abs(debit - credit) > Tolerance)
            return Result.Failure(Error.Conflict($"Reversal not balanced: debit {debit} != credit {credit}."));

        // Close the residual the same way PostAsync does.
        if (await CloseResidualAsync(debit, credit, ct) is { } residualLeg)
        {
            lines.Add(residualLeg);
            debit = lines.Sum(l => l.Debit);
            credit = lines.Sum(l => l.Credit);
        }

        var entry = new JournalEntry
        {
            BusinessId = _tenant.BusinessId,
            Number = await _numbering.NextAsync("JV", date, ct),
            Date = date,
            Source = JournalSource.Manual,
            SourceDocumentType = null,
            SourceDocumentId = null,
            Memo = memo,
            IsPosted = true,
            PostedAtUtc = DateTimeOffset.UtcNow,
            IsReversal = true,
            ReversesJournalEntryId = original.Id,
            BranchId = original.BranchId,   // the ORIGINAL's branch — a reversal posts there, in compensation
        };
        int n = 0;
        foreach (var l in lines)
        {
            if (l.Debit == 0 && l.Credit == 0) continue;
            // The check runs after the zero-line skip here, unlike PostAsync where it runs first,
            // so an all-zero line with a negative side is rejected only in PostAsync.
            if (l.Debit < 0 || l.Credit < 0 || (l.Debit > 0 && l.Credit > 0))
                return Result.Failure(Error.Validation("Each journal line must be one-sided and non-negative."));
            entry.Lines.Add(new JournalLine
            {
                BusinessId = _tenant.BusinessId,
                AccountId = l.AccountId,
                PartyId = l.PartyId,
                Debit = l.Debit,
                Credit = l.Credit,
                Memo = l.Memo,
                LineNo = ++n,
            });
        }
        _db.JournalEntries.Add(entry);
        return Result.Success();
    }

    /// <summary>
    /// AwayFromZero means 0.00005 becomes 0.0001 rather than the banker's 0.0000.
    /// </summary>
    private static List<JournalLineInput> ToStoredScale(IReadOnlyList<JournalLineInput> lines) =>
        lines.Select(l => l with
        {
            Debit = Math.Round(l.Debit, 4, MidpointRounding.AwayFromZero),
            Credit = Math.Round(l.Credit, 4, MidpointRounding.AwayFromZero),
        }).ToList();

    // Control accounts are created by the provisioning seed, but we still resolve defensively.
    private readonly Dictionary<ControlAccountType, Guid> _resolved = new();
    /// <summary>Account ids provisioned in the current un-saved context — forgotten if they disappear from it.</summary>
    private readonly HashSet<Guid> _unsaved = new();
    /// <summary>
    /// Account ids created earlier in this same instance but NOT yet flushed, by code. Without this, two
    /// references in one batch both see zero persisted rows and each inserts the same Code.
    /// </summary>
    private readonly Dictionary<string, Guid> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// A cached answer is only an answer while its row still exists. An unsaved account that was removed
    /// from the change tracker must not be handed out again.
    /// </summary>
    private bool TryCached(ControlAccountType control, out Guid id)
    {
        if (!_resolved.TryGetValue(control, out id)) return false;
        // Ids already persisted are trusted from the cache without checking the change tracker.
        if (!_unsaved.Contains(id)) return true;
        var probe = id;
        if (_db.Accounts.Local.Any(a => a.Id == probe)) return true;
        // If one unsaved account has vanished, the context was likely discarded, so every unsaved
        // id is dropped, not just this one.
        ForgetUnsaved();
        id = Guid.Empty;
        return false;
    }

    private void ForgetUnsaved()
    {
        foreach (var key in _resolved.Where(kv => _unsaved.Contains(kv.Value)).Select(kv => kv.Key).ToList())
            _resolved.Remove(key);
        foreach (var key in _pending.Where(kv => _unsaved.Contains(kv.Value)).Select(kv => kv.Key).ToList())
            _pending.Remove(key);
        _unsaved.Clear();
    }

    public async Task<Guid> ResolveControlAccountAsync(ControlAccountType control, CancellationToken ct)
    {
        if (TryCached(control, out var cached)) return cached;
        var found = await _db.Accounts.Where(a => a.IsControl && a.ControlType == control)
            .Select(a => a.Id).FirstOrDefaultAsync(ct);
        if (found == Guid.Empty) throw new InvalidOperationException($"Control account '{control}' is not provisioned for this business.");
        // The resolved id is cached per control type for the lifetime of this instance.
        return _resolved[control] = found;
    }

    public async Task<Guid> EnsureControlAccountAsync(ControlAccountType control, string code, string name,
        AccountType type, NormalBalance normal, CancellationToken ct)
    {
        if (TryCached(control, out var cached)) return cached;

        // One query fetches both the existing control account and whatever account holds the
        // requested code.
        var rows = await _db.Accounts
            .Where(a => (a.IsControl && a.ControlType == control) || a.Code == code)
            .Select(a => new { a.Id, a.Code, a.IsControl, a.ControlType, a.Type })
            .ToListAsync(ct);
        var existing = rows.FirstOrDefault(a => a.IsControl && a.ControlType == control);
        if (existing is not null) return _resolved[control] = existing.Id;

        var holder = rows.FirstOrDefault(a => a.Code == code);
        if (holder is not null)
        {
            // Take the role over when the code is held by a plain account of the same type; any other
            // holder keeps its code and the control account gets the next free one.
            if (!holder.IsControl && holder.ControlType == ControlAccountType.None && holder.Type == type)
            {
                // Loaded tracked so the role change is saved with the caller's unit of work; the
                // id is marked unsaved so it is forgotten if that context is discarded.
                var row = await _db.Accounts.FirstAsync(a => a.Id == holder.Id, ct);
                row.IsControl = true;
                row.ControlType = control;
                _unsaved.Add(row.Id);
                return _resolved[control] = row.Id;
            }

            // The code is held by an incompatible account, so a new code is chosen rather than
            // altering the holder.
            code = await NextFreeCodeAsync(code, control, ct);
        }
        else if (_pending.ContainsKey(code))
            code = await NextFreeCodeAsync(code, control, ct);

        var account = AddAccount(code, name, type, normal, control, true);
        return _resolved[control] = account;
    }

    public async Task<Guid> EnsureAccountByCodeAsync(string code, string name, AccountType type, NormalBalance normal,
        ControlAccountType control, CancellationToken ct)
    {
        if (control != ControlAccountType.None && TryCached(control, out var cached)) return cached;

        // A pending code whose account left the change tracker is stale, so all unsaved entries
        // are cleared before the lookup.
        if (_pending.TryGetValue(code, out var pending) && !_db.Accounts.Local.Any(a => a.Id == pending))
            ForgetUnsaved();
        if (_pending.TryGetValue(code, out pending))
        {
            // An account found by code is bound to the control type in the cache, but its
            // IsControl flag in the database is not changed.
            if (control != ControlAccountType.None) _resolved[control] = pending;
            return pending;
        }

        var found = await _db.Accounts.Where(a => a.Code == code).Select(a => a.Id).FirstOrDefaultAsync(ct);
        if (found != Guid.Empty)
        {
            if (control != ControlAccountType.None) _resolved[control] = found;
            return found;
        }

        // IsControl is set only when a control type is given, so plain accounts created here stay
        // ordinary.
        var account = AddAccount(code, name, type, normal, control, control != ControlAccountType.None);
        if (control != ControlAccountType.None) _resolved[control] = account;
        return account;
    }

    private Guid AddAccount(string code, string name, AccountType type, NormalBalance normal,
        ControlAccountType control, bool isControl)
    {
        var account = new Account
        {
            BusinessId = _tenant.BusinessId,
            Code = code,
            Name = name,
            Type = type,
            NormalBalance = normal,
            IsControl = isControl,
            ControlType = control,
            IsSystem = true,
            IsActive = true,
        };
        _db.Accounts.Add(account);
        // Recorded by code so a second request in the same batch reuses this account instead of
        // inserting a duplicate code.
        _pending[code] = account.Id;
        _unsaved.Add(account.Id);
        return account.Id;
    }

    // Picks the first free numeric code among the nine after the requested one; failing that, the code
    // is suffixed with the control type.
    private async Task<string> NextFreeCodeAsync(string code, ControlAccountType control, CancellationToken ct)
    {
        if (int.TryParse(code, out int numeric))
        {
            // The format keeps leading zeros and width. Example: code 0690 gives candidates 0691
            // through 0699.
            string format = new('0', code.Length);
            var candidates = Enumerable.Range(1, 9).Select(i => (numeric + i).ToString(format)).ToList();
            var taken = (await _db.Accounts.Where(a => candidates.Contains(a.Code)).Select(a => a.Code).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);
            // Codes pending in this instance count as taken even though the query cannot see them.
            string? free = candidates.FirstOrDefault(c => !taken.Contains(c) && !_pending.ContainsKey(c));
            if (free is not null) return free;
        }
        // Used when the code is not numeric or all nine neighbours are taken. Example: 6900 with
        // control value 5 becomes 6900-5.
        return $"{code}-{(int)control}";
    }
}
