/*
 * Manages expense and income cashbook entries: listing, single reads, a validating preview,
 * creation, correction-style editing, physical deletion, reversal, and marking an entry as exempt.
 * PreviewAsync is the shared validator, and CreateAsync, PreviewUpdateAsync and UpdateAsync all
 * run it first, then reuse its journal lines, adjusted date, branch and document number. Writing
 * methods post or correct the journal first, then change the tracked entries and commit through
 * uow.SaveChangesAsync. Editing, deleting, reversing and exempting all load the entry through
 * FindEntryAsync, which confines the lookup to the accessible ledger. Update, delete and reverse
 * act only on entries whose status is still Final.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BC = BusinessPlatform.Application.Abstractions.BranchContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Gider / giriş hareketleri — <see cref="CashbookService"/> ile aynı muhasebe yolu, fakat
/// <c>Document_Fisi</c> ödeme sınıfı <b>6 (diğer gider) / 7 (diğer gelir)</b> — POS modülünden ayrık
/// (5 = POS tahsilatı). Tam CRUD: önizleme (kilit + mevcut kilit görünür), oluştur (kilit=true,
/// tesis numaraları), düzenle ("devam ediyorsa güncelle yoksa düzelt" — tahsis yeniden sayılır),
/// sil (mutabakata bağlı değilse fiziksel; aksi hâlde düzeltme yoluna yönlendirir),
/// ters (düzeltme) ve muaf (ödeme gideri metni). Takip no üretilmez; belge ekleri Rule-A'ya uyar.
/// </summary>
public sealed partial class ExpenseService(IAppDbContext db, IUnitOfWork uow, IBranchAccess branches, ICurrentUser? currentUser = null,
    // Belge numarası tesis jetonuyla (CashbookService ile aynı).
    INumberingService? numbering = null)
    : IExpenseService
{
    // Undercommit-yalnız tesis (boşluklar kabul). ledgerId verilmezse kaydın
    // kendi tesisi baz alınır (per-ledger).
    private Task<string> NextNumberAsync(string scope, CancellationToken ct, Guid? ledgerId = null)
        => numbering?.NextAsync(scope, ledgerId, ct) ?? Task.FromResult(scope + "-REZERV-YOK");
    /// <summary>
    /// Filters compose on one query: an optional operational-only filter plus inclusive date
    /// bounds, then an inner join to categories. Because it is an inner join, an entry whose
    /// CategoryId matches no category row is not listed. The query runs synchronously and is
    /// wrapped with Task.FromResult.
    /// </summary>
    public Task<Result<IReadOnlyList<CashbookEntryDto>>> ListAsync(DateOnly? from, DateOnly? to, CancellationToken ct, bool operationalOnly = false)
    {
        // AsNoTracking is used because the rows are only projected into DTOs and never modified
        // here.
        var entries = db.CashbookEntries.AsNoTracking();
        // Drops every entry whose kind reports IsManagement() as true, so only kinds for which it
        // returns false remain.
        if (operationalOnly) entries = entries.Where(e => !e.Kind.IsManagement());
        // Both bounds are inclusive: with from and to set to the same day, exactly that day's
        // entries are returned.
        if (from is not null) entries = entries.Where(e => e.Date >= from.Value);
        if (to is not null) entries = entries.Where(e => e.Date <= to.Value);
        // Categories are also untracked; they only supply the Name shown in each DTO.
        var categories = db.CashbookCategories.AsNoTracking();
        // Ordering by Date and then Number, both descending, happens before Take(500), so the cap
        // keeps the newest 500 rows. ToList materialises them before the DTO records are built in
        // memory.
        return Task.FromResult(Result<IReadOnlyList<CashbookEntryDto>>.Success(
            entries.Join(categories, e => e.CategoryId, c => c.Id,
                    (e, c) => new { Entry = e, c.Name })
                .OrderByDescending(x => x.Entry.Date).ThenByDescending(x => x.Entry.Number)
                .Take(500)
                .ToList()
                .Select(x => new CashbookEntryDto(
                    x.Entry.Id, x.Entry.Number, x.Entry.Kind, x.Entry.CategoryId, x.Name,
                    x.Entry.FinancialAccountId, x.Entry.Date, x.Entry.Amount, x.Entry.TaxAmount,
                    x.Entry.Note, x.Entry.Status,
                    ReplacesEntryId: x.Entry.ReplacesEntryId,
                    ReplacedByEntryId: x.Entry.ReplacedByEntryId,
                    CorrectedAtUtc: x.Entry.CorrectedAtUtc, OwnerId: x.Entry.PartyId)).ToList()));
    }

    // Tek gider otomatik yüklenir (kırmızı yalnız kayıt durumu artık değilse).
    public async Task<Result<CashbookEntryDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // Joins on the category to pick up its name. FirstAsync throws when no row matches, so an
        // unknown id surfaces as an exception rather than as a Failure result.
        var e = await db.CashbookEntries.AsNoTracking().Where(x => x.Id == id)
            .Join(db.CashbookCategories.AsNoTracking(), x => x.CategoryId, c => c.Id,
                (x, c) => new { x.Id, x.Number, x.Kind, x.CategoryId, c.Name, x.FinancialAccountId, x.Date, x.Amount, x.TaxAmount, x.Note, x.Status, x.ReplacesEntryId, x.ReplacedByEntryId, x.CorrectedAtUtc, x.PartyId })
            .FirstAsync(ct);
        // Both chain neighbours are resolved in one call; either id may be null. links.Of then
        // supplies the value stored in each DTO field.
        var links = await DocumentLinks.ForCashbookAsync(db, new[] { e.ReplacesEntryId, e.ReplacedByEntryId }, ct);
        // Unlike ListAsync, the replace and replaced-by fields come from the link lookup rather
        // than from the raw ids.
        return Result<CashbookEntryDto>.Success(new CashbookEntryDto(
            e.Id, e.Number, e.Kind, e.CategoryId, e.Name, e.FinancialAccountId, e.Date, e.Amount,
            e.TaxAmount, e.Note, e.Status,
            ReplacesEntryId: links.Of(e.ReplacesEntryId), ReplacedByEntryId: links.Of(e.ReplacedByEntryId), CorrectedAtUtc: e.CorrectedAtUtc, OwnerId: e.PartyId));
    }

    /// <summary>
    /// Runs every check in a fixed order and returns the first failure. It writes nothing to the
    /// context. The document number is requested last, only after all checks pass, so rejected
    /// input never reaches the numbering service.
    /// </summary>
    public async Task<Result<CashbookEntryPreview>> PreviewAsync(CreateCashbookEntry input, CancellationToken ct)
    {
        // Zero and negative amounts are rejected. TaxAmount is not range-checked here.
        if (input.Amount <= 0) return Result<CashbookEntryPreview>.Failure(Error.Validation("Tutar sıfırdan büyük olmalı."));
        // Gider; tür ve tahsis mantıksal zorunludur; tahsis sadece ödenebilir evraka.
        if (input.Kind is CashbookKind.OwnerDrawing or CashbookKind.OwnerContribution or CashbookKind.PaymentMethodChange)
            return Result<CashbookEntryPreview>.Failure(Error.Validation("Ödeme sayfasından kısıtlı belge türü seçilemez."));
        // A null kind matches none of the restricted patterns above, so it falls through to this
        // check.
        if (input.Kind is null) return Result<CashbookEntryPreview>.Failure(Error.Validation("Gider türü zorunludur."));
        // An allocation target is accepted only for SupplierPayment, GeneralExpense or
        // CreditCardExpense, and only together with a party.
        if (input.AllocateToDocumentId is not null)
        {
            if (input.Kind is not (CashbookKind.SupplierPayment or CashbookKind.GeneralExpense or CashbookKind.CreditCardExpense))
                return Result<CashbookEntryPreview>.Failure(Error.Validation("Tahsis yalnız ödenebilir belge mahsubu için girilir."));
            if (input.PartyId is null) return Result<CashbookEntryPreview>.Failure(Error.Validation("Tahsis seçildiğinde taraf zorunludur."));
        }
        // The category must exist and its Kind must equal the input kind. For example, a
        // GeneralExpense category submitted with kind SupplierPayment fails.
        var category = await db.CashbookCategories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == input.CategoryId, ct);
        if (category is null) return Result<CashbookEntryPreview>.Failure(Error.Validation("Kategori bulunamadı."));
        if (category.Kind != input.Kind) return Result<CashbookEntryPreview>.Failure(Error.Validation("Kategori, ödeme türüne uymuyor."));
        // The cash or bank account supplies the ledger account for the cash side of the journal.
        var account = await db.FinancialAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == input.FinancialAccountId, ct);
        if (account is null) return Result<CashbookEntryPreview>.Failure(Error.Validation("Kasa/banka bulunamadı."));
        // The counter account is the category's ExpenseAccountId. When that is null, it falls back
        // to the financial account's own ledger account.
        var expenseAccount = await CashbookRules.ResolveAccountAsync(
            db, category.ExpenseAccountId ?? account.LedgerAccountId, "Gider/gelir hesabı", ct);
        if (!expenseAccount.IsSuccess) return Result<CashbookEntryPreview>.Failure(expenseAccount.Error!);
        // The boolean passed is true for every kind except CashExpense and CashIncome.
        var cashValidation = await CashbookRules.ValidateCashAsync(db, account, input.Date,
            input.Kind is not (CashbookKind.CashExpense or CashbookKind.CashIncome), ct);
        if (cashValidation is not null) return Result<CashbookEntryPreview>.Failure(cashValidation);
        // From here on the adjusted date is used. The period lock is checked against it, and the
        // preview returns it, so CreateAsync and UpdateAsync store it instead of input.Date.
        var date = StockPolicy.EnforceOperationalDate(input.Date);
        // Rejects the request when the adjusted date falls in a locked period.
        var lockedError = await PeriodLockService.EnsureOpenPeriodAsync(db, date, ct);
        if (lockedError is not null) return Result<CashbookEntryPreview>.Failure(lockedError);
        // Builds the debit and credit lines from the kind, the cash ledger account, the resolved
        // counter account, the amount and the tax. A rule failure is returned as is.
        var rule = CashbookRules.JournalLines(input.Kind.Value, account.LedgerAccountId,
            expenseAccount.Value!.Id, input.Amount, input.TaxAmount);
        if (!rule.IsSuccess) return Result<CashbookEntryPreview>.Failure(rule.Error!);
        // Resolves the branch from input.LedgerId. Its Id scopes the number request and becomes
        // the entry's LedgerId in CreateAsync.
        var access = await branches.ResolveAsync(input.LedgerId, null, ct);
        if (!access.IsSuccess) return Result<CashbookEntryPreview>.Failure(access.Error!);
        // The preview bundles the summary text, an "EX"-scoped number, the journal lines, the
        // unlock document, branch info, the adjusted date and the amount.
        return Result<CashbookEntryPreview>.Success(new CashbookEntryPreview(
            CashbookRules.Summary(input.Kind.Value, category.Name, account.Name),
            await NextNumberAsync("EX", ct, access.Value!.Id), rule.Value!,
            input.UnlockSecurityDocument, new BranchInfo(access.Value.Id, access.Value.Code, access.Value.Name), date, input.Amount));
    }

    /// <summary>
    /// Step order: preview, advance-account rejection, entity build, unlock check, journal posting,
    /// journal id link, allocation, party warning, two saves, then a re-read. Any failure before
    /// the saves returns early without committing.
    /// </summary>
    public async Task<Result<CashbookEntryDto>> CreateAsync(CreateCashbookEntry input, CancellationToken ct)
    {
        // Calling PreviewAsync again repeats every validation and requests a fresh number. The
        // number shown by an earlier preview call is not reused.
        var preview = await PreviewAsync(input, ct);
        if (!preview.IsSuccess) return Result<CashbookEntryDto>.Failure(preview.Error!);

        // Avans ödemesi: tedarikçi "Verilen Avanslar" (104.01) → Ödeme Gideri
        // olarak kaydedilmez (o iki sütunu biçimsel net eder, gider yazmaz); kapatmada
        // /gider-oku okunan Ödeme Gideri satırıyla mahsup edilir.
        if (input.Kind == CashbookKind.SupplierPayment &&
            preview.Value!.JournalLines.Any(l => l.AccountCode == LedgerSeedService.Accounts.SupplierAdvances))
            return Result<CashbookEntryDto>.Failure(Error.Validation(
                "Avans ödemesi olarak girin; \"Ödeme Gideri\" seçilip kapatmada avans mahsubu yapılır."));

        // Number, Date and LedgerId come from the preview, so the stored date is the adjusted one.
        // Kind is non-null here because the preview rejected null kinds.
        var entry = new CashbookEntry
        {
            Number = preview.Value!.DocumentNumber,
            Kind = input.Kind!.Value,
            CategoryId = input.CategoryId,
            FinancialAccountId = input.FinancialAccountId,
            Date = preview.Value.Date,
            Amount = input.Amount,
            TaxAmount = input.TaxAmount,
            Note = input.Note,
            LedgerId = preview.Value!.Branch!.Id,
            // Evrak numarası tedarikçi cari hareketine kopyalanır ("açık evrakların takibi").
            PartyId = input.PartyId,
            InvoiceNumber = input.InvoiceNumber,
            PaymentMethod = CashbookRules.PaymentMethodFor(input.Kind!.Value),
        };
        // Each line description is "Number Note" trimmed. With number A-1 and a null note the text
        // is "A-1 ", which is stored as "A-1".
        var lines = preview.Value.JournalLines.Select(l => new JournalLineInput(
            l.AccountCode, l.AccountName, l.DebitAmount, l.CreditAmount, $"{entry.Number} {entry.Note}".Trim())).ToList();
        // The unlock code is verified before the entry is added to the context.
        var unlockError = LedgerSecurityDocumentService.VerifyUnlockCode(
            preview.Value.UnlockSecurityDocument);
        if (unlockError is not null) return Result<CashbookEntryDto>.Failure(unlockError);

        db.CashbookEntries.Add(entry);
        // The journal operation type is derived from the entry kind.
        var op = CashbookRules.OperationTypeFor(input.Kind!.Value);   // üretici→Ödeme/Tahsilat birleşimi
        var batch = new JournalBatchInput(entry.Number, entry.Date, op, "Gider", lines, entry.Note);
        var seal = preview.Value.UnlockSecurityDocument;
        // Posts the journal with the category as source snapshot. The PeriodMutation carries the
        // entry's Id.
        var posted = await PostSealedJournalAsync(batch, seal, SourceSnap(entry.CategoryId, null, null),
            new PeriodMutation("Gider", entry.Id), ct);
        if (!posted.IsSuccess) return Result<CashbookEntryDto>.Failure(posted.Error!);
        // Storing the journal id lets edit, delete and reverse later locate these journal lines.
        entry.JournalEntryId = posted.Value;
        // Hesap-bazlı yeniden oluşturma (ters→notlu clone, ödenmemiş belgeler kapatma
        // satırı olmadan kayıtlı kalır); dönüş: bu kaydın artık hâlâ tutulan kapatma
        // miktarı — DÜZELTME akışı aynısı (ödenmemiş belge resurrection'ı).
        var carry = await ApplyAllocationAsync(input.AllocateToDocumentId, entry, batch,
            SourceSnap(entry.CategoryId, null, null), ct);
        // Runs the party check after allocation and before saving.
        await PartyWarning.EnsureAsync(db, entry.PartyId, ct);
        // SaveWithFallbackAsync must succeed before the unit of work commits; its failure is
        // returned as is.
        var saved = await SaveWithFallbackAsync(entry, ct);
        if (!saved.IsSuccess) return Result<CashbookEntryDto>.Failure(saved.Error!);
        await uow.SaveChangesAsync(ct);
        // Re-reads through GetAsync so the result matches the read DTO, including the category
        // name and resolved links.
        var dto = await GetAsync(entry.Id, ct);
        // A positive carry means part of the allocation was not applied. The entry is already
        // committed, so the result is an Uncertain failure that still carries the new id. For
        // example, a carry of 250 returns that error even though the entry was saved.
        if (carry > 0 && dto.Value is { } d)
            return Result<CashbookEntryDto>.Failure(
                Error.Uncertain($"Gider KAYDEDİLDİ — {entry.Number} — ancak tedarikçi hareketine bağlanamadı (hareket artık yok) → ödenmemiş olarak kaldı.", d.Id));
        return dto;
    }

    /// ID-only edit snapshot; invalid frozen lines are repaired on the next edit.
    private async Task<CashbookEntry?> FindEntryAsync(Guid id, CancellationToken ct)
    {
        // The entry stays hidden unless both BranchContext checks succeed. Callers report the
        // resulting null as NotFound, so an access or paused-write refusal looks the same as a
        // missing id.
        var guid = BC.RequireAccessible();
        var blocked = BC.BlockPausedWrite();
        if (!guid.IsSuccess || !blocked.IsSuccess) return null;
        // IgnoreQueryFilters bypasses the global filters. The explicit LedgerId match keeps the
        // lookup inside the accessible ledger.
        return await db.CashbookEntries.IgnoreQueryFilters()
            .FirstOrDefaultAsync(e => e.Id == id && e.LedgerId == guid.Value, ct);
    }
    /// <summary>
    /// Applies the same gatekeeping as UpdateAsync without writing anything. It returns the preview
    /// with the entry's original number and the open-period details.
    /// </summary>
    public async Task<Result<CashbookEntryPreview>> PreviewUpdateAsync(Guid id, CreateCashbookEntry input, CancellationToken ct)
    {
        var entry = await FindEntryAsync(id, ct);
        if (entry is null) return Result<CashbookEntryPreview>.Failure(Error.NotFound("Gider bulunamadı."));
        // Only Final entries are editable; Corrected and Reversed entries are refused.
        if (entry.Status != DocumentStatus.Final)
            return Result<CashbookEntryPreview>.Failure(Error.Conflict("Düzeltildi veya ters çevrilmiş gider düzenlenemez."));
        var preview = await PreviewAsync(input, ct);
        if (!preview.IsSuccess) return Result<CashbookEntryPreview>.Failure(preview.Error!);
        // Only entries without a frozen posting source need their stored journal checked for
        // compatibility.
        if (!entry.HasFrozenPostingSource()) {
            var snapshotError = await JournalCompatibilityGuard.FromStoredTransactionAsync(
                db, entry.JournalEntryId, "Gider", true, ct);
            if (snapshotError is not null)
                return Result<CashbookEntryPreview>.Failure(snapshotError);
        }
        var access = await branches.ResolveAsync(entry.LedgerId, null, ct);
        // The period lookup is keyed by the parent ledger when the branch has one, otherwise by
        // the branch itself.
        var openLedgeridleri = (access.Value!.ParentId ?? access.Value!.Id);
        // The open period is searched starting from the existing entry's year and month, not the
        // new input date.
        var openTuple = await BusinessPlatform.Application.Accounting.PeriodLockService.GetOpenPeriodAsync(db, ct, openLedgeridleri, entry.Date.Year, entry.Date.Month);
        if (openTuple.ClosedError is not null) return Result<CashbookEntryPreview>.Failure(openTuple.ClosedError!);
        // OpenPeriodLabel is null when the input date's year and month equal the open period.
        // Otherwise it holds the input month formatted in TrLabel.Culture. For example, an open
        // period of month 3 with an input in month 4 yields a label.
        return Result<CashbookEntryPreview>.Success(preview.Value! with { DocumentNumber = entry.Number, OpenPeriodYear = openTuple.Year, OpenPeriodMonth = openTuple.Month,
            OpenPeriodLabel = input.Date.Year == openTuple.Year && input.Date.Month == openTuple.Month ? null : input.Date.ToString("MMMM yyyy", TrLabel.Culture) });
    }

    /// <summary>
    /// Editing builds a replacement entry rather than overwriting. The old entry becomes Corrected,
    /// and the two are linked both ways while sharing the same number and journal entry.
    /// </summary>
    public async Task<Result<CashbookEntryDto>> UpdateAsync(Guid id, CreateCashbookEntry input, CancellationToken ct)
    {
        var entry = await FindEntryAsync(id, ct);
        if (entry is null) return Result<CashbookEntryDto>.Failure(Error.NotFound("Gider bulunamadı."));
        if (entry.Status != DocumentStatus.Final)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Düzeltildi veya ters çevrilmiş gider düzenlenemez."));
        var preview = await PreviewAsync(input, ct);
        if (!preview.IsSuccess) return Result<CashbookEntryDto>.Failure(preview.Error!);
        // targetSnapshot stays null for entries with a frozen posting source. Otherwise it holds
        // the compatible snapshot read from the stored transaction.
        JournalBatchInput? targetSnapshot = null;
        if (!entry.HasFrozenPostingSource()) {
            var snapshotChecked = await JournalCompatibilityGuard.FromTransactionIfCompatibleAsync(db, entry.JournalEntryId, entry.Number, entry.Date,
                entry.PartyId, "Gider", true, ct);
            if (!snapshotChecked.IsSuccess)
                return Result<CashbookEntryDto>.Failure(snapshotChecked.Error!);
            targetSnapshot = snapshotChecked.Value;
        }
        // Uses the same period resolution as PreviewUpdateAsync, so the preview and the actual
        // edit agree.
        var access = await branches.ResolveAsync(entry.LedgerId, null, ct);
        var openLedgeridleri = (access.Value!.ParentId ?? access.Value!.Id);
        var openTuple = await BusinessPlatform.Application.Accounting.PeriodLockService.GetOpenPeriodAsync(db, ct, openLedgeridleri, entry.Date.Year, entry.Date.Month);
        if (openTuple.ClosedError is not null) return Result<CashbookEntryDto>.Failure(openTuple.ClosedError!);
        // The replacement copies Number, LedgerId and JournalEntryId from the old entry, and
        // ReplacesEntryId points back to it. Every other field comes from the new input.
        var save = new CashbookEntry
        {
            Number = entry.Number, Kind = input.Kind!.Value, CategoryId = input.CategoryId,
            FinancialAccountId = input.FinancialAccountId, Date = preview.Value!.Date,
            Amount = input.Amount, TaxAmount = input.TaxAmount, Note = input.Note,
            // Düzeltme ZİNCİRİ — yeni tesis numarası YOK (ters kayıt eskinin aynı numarasında, hareketler aynı numaraya bağlı kalır).
            LedgerId = entry.LedgerId, PartyId = input.PartyId, InvoiceNumber = input.InvoiceNumber, PaymentMethod = CashbookRules.PaymentMethodFor(input.Kind!.Value),
            JournalEntryId = entry.JournalEntryId, ReplacesEntryId = entry.Id,
        };
        // Line descriptions use the unchanged document number together with the new note.
        var ownDocumentNumber = entry.Number;
        var lines = preview.Value.JournalLines.Select(l => new JournalLineInput(l.AccountCode,
            l.AccountName, l.DebitAmount, l.CreditAmount, $"{ownDocumentNumber} {save.Note}".Trim())).ToList();
        var unlockError = LedgerSecurityDocumentService.VerifyUnlockCode(
            preview.Value.UnlockSecurityDocument);
        if (unlockError is not null) return Result<CashbookEntryDto>.Failure(unlockError);
        var op = CashbookRules.OperationTypeFor(input.Kind!.Value);
        // The batch keeps the old number but takes the preview's adjusted date.
        var batch = new JournalBatchInput(entry.Number, preview.Value.Date, op, "Gider", lines, save.Note);
        var seal = preview.Value.UnlockSecurityDocument;
        // The journal is corrected before any entry state changes. If it fails, the old entry is
        // left untouched.
        var savedError = await CorrectSealedJournalAsync(entry.JournalEntryId, batch,
            seal, SourceSnap(save.CategoryId, null, null), new PeriodMutation("Gider", entry.Id), ct, targetSnapshot);
        if (savedError is not null) return Result<CashbookEntryDto>.Failure(savedError);
        // Marks the old entry Corrected and points it at the replacement. GetAsync later resolves
        // both directions of the link.
        entry.Status = DocumentStatus.Corrected;
        entry.ReplacedByEntryId = save.Id;
        entry.CorrectedAtUtc = DateTimeOffset.UtcNow;
        // Yön tersliğinde clone'daki numara-UQ çakışması
        // YALNIZ kaydedene dönüşür — unit-of-work iç commit etmez.
        var carry = await ApplyAllocationAsync(input.AllocateToDocumentId, save, batch,
            SourceSnap(save.CategoryId, null, null), ct);
        await PartyWarning.EnsureAsync(db, save.PartyId, ct);
        var saved = await SaveWithFallbackAsync(save, ct);
        if (!saved.IsSuccess) return Result<CashbookEntryDto>.Failure(saved.Error!);
        await uow.SaveChangesAsync(ct);
        // Returns the replacement entry's DTO. The carry check mirrors CreateAsync.
        var dto = await GetAsync(save.Id, ct);
        if (carry > 0 && dto.Value is { } d)
            return Result<CashbookEntryDto>.Failure(
                Error.Uncertain($"Gider KAYDEDİLDİ — {save.Number} — ancak tedarikçi hareketine bağlanamadı (hareket artık yok) → ödenmemiş olarak kaldı.", d.Id));
        return dto;
    }

    /// <summary>
    /// Physically removes a Final entry after the export, mutation-guard and
    /// supplier-reconciliation checks. All removals are committed in a single save.
    /// </summary>
    public async Task<Result<CashbookEntryDto>> DeleteAsync(Guid id, CancellationToken ct)
    {
        var entry = await FindEntryAsync(id, ct);
        if (entry is null) return Result<CashbookEntryDto>.Failure(Error.NotFound("Gider bulunamadı."));
        if (entry.Status != DocumentStatus.Final)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Düzeltildi veya ters çevrilmiş gider silinemez."));
        // Belge aktarımda soluksa/bozuksa → fiziksel silme ÖNCESİ aktarım ışığı tüm
        // reddedilen silmelerin ortak ilkesidir (belge silinmesi kopya sesinin aksi: kaynak
        // artmalı — UPSERT ilk kopyadan sonra insert değil update döndürür).
        if (entry.JournalEntryId is not null && await LedgerExportService.WantsExportAsync(db, entry.JournalEntryId, ct))
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Belge aktarımda — önce 'Aktarıma Yeniden Dene'."));
        // blocked is computed once and reused by the guard and by the supplier-line check below.
        var blocked = await ReconciliationGuard.IsBlockedAsync(db, entry.JournalEntryId, ct);       // gider sıra üretmez → numara serbest
        // The deletion guard also receives whether the entry has a journal.
        var guard = LedgerMutationGuard.For(entry.LedgerId, LedgerMutationGuard.Deletion, blocked,
            entry.JournalEntryId is not null);                                                      // disamButu=false
        var guardError = await guard.CheckAsync(db, ct);
        if (guardError is not null) return Result<CashbookEntryDto>.Failure(guardError);
        // Ödeme gideri artık tedarikçi iadesi de olabilir (Ürün Alındı) — cari yüzlerse
        // mutabakatlı (kilitli) dönemde fiziksel ALMA → kapalı dönemde düzeltme yolu.
        if (blocked && entry.JournalEntryId is not null)
        {
            // When the entry is blocked, a journal line on the supplier sub-account refuses
            // deletion and points the user to correction instead.
            var supplierLine = await db.JournalLines.AsNoTracking().Where(l => l.JournalEntryId == entry.JournalEntryId)
                .FirstOrDefaultAsync(l => l.AccountCode == LedgerSeedService.Accounts.SuppliersSubAccounts, ct);
            if (supplierLine is not null)
                return Result<CashbookEntryDto>.Failure(Error.Conflict("Tedarikçi dönemi mutabakatla kilitlidir: kapalı dönemde düzeltme yoluyla ters çevrilmeli, silinemez."));
        }
        // Kalem okumasından ÖNCE (kapatma satırı, bu kayda AIT hareket satırı) —
        // kalemden bağımsız kaynak dışlaması; cascade günceli düşürür (hareketler
        // artık kayıt bağımlı).
        await AllocationService.ClearBySourceAsync(db, entry.Id, ct);
        // Gider (kasa/tedarikçi) silinince muhasebe kaydı da silinir —
        // BankDailyClose.
        await JournalCleanup.RemoveAsync(db, entry.JournalEntryId, ct);
        // The entry is removed only after its allocations and journal are cleared, so the save
        // commits all three together.
        db.CashbookEntries.Remove(entry);
        await uow.SaveChangesAsync(ct);                                              // cascade içinde
        // Built from the in-memory entry with an empty category name and status Final, reflecting
        // the entry as it was before removal.
        return Result<CashbookEntryDto>.Success(new CashbookEntryDto(
            entry.Id, entry.Number, entry.Kind, entry.CategoryId, "",
            entry.FinancialAccountId, entry.Date, entry.Amount, entry.TaxAmount,
            entry.Note, DocumentStatus.Final, OwnerId: entry.PartyId));
    }

    /// <summary>
    /// Reverses a Final entry in place by posting a mirror journal. No replacement entry is
    /// created, unlike UpdateAsync.
    /// </summary>
    public async Task<Result<CashbookEntryDto>> ReverseAsync(Guid id, string? reason, CancellationToken ct)
    {
        var entry = await FindEntryAsync(id, ct);
        if (entry is null) return Result<CashbookEntryDto>.Failure(Error.NotFound("Gider bulunamadı."));
        // A blank or whitespace reason fails before the status and guard checks.
        if (string.IsNullOrWhiteSpace(reason))
            return Result<CashbookEntryDto>.Failure(Error.Validation("Ters çevirme nedeni zorunludur."));
        if (entry.Status != DocumentStatus.Final)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Düzeltme kaydı düzeltilemez."));
        // The Correction guard is checked before allocations are cleared.
        var blocked = await ReconciliationGuard.IsBlockedAsync(db, entry.JournalEntryId, ct);
        var guard = LedgerMutationGuard.For(entry.LedgerId, LedgerMutationGuard.Correction, blocked);
        var guardError = await guard.CheckAsync(db, ct);
        if (guardError is not null) return Result<CashbookEntryDto>.Failure(guardError);
        // Kalem okumasından ÖNCE — yalnız bu kaydın (ters+clone) satırları elenir;
        // diğer hareketler açık kalır (kayıt bazlı bağ).
        await AllocationService.ClearBySourceAsync(db, entry.Id, ct);
        // An entry without a journal only has its status changed.
        if (entry.JournalEntryId is not null)
        {
            // Credit and debit are swapped while reading. A line with debit 100 and credit 0
            // becomes debit 0 and credit 100, so the correction batch offsets the original.
            var lines = await db.JournalLines.AsNoTracking().Where(l => l.JournalEntryId == entry.JournalEntryId)
                .Select(l => new JournalLineInput(l.AccountCode, l.AccountName, l.CreditAmount, l.DebitAmount)).ToListAsync(ct);
            // Keeps the original number and date, uses the Correction operation type, and stores
            // the reason as the batch note.
            var batch = new JournalBatchInput(entry.Number, entry.Date, JournalOperationType.Correction, "Gider", lines, reason);
            var savedError = await CorrectJournalAsync(entry.JournalEntryId, batch, ct);
            if (savedError is not null) return Result<CashbookEntryDto>.Failure(savedError);
        }
        // Reversed blocks any later update, delete or reverse, because those require Final.
        entry.Status = DocumentStatus.Reversed;
        entry.CorrectedAtUtc = DateTimeOffset.UtcNow;
        await uow.SaveChangesAsync(ct);
        return Result<CashbookEntryDto>.Success(new CashbookEntryDto(
            entry.Id, entry.Number, entry.Kind, entry.CategoryId, "",
            entry.FinancialAccountId, entry.Date, entry.Amount, entry.TaxAmount,
            entry.Note, DocumentStatus.Reversed, OwnerId: entry.PartyId));
    }

    /// <summary>
    /// Appends an exemption marker to the note of a Final GeneralExpense or CreditCardExpense
    /// entry.
    /// </summary>
    public async Task<Result<CashbookEntryDto>> ExemptAsync(Guid id, CancellationToken ct)
    {
        var entry = await FindEntryAsync(id, ct);
        if (entry is null) return Result<CashbookEntryDto>.Failure(Error.NotFound("Gider bulunamadı."));
        // The kind check runs before the guard and status checks, so other kinds fail validation
        // first.
        if (entry.Kind is not (CashbookKind.GeneralExpense or CashbookKind.CreditCardExpense))
            return Result<CashbookEntryDto>.Failure(Error.Validation("Yalnızca ödeme gideri muaf olarak işaretlenebilir."));
        var blocked = await ReconciliationGuard.IsBlockedAsync(db, entry.JournalEntryId, ct);
        var guard = LedgerMutationGuard.For(entry.LedgerId, LedgerMutationGuard.Exemption, blocked);
        var guardError = await guard.CheckAsync(db, ct);
        if (guardError is not null) return Result<CashbookEntryDto>.Failure(guardError);
        // Zaten muaf/←bağlı/iade kaydı/düzeltilmiş → dokunma (muafiyet tüketildiyse
        // uygulayıcı aynı kaydı ikinci kez bantlamasın; iade/düzeltmeye eklenen "muaf"
        // metni D7 doğrulatmasını da bozardı).
        if (entry.Status != DocumentStatus.Final)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Düzeltildi veya ters çevrilmiş kayıt muaf olarak işaretlenemez."));
        // The ordinal search for the marker makes a repeated call return Conflict instead of
        // appending it twice.
        if (entry.Note?.Contains("FATURASIZ/MUAF", StringComparison.Ordinal) == true)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Zaten fatura aranmaz olarak işaretli."));
        if (entry.Note?.Contains("bağlı (fatura tedarikçi faturasıyla)", StringComparison.Ordinal) == true)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("Muafiyet gereksiz: ödeme faturaya bağlı."));
        // The entry counts as refunded when any CashIncome entry replaces it, or when its note
        // contains the "İADE:" text.
        var refunded = await db.CashbookEntries.AsNoTracking()
            .AnyAsync(e => e.ReplacesEntryId == entry.Id && e.Kind == CashbookKind.CashIncome, ct);
        if (refunded || entry.Note?.Contains("İADE:", StringComparison.Ordinal) == true)
            return Result<CashbookEntryDto>.Failure(Error.Conflict("İadesi kaydedilmiş ödeme muaf olarak işaretlenemez."));
        // İki tıklama — yarış yazımı P-1 tetikleyicisince yakalanır (çift-muaf son tur).
        entry.Note = $"{entry.Note} [FATURASIZ/MUAF]".Trim();
        // Only a SqlStateException with code "P0027" is mapped to Conflict; any other exception
        // propagates.
        try { await uow.SaveChangesAsync(ct); }
        catch (BusinessPlatform.Persistence.Concurrency.SqlStateException ex) when (ex.Code == "P0027")
        { return Result<CashbookEntryDto>.Failure(Error.Conflict("Kayıt başka bir işlemle muaf kaynağa bağlanmış/iade edilmiş.")); }
        // Returns the updated note and unchanged status, with an empty category name.
        return Result<CashbookEntryDto>.Success(new CashbookEntryDto(
            entry.Id, entry.Number, entry.Kind, entry.CategoryId, "",
            entry.FinancialAccountId, entry.Date, entry.Amount, entry.TaxAmount,
            entry.Note, entry.Status, OwnerId: entry.PartyId));
    }
}
