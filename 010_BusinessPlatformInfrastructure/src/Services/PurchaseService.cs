using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Application.Tenancy;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>معادل سمت وب services/purchase.js.</summary>
public sealed partial class PurchaseService : IPurchaseService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IInventoryService _inventory;
    private readonly IJournalService _journal;
    private readonly ISettingsService _settings;
    private readonly IUserDirectory _users;
    private readonly ICapitalService _capital;
    private readonly IBranchAccess _branch;
    private readonly ICurrentUser _user;
    private readonly IUserPermissions _permissions;

    public PurchaseService(
        AppDbContext db,
        INumberingService numbering,
        IInventoryService inventory,
        IJournalService journal,
        ISettingsService settings,
        IUserDirectory users,
        IBranchAccess branch,
        ICurrentUser user,
        IUserPermissions permissions,
        ICapitalService capital)
    {
        _branch = branch;
        _user = user;
        _permissions = permissions;
        _db = db;
        _numbering = numbering;
        _inventory = inventory;
        _journal = journal;
        _settings = settings;
        _users = users;
        _capital = capital;
    }

    public async Task<PurchaseSummaryDto> SummaryAsync(CancellationToken ct)
    {
        // خلاصه فقط فعال‌ها
        var sbq = await _branch.ForQueryAsync<PurchaseFactor>(
            _db.PurchaseFactors.Where(x => x.IsActive), ct);
        var q = sbq.Items;
        var purchases = await q.SumAsync(x => x.FinalAmount, ct);
        // The nullable cast makes an empty set sum to 0 instead of throwing.
        var paid = await q.SumAsync(x => (decimal?)x.PaidAmount, ct) ?? 0m;
        // This runs synchronously, unlike the other aggregates. Only invoices whose final amount
        // exceeds the paid amount contribute, so overpayments never reduce the debt. For example,
        // final amounts of 100 and 50 with 40 and 70 paid give a debt of 60.
        var debt = q.Where(x => x.FinalAmount > x.PaidAmount).Sum(x => x.FinalAmount - x.PaidAmount);
        // "Today" compares the stored Jalali date string against the current Jalali date, and
        // drafts are excluded.
        var today = await q
            .Where(x => x.Status != DocumentStatus.Draft && x.FactorDate == FarsiDate.TodayJalali())
            .SumAsync(x => x.FinalAmount, ct);
        return new PurchaseSummaryDto(purchases, paid, debt, today);
    }

    public async Task<PagedResult<PurchaseListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var sbq = await _branch.ForQueryAsync<PurchaseFactor>(_db.PurchaseFactors.AsNoTracking(), ct);
        var q = sbq.Items;
        // پیش‌فرض فقط فعال‌ها. `trash=1` (بایگانی) = ابطال‌شده + حذف‌شده (حذف منطقی).
        q = page.Trash ? q.Where(x => !x.IsActive || x.Status == DocumentStatus.Voided)
                      : q.Where(x => x.IsActive);
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // Search is case-insensitive by lowercasing both sides, and it also matches the raw
            // JSON payload text, not just the name.
            var s = page.Search.Trim().ToLower();
            // مشتری در تأمین‌کننده: Name خالی است و نام واقعی از شماتیک در ProfilePayload.name
            q = q.Where(x => x.FactorNumber.ToLower().Contains(s)
                             || x.FactorDate.ToLower().Contains(s)
                             || (x.Party != null && (x.Party.Name.ToLower().Contains(s)
                                                     || ((x.Party.ProfilePayload ?? "").ToLower().Contains(s)))));
        }

        // ستون ثبت + فیلتر تاریخ / کاربر / شعبه / انبار
        if (page.CreatedFrom is { } cf) q = q.Where(x => x.CreatedAt >= cf);
        if (page.CreatedTo is { } ct2) q = q.Where(x => x.CreatedAt <= ct2);
        if (!string.IsNullOrWhiteSpace(page.Recorder)) q = q.Where(x => x.CreatedByUserId == page.Recorder);
        if (!string.IsNullOrWhiteSpace(page.Branch)) q = q.Where(x => x.BranchCode == page.Branch);
        if (!string.IsNullOrWhiteSpace(page.Warehouse)) q = q.Where(x => x.WarehouseCode == page.Warehouse);

        // The count is taken before paging so the total reflects all filtered rows.
        var total = await q.CountAsync(ct);
        // Factor number is the tiebreaker within the same date, which keeps page boundaries
        // stable. Page is 1-based: page 2 with size 20 skips 20 rows.
        var rows = await q.Include(x => x.Party).OrderByDescending(x => x.FactorDate).ThenByDescending(x => x.FactorNumber)
            .Skip((page.Page - 1) * page.PageSize).Take(page.PageSize)
            .Select(x => new { p = x, recorder = _db.Users.Where(u => u.Id == x.CreatedByUserId).Select(u => u.UserName).FirstOrDefault() })
            .ToListAsync(ct);

        var items = rows.Select(r => new PurchaseListItem
        {
            Id = r.p.Id, FactorNumber = r.p.FactorNumber, FactorDate = r.p.FactorDate,
            // مشتری در تأمین‌کننده: نام از شماتیک در ProfilePayload.name
            PartyName = string.IsNullOrWhiteSpace(r.p.Party?.Name) ? ProfilePayloadName(r.p.Party?.ProfilePayload) : r.p.Party!.Name, Status = r.p.Status,
            IsActive = r.p.IsActive, FinalAmount = r.p.FinalAmount, PaidAmount = r.p.PaidAmount,
            CreatedByName = string.IsNullOrWhiteSpace(r.recorder) ? null : r.recorder,
            BranchCode = r.p.BranchCode, WarehouseCode = r.p.WarehouseCode,
            LineCount = _db.PurchaseLines.Count(l => l.PurchaseFactorId == r.p.Id),
            CreatedAt = r.p.CreatedAt,
        }).ToList();
        return new PagedResult<PurchaseListItem>(items, total, page.Page, page.PageSize);
    }

    /// <summary>
    /// Returns null for an empty payload, invalid JSON, a non-object root, or a missing or
    /// non-string "name". It never throws on malformed input.
    /// </summary>
    private static string? ProfilePayloadName(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<Result<PurchaseDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // یک کوئری rowscope برای همهٔ ایزوله‌ها = منبع واحد عضویت شعبه.
        var sbq = await _branch.ForQueryAsync<PurchaseFactor>(_db.PurchaseFactors, ct);
        var f = await sbq.Items
            .Include(x => x.Lines).Include(x => x.Party).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (f is null) return Result<PurchaseDto>.Failure("فاکتور یافت نشد.");
        // مستقیم از تنظیمات (نه سرویس اینفرا که نامِ نوع واحدِ سامانه را نمیداند).
        var ureRaw = await _settings.GetAsync("inv.vat.unitRounding", ct);
        // A unit rounding value is used only when it parses in the invariant culture and is
        // positive. Zero, negative or unparsable values mean no fixed unit.
        decimal? fixedUnit = decimal.TryParse(ureRaw, System.Globalization.CultureInfo.InvariantCulture, out var ul) && ul > 0 ? ul : null;
        return await BuildPurchaseAsync(f, ct, fixedUnit);
    }

    public async Task<Result<PurchaseDto>> CreateAsync(CreatePurchase input, CancellationToken ct)
        => await UnitOfWork.InTransactionWithRaceRetryAsync(_db, token => CreateCoreAsync(input, token), ct);

    public Task<Result<PurchaseDto>> UpdateAsync(Guid id, UpdatePurchase input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => UpdateCoreAsync(id, input, token), ct);

    // ابطال/برگشت — منطق مشترک: CancelCoreAsync (معادل services/purchase.js).
    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, input, token), ct);

    /// <summary>«اصلاح فاکتور قبلی» — اصلاح مالی از مسیر ابطال + فاکتور جدید. فقط فاکتورهای
    /// ثبت‌شده/جزئی، و تنها تا «حداکثر زمان اصلاح فاکتور» که هشدار می‌دهد (proposal-fa-correction).</summary>
    public Task<Result<PurchaseDto>> CorrectAsync(Guid id, CorrectPurchase input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CorrectCoreAsync(id, input, token), ct);

    /// <summary>
    /// Corrects a posted invoice by cancelling it and issuing a new one, all inside the caller's
    /// transaction. Only Posted or Partial invoices qualify; any failure returns early so the
    /// transaction does not commit a half-done correction.
    /// </summary>
    private async Task<Result<PurchaseDto>> CorrectCoreAsync(Guid id, CorrectPurchase input, CancellationToken ct)
    {
        var sbq = await _branch.ForQueryAsync<PurchaseFactor>(_db.PurchaseFactors, ct);
        var f = await sbq.Items.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (f is null) return Result<PurchaseDto>.Failure("فاکتور یافت نشد.");
        if (f.Status is not (DocumentStatus.Posted or DocumentStatus.Partial))
            return Result<PurchaseDto>.Failure("فاکتور در وضعیت مجاز برای اصلاح نیست.");
        // A Partial invoice is cancelled with the review status, and this flag later decides
        // whether the correction entry is forced to zero.
        var review = f.Status == DocumentStatus.Partial;   // ابطالِ سندِ جزئی = خروج از مسیر

        if (f.PostedAt is null) return Result<PurchaseDto>.Failure("فاکتور بدون زمان ثبت است.");
        // Elapsed time is measured from PostedAt in UTC, so PostedAt is assumed to be stored as
        // UTC. For example, posting 30 hours ago with a 24-hour window puts the invoice outside
        // the window.
        var elapsed = DateTime.UtcNow - f.PostedAt.Value;
        var withinWindow = elapsed.TotalHours <= PurchaseDefaults.CorrectionWindowHours;
        // Outside the window the correction still proceeds, but only when a reason for going past
        // the window is supplied.
        if (!withinWindow && string.IsNullOrWhiteSpace(input.OutOfWindowReason))
            return Result<PurchaseDto>.Failure("فاکتور خارج از پنجرهٔ مهلت اصلاح است؛ دلیل را وارد کنید.");

        // ۱) ابطال فاکتور اصلی (وضعیت عادی) — CancelCoreAsync برگشت عطف + تزریق + ایمنی کاستی + سند .
        input.UseReviewStatus = review;   // جزئی ⇒ بازبینی+تزریق؛ ثبتِ کامل ⇒ عادی
        // The cancel must run before the new invoice is created, because the new invoice reuses
        // the provisional code and points back at the original.
        var c = await CancelCoreAsync(id, input, ct);
        if (!c.Success) return Result<PurchaseDto>.Failure(c.Error ?? "");

        // ۲) فاکتورِ جدید (وضعیت عادی): رونوشتِ خطوط؛ قیمت جدید یا لاتاری (برندهٔ جدید، معرّفِ بدونِ سهم).
        var lot = input.LotteryNewWinnerUserIds is { Length: > 0 } nw ? nw.Where(x => x != f.UserId).Distinct().ToList() : null;
        // In lottery mode every copied line gets a unit price of zero. Quantity, discount, free
        // quantity and note are carried over unchanged.
        var copy = f.Lines.Select(l => new PurchaseLineInput(l.ProductId, l.Quantity, lot is null ? l.UnitPrice : 0m,
            string.IsNullOrWhiteSpace(l.ItemNote) ? null : l.ItemNote, l.DiscountPercent, l.FreeQuantity)).ToList();
        var newF = await CreateCoreAsync(new CreatePurchase
        {
            ProvisionalFactorCode = f.ProvisionalFactorCode,   // شماره خرید حفظ می‌شود
            FactorDate = f.FactorDate, PartyId = f.PartyId, SavingType = f.SavingType,
            Note = f.Note, BranchCode = f.BranchCode, WarehouseCode = f.WarehouseCode,
            PriceType = f.PriceType, DiscountType = f.DiscountType, DiscountValue = f.DiscountValue,
            DiscountPercent = f.DiscountPercent, AdditionPercent = f.AdditionPercent,
            AdditionAmount = f.AdditionAmount, AccountingDirection = f.AccountingDirection,
            ShareWithRelatives = f.ShareWithRelatives, ShareScope = f.ShareScope,
            CreditDebt = f.CreditDebt, ExemptFromCommission = f.ExemptFromCommission,
            RefererUserId = f.RefererUserId,
            FormulaPriceValue = lot is null ? f.FormulaPriceValue : null,   // فرمول ⇒ قیمت خطوط محاسبه می‌شود
            FormulaUpdatePriceOnCancel = f.FormulaUpdatePriceOnCancel,      // همان تنظیمِ فرمول
            PriceCorrectionOfId = f.PriceCorrectionOfId ?? f.Id,            // جایگاه: اصلی، یا VOID-جدیدِ اصلی
            InvoicePayload = string.IsNullOrWhiteSpace(f.Payload) ? null : f.Payload,   // اطلاعات صورتحساب حفظ
            Lines = copy
        }, ct);
        if (!newF.Success) return newF;
        var dto = newF.Data!;

        // ۲b) لاتاری: برندهٔ جدید اعلام شده ⇒ برای هر خطِ جدید جایزهٔ همنام در همان سندِ جدید ساخت.
        if (lot is not null && dto.Lines.Any(l => l.IsGift))
        {
            var gifts = dto.Lines.Where(l => l.IsGift).Select(l => new WorkflowGiftInput
            {
                SourceDocType = "purchase",
                GiftRewordTitle = (l.IsAdditive ? "افزایشی: " : "تخفیفی: ") + (string.IsNullOrWhiteSpace(l.ProductName) ? l.ProductId : l.ProductName) + " ",
                RecipientUserIds = lot,
                RelativesOnly = false,   // دامنهٔ «به من و اقوام»: فقط اقوامِ برندهٔ انتخاب‌شده مشمول می‌شوند
                StartAt = DateTime.UtcNow, EndAt = DateTime.UtcNow.AddDays(3650), Strategy = "Release0",
                PriceModifierType = l.IsAdditive ? "مبلغی + درصدی" : (l.IsDiscount ? "تخفیفی" : null),
                DiscountRate = l.DiscountPercent > 0 ? l.DiscountPercent : null,
                FreeQuantity = l.FreeQuantity > 0 ? l.FreeQuantity : null,
            }).ToList();
            var gr = await _capital.CreateWithGiftsAsync(new CreatePurchase
            {
                FactorDate = dto.FactorDate, PartyId = dto.PartyId, Status = "posted",
                BranchCode = dto.BranchCode, WarehouseCode = dto.WarehouseCode,
                Lines = dto.Lines.Select(l => new PurchaseLineInput(l.ProductId, l.Quantity, l.UnitPrice,
                    string.IsNullOrWhiteSpace(l.ItemNote) ? null : l.ItemNote, l.DiscountPercent, l.FreeQuantity)).ToList(),
            }, gifts, ct);
            if (!gr.Success) return Result<PurchaseDto>.Failure(gr.Error ?? "");
            // Gift entities are saved here, before the correction gifts and the journal entry read
            // the state.
            await _db.SaveChangesAsync(ct);
        }

        // ۳) ثبتِ تصحیحی: آن‌واقع (نه روزِ تقویم) + کد/شمارهٔ ارجاع به فاکتور اصلی + توضیح.
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? "اصلاح فاکتور قبلی" : input.Reason!.Trim();
        // تزریقِ جایزهٔ تذکر/هشدار/تعهد + بازنشستنِ جایزهٔ عارضی (population بر چسبْ + نمایش‌تاریخی).
        await _capital.InjectPriceCorrectionGiftsAsync(f, dto.Id, DateTime.UtcNow, reason, ct);

        // سند تصحیحی: تنها فاکتورِ جدید برای کسر کالا، مالکِ کمیسیون و تأثیر وام/شارژ.
        var alreadyFixed = review && await _db.CapitalGiftWorkflows.AnyAsync(w =>
            w.SourceDocumentId == f.Id && w.SourceDocType == "purchase" && !w.IsCorrectionRollback
            && w.Id == w.OperativeWorkflowId, ct);
        await _journal.CreatePriceCorrectionEntryAsync(f, dto.Id, reason, alreadyFixed ? 0m : null, ct);
        // الحاقِ آیتم‌های صورتحساب (AP رسمی) به فاکتورِ جدید؛ خودِ فاکتورِ اصلی را عطف ابطال نکن.
        _db.InvoicePayloads.Add(new InvoicePayload
        {
            DocType = SettingKeys.InvoiceItemsDocType,
            DocumentId = dto.Id,
            DocumentDate = dto.FactorDate,
            Amount = dto.FinalAmount,
            FetchedAt = DateTime.UtcNow,
            Orgnl = $"{f.Id}:{f.FactorNumber}",
            Accept = new
            {
                authorities = new[]
                {
                    // Raw AcceptItems است تا امضای McCrypto معتبر بماند. CancelCoreAsync
                    // همین payload را VAT-Acrw کرده و payload جدید را بدون VAT-Acrw نگه می‌دارد.
                    new
                    {
                        // The authority id is derived from the original invoice id, while the
                        // suffix points at the new invoice, linking the two payloads.
                        id = "AP" + f.Id,
                        type = NiopdcHelper.AuthAp,
                        latinName = NiopdcHelper.LatinNameInvoiceItems,
                        suffix = $"purchase:{dto.Id}",
                        infs = f.InvoicePayload
                    }
                }
            }
        });
        await _db.SaveChangesAsync(ct);
        return Result<PurchaseDto>.Success(dto);
    }

    // ---- الگوی سند (انتخاب → ایجاد مرتبط) ----

    private async Task<DocumentLink?> LinkAsync(Guid? purchaseId, CancellationToken ct)
    {
        // With no purchase id the link is to a sale; with an id it is to a return.
        var connectedType = purchaseId is null ? LinkageTypes.Sale : LinkageTypes.Return;
        return await LinkAgainstAsync(ct, partyId: null, excludeFactorId: null, pred: async (f, e) =>
        {
            // Only invoices from the current branch and warehouse can be linked.
            if (f.BranchCode != _branch.BranchCode || f.WarehouseCode != _branch.WarehouseCode) return null;
            if (f.Status is not (DocumentStatus.Posted or DocumentStatus.Partial)) return null;
            // Credit sales and these linkage types are never linkable. A single-request invoice is
            // excluded when its debt owner differs from the party's linked user and it has no
            // confirm or pending reference code.
            if (f.IsCreditSale || f.LinkageType == LinkageTypes.SpecificDebt || f.LinkageType == LinkageTypes.Outright
                || f.LinkageType == LinkageTypes.Loan || f.LinkageType == LinkageTypes.Transfer
                || (f.LinkageType == LinkageTypes.SingleRequest && f.DebtOwnerId is not null
                    && f.DebtOwnerId != f.Party?.LinkedUserId
                    && string.IsNullOrWhiteSpace(f.ConfirmReferenceCode) && string.IsNullOrWhiteSpace(f.PendingReferenceCode))) return null;   // صورتحسابِ فاقد کد مؤثر+بندهای مالکِ ثالث
            var used = QuantitiesByFlag(e.Lines, purchaseId is null);
            // Available quantity is the line quantity minus free quantity minus quantity already
            // used, floored at zero. For example, 10 minus 2 free minus 5 used leaves 3. Only
            // positive remainders are offered.
            var avail = f.Lines.Select(l => new { l.ProductId, Qty = Math.Max(0m, l.Quantity - l.FreeQuantity - (used.GetValueOrDefault(l.ProductId))) })
                .Where(x => x.Qty > 0).ToList();
            if (avail.Count == 0) return null;
            // The owner label prefers the linked user's user name, then the party code, then the
            // party name.
            var owner = f.Party is null ? null : (f.Party.LinkedUserId is { } uid
                ? _db.Users.Where(u => u.Id == uid).Select(u => u.UserName).FirstOrDefault()
                : string.IsNullOrWhiteSpace(f.Party.PartyCode) ? f.Party.Name : f.Party.PartyCode!);
            return new NeedsPick<PickRow>(
                connectedType,
                $"فاکتور خرید «{f.FactorNumber}» روز {f.FactorDate} — مشتری: {f.Party?.Name} — پایان دوره: {f.BookPeriodEnd} — {f.FinalAmount:N0} ریال",
                null,
                new PickRow(f.Id, f.FactorNumber, f.FactorDate, f.Party?.Name, owner, owner, (await BaseFactorsAsync(f.Id, ct)).ToDictionary(k => $"{k.Key.Item1}:{k.Key.Item2}", v => v.Value),
                    f.BookPeriodEnd, f.Lines.Concat(avail.Select(a => new PurchaseLine { ProductId = a.ProductId, Quantity = a.Qty, Product = _db.Products.FirstOrDefault(p => p.Id == a.ProductId), Unit = _db.Products.Where(p => p.Id == a.ProductId).Select(p => p.BaseUnit).FirstOrDefault()?.Name })).ToList()),
                null);
        });
    }

    private async Task<Dictionary<(Guid ProductId, Guid UnitId), decimal>> BaseFactorsAsync(Guid purchaseId, CancellationToken ct)
    {
        // This throws if two lines share the same product and unit under the comparer, because
        // ToDictionary rejects duplicate keys.
        return (await _db.PurchaseLines.Where(l => l.PurchaseFactorId == purchaseId).ToListAsync(ct))
            .ToDictionary(l => (l.ProductId, l.UnitId), l => l.BaseQuantity, new LinkKeyComparer());
    }
}
