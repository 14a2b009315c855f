/*
 * Expense-side cashbook operations: correcting an entry, listing the current entries for a date
 * range, recording a new outflow document, voiding, and switching recurrence on or off. Writes go
 * through the document engine `_doc`, which decides whether a request opens a new document or
 * corrects one, and whether it is rejected. `_db` is read directly and then saved. `UpdateAsync`
 * rebuilds its DTO from reloaded rows and link facts. `ListAsync` hides every entry already
 * superseded by another, unless the superseding entry was reversed.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Counterparties;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ExpenseService : IExpenseService
{
  /// <summary>
  /// Corrects an entry. The input is revalidated in the create shape with the kind fixed to
  /// "expense", so correction follows the same rules as creation.
  /// </summary>
  public async Task<Result<CashbookEntryDto>> UpdateAsync(Guid id, CorrectCashbookEntry input, CancellationToken ct)
  {
    var corrected = Norm(input.Name);
    var createInput = new CreateCashbookEntry(
      id,
      "expense",
      input.Date,
      input.Time,
      input.FinancialAccountId,
      corrected,
      input.CategoryId,
      input.Amount,
      input.TaxAmount,
      input.Note);

    var validationError = ValidateCreate(createInput);
    if (validationError is not null)
      return Result<CashbookEntryDto>.Fail(new Error("invalid", validationError));

    var origin = await _db.CashbookEntries.AsNoTracking().SingleOrDefaultAsync(r => r.Id == id, ct);
    // Periods are looked up only for an existing entry, and for its original date rather than the
    // new one.
    var forOpen = origin is null ? null : new FiscalPeriodLock(_db).ForOpen(origin.Date);
    Guid pid;
    decimal rate;
    var enabled = await new FeatureFlags(_db).GetAsync(FeatureFlags.PaymentsKey, ct);
    // With payments enabled, a missing PartyId is a programming error and throws rather than
    // returning a failure; with payments off, the party is Guid.Empty and the rate stays 1.
    pid = enabled ? (input.PartyId ?? throw new InvalidOperationException("PartyId must be resolved before ReplaceAsync.")) : Guid.Empty;
    if (enabled && pid != Guid.Empty && origin is not null)
    {
      // Currency comes from the original entry's financial account, or from the first company's
      // base currency if that account has none.
      var code = await _db.FinancialAccounts.AsNoTracking().Where(a => a.Id == origin.FinancialAccountId).Select(a => a.Currency).SingleOrDefaultAsync(ct) ?? await _db.Companies.Select(c => c.BaseCurrency).FirstAsync(ct);
      var match = await new CounterpartyRates(_db).RateAsync(pid, code, input.Date, ct);
      if (match is null)
        return Result<CashbookEntryDto>.Fail(new Error("rateRequired", $"Counterparty has no rate for {code} on or before {input.Date}.")
        {
          Alternatives = "Add a foreign-currency rate dated on or before the new date, or pick a counterparty financed in " + code + "."
        });
      rate = match.Value.Rate;
    }
    else
      rate = 1m;
    // The request is a correction only when an original exists, none of its periods is a
    // rejection, and the latest period is still Open; every other case opens a new document.
    var req = new CreateDocumentRequest(
      origin is null
        ? CreateRequestDisposition.Opened
        : forOpen!.Any(p => p.IsRejection)
          ? CreateRequestDisposition.Opened
          : forOpen.Max()!.Close != DocumentClose.Open
            ? CreateRequestDisposition.Opened
            : CreateRequestDisposition.Corrected,
      id,
      input.ClientKey ?? id,
      origin?.FinancialAccountId ?? input.FinancialAccountId,
      origin?.Currency ?? "????",
      rate,
      DateTimeOffset.UtcNow,
      input.By,
      CreateParentLinkDisposition.Preserve,
      LinkPayload: new DocumentLinkPayload(pid, null, null, corrected.AsSpan().ToTextPatternHex()),
      CarrierScope: new CashbookCarrierScope(
        DocumentSeriesCodes.CashbookExpense,
        CashbookKindParsers.TryParse(origin?.Direction, out var originKind) ? originKind : CashbookKind.Outflow,
        input.Date));
    var (res, rev) = await _doc.CreateAsync<CashbookEntry, ExpenseState, Deltas>(req, static u => CashbookChange(u), ct: ct);
    var doc = res?.Document ?? throw new InvalidOperationException();
    // A Conflict rejection maps to "conflict"; any other rejection maps to "invalidFiscalPeriod".
    if (res!.Rejection is not null)
      return Result<CashbookEntryDto>.Fail(new Error(res.Rejection == DocumentRejection.Conflict ? "conflict" : "invalidFiscalPeriod", "fiscalPeriodClosed") { Reference = id.ToString() });
    // Each reposted link drops its old parent row. Single throws unless exactly one row matches
    // the document, field and value.
    foreach (var c in doc.Facts.OfType<LinkReposted>())
      _db.DocumentParents.Remove(_db.DocumentParents.Single(l => l.Document.ByKey == doc.Id && l.Document.ByField == c.Link.Field && l.Document.ByValue == c.Link.Value));
    await _db.SaveChangesAsync(ct);
    var after = await _doc.Stateless<CashbookEntry>().LoadAsync(u => _db.CashbookEntries.Where(r => r.Id == id), ct);
    // Body null links only the entry itself; otherwise the engine's document is linked too, as
    // Caused.
    var links = new DocumentLinks(_db, res.Body is null ? [(id, BindingKind.Self)] : [(id, BindingKind.Self), (doc.Id, BindingKind.Caused)], ExpenseParent.Map);
    var row = after!;
    var map = ExpenseParent.Map;
    var body = res.Body ?? throw new InvalidOperationException();
    // The replaced document is the first body document that differs from the new one; First throws
    // if there is none.
    Guid? replacesId = body.Documents.First(d => d.DocumentId != doc.Id).DocumentId;
    var rec = doc.Parent;
    // The correction date is read from the payload of the parent's fact, and stays null when the
    // document has no parent.
    var correctsOn = rec is null ? (DateOnly?)null : await _db.DocumentFacts.AsNoTracking().Where(p => p.Document.ByKey == rec.Value).Select(p => map.ReadPayload<Payload>(p.Payload)!.Date).SingleOrDefaultAsync(ct);
    return Result<CashbookEntryDto>.Ok(new(
      id,
      row.Number,
      row.Direction == nameof(CashbookKind.Inflow) ? CashbookKind.Inflow : CashbookKind.Outflow,
      row.CategoryId!.Value,
      row.Name!,
      row.FinancialAccountId!.Value,
      row.Date,
      row.Amount,
      row.TaxAmount,
      row.Note,
      row.Status,
      replacesId is { } prior && prior != doc.Id ? links.Of(prior) : null,
      row.ReplacedByEntryId is { } succ && succ != id ? links.Of(succ) : null,
      row.CorrectedAtUtc,
      row.PartyId,
      correctsOn));
  }

  /// <summary>
  /// Lists current expense entries with Date between from and to inclusive, optionally limited to
  /// one branch.
  /// </summary>
  public async Task<Result<IReadOnlyList<CashbookEntryDto>>> ListAsync(Guid? branch, DateOnly from, DateOnly to, CancellationToken ct)
  {
    var ids = await _db.DocumentFacts.AsNoTracking()
      .Where(p => p.Document.Kind == PostingKindDiscriminators.Cashbook && p.Document.ByField == null && p.Document.ByValue == null)
      .Select(p => p.Document.ByKey)
      .ToListAsync(ct);
    var replaced = new HashSet<Guid>();
    // A reversed entry is dropped from the replaced set; reversed rows are read last so every
    // entry that marks them replaced has already been seen.
    foreach (var d in await _db.CashbookEntries.AsNoTracking().Where(r => ids.Contains(r.Id)).OrderBy(r => r.Status == DocumentStatus.Reversed).Select(r => new { r.Id, r.ReplacesEntryId, r.ReplacedByEntryId, r.Status }).ToListAsync(ct))
    {
      if (d.Status == DocumentStatus.Reversed) { replaced.Remove(d.Id); continue; }
      // Self-references are ignored, so an entry pointing at itself is not hidden.
      if (d.ReplacesEntryId is { } prev && prev != d.Id) replaced.Add(prev);
      if (d.ReplacedByEntryId is { } nextC && nextC != d.Id) replaced.Add(nextC);
    }
    var q = _db.CashbookEntries.AsNoTracking()
      .Where(r => ids.Contains(r.Id) && r.ReplacedByEntryId == null && !replaced.Contains(r.Id) && r.Date >= from && r.Date <= to);
    if (branch is not null) q = q.Where(r => r.BranchId == branch);
    var r = await q.ToListAsync(ct);
    var map = ExpenseParent.Map;
    var facts = await _db.DocumentFacts.AsNoTracking()
      .Where(p => p.Document.Kind == PostingKindDiscriminators.Cashbook && p.Document.ByField == DocumentLinkFields.ExpenseParent)
      .Select(p => new { parent = p.Document.ByKey!.Value, p.Recorded, p.Payload })
      .ToListAsync(ct);
    // Link facts are kept only for entries in the result, so dates from hidden entries never leak
    // in.
    var linked = facts.Where(f => r.Any(row => row.Id == f.parent)).ToList();
    // For each row, the date comes from its most recently recorded link fact. With facts recorded
    // at t1 < t2, the date from t2 wins; a row with no facts gets null.
    var movedTo = r.Select(row => linked.Where(f => f.parent == row.Id).OrderByDescending(f => f.Recorded).Select(f => (DateOnly?)map.ReadPayload<Payload>(f.Payload)!.Date).FirstOrDefault()).ToArray();
    // Rows without a date are left out, so GetValueOrDefault gives null for them.
    var correctsOn = r
      .Select((row, i) => (row.Id, movedTo[i]))
      .Where(x => x.Item2 is not null)
      .ToDictionary(x => x.Item1, x => x.Item2);
    var links = await DocumentLinks.ForAsync(_db, r, q => _db.FromIds<CashbookEntry>(q).Select(x => new { x.Id, x.ReplacesEntryId, x.ReplacedByEntryId }), k => k.Id, map, ReplacedEntry.Map, ct);
    return Result<IReadOnlyList<CashbookEntryDto>>.Ok([.. r.Select(x => new CashbookEntryDto(x.Id, x.Number, x.Kind, x.CategoryId!.Value, x.Name!, x.FinancialAccountId!.Value, x.Date, x.Amount, x.TaxAmount, x.Note, x.Status, links.Of(x.ReplacesEntryId), links.Of(x.ReplacedByEntryId), x.CorrectedAtUtc, x.PartyId, correctsOn.GetValueOrDefault(x.Id)))]);
  }

  private async Task<BusinessPlatform.Application.Counterparties.Party?> ResolveNamedAsync(Guid? partyId, CancellationToken ct)
  {
    var svc = new BusinessPlatform.Application.Counterparties.CounterpartyService(_db, _doc);
    // "expense" == "income" is always false, so this always asks for suppliers with that flag off.
    // The page size is int.MaxValue, so the requested party is not cut off.
    var page = await svc.ListAsync("expense" == "income" ? PartyRelation.Client : PartyRelation.Supplier, Guid.Empty, int.MaxValue, ct, "expense" == "income", partyId);
    // Throws unless exactly one listed party has the id; callers pass a non-null id.
    return page.Items.Single(c => c.Id == partyId!.Value);
  }

  /// <summary>
  /// Records a new outflow expense document and returns null on success; a Fail result is returned
  /// only when the engine rejects the request.
  /// </summary>
  private async Task<Result<CashbookEntryDto>?> RecordDocumentAsync(Guid id, CreateCashbookEntry input, string name, CancellationToken ct)
  {
    string pat;
    var party = input.PartyId is { } named ? await ResolveNamedAsync(named, ct) : null;
    // The pattern is built from the resolved party's name when there is one, otherwise from the
    // given name.
    pat = party is null ? name.AsSpan().ToTextPatternHex() : party.Name.AsSpan().ToTextPatternHex();
    // With no rate found, the default of 1 treats the amount as already in the account currency.
    var rate = (await new CounterpartyRates(_db).ExpenseRateAsync(party, input.Date, ct)) ?? 1m;
    var req = new CreateDocumentRequest(
      CreateRequestDisposition.Opened,
      id,
      input.ClientKey ?? id,
      input.FinancialAccountId,
      input.Currency,
      rate,
      DateTimeOffset.UtcNow,
      input.By,
      LinkPayload: new DocumentLinkPayload(party?.Id, null, null, pat),
      CarrierScope: new CashbookCarrierScope(DocumentSeriesCodes.CashbookExpense, CashbookKind.Outflow, input.Date));
    var (commit, rev) = await _doc.CreateAsync<CashbookEntry, ExpenseState, Deltas>(req, static u => CashbookChange(u), ct: ct);
    var doc = commit?.Document ?? throw new InvalidOperationException();
    if (commit!.Rejection is not null)
      return Result<CashbookEntryDto>.Fail(new Error("conflict", "fiscalPeriodClosed") { Reference = id.ToString() });
    return null;
  }

  public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
  {
    var raced = false;
    // The callback runs only when the engine hands back an existing state, which marks the entry
    // as not voidable.
    var (res, rev) = await _doc.DeleteAsync<CashbookEntry, ExpenseState, Deltas>((u, _) => { raced = true; return u; }, id, ct);
    // Unknown is checked first, so a missing entry reports "notFound" rather than "immutable".
    if (res!.Rejection == DocumentRejection.Unknown) return Result.Fail(new Error("notFound", "Not found.") { Reference = id.ToString() });
    if (raced || res.Rejection is not null) return Result.Fail(new Error("immutable", "Expense cannot be voided.") { Reference = id.ToString() });
    // Changes are saved only after both checks pass.
    await _db.SaveChangesAsync(ct);
    return Result.Ok();
  }

  public async Task<Result> MakeRecurringAsync(Guid id, RecurringFrequency frequency, CancellationToken ct)
  {
    // SingleAsync throws if no document has this id; it does not return a failure.
    var doc = await _db.Documents.SingleAsync(d => d.Id == id, ct);
    return await new RecurringService(_db, _doc).MakeAsync(doc, frequency, RecurringKind.ExpenseEntry, ct);
  }

  public async Task<Result> StopRecurringAsync(Guid id, CancellationToken ct)
  {
    // Same lookup as MakeRecurringAsync; stopping is delegated to RecurringService with the loaded
    // document.
    var doc = await _db.Documents.SingleAsync(d => d.Id == id, ct);
    return await new RecurringService(_db, _doc).StopAsync(doc, ct);
  }
}
