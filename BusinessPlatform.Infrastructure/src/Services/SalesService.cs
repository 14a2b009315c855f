using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    public const string PayInNote = "Pay-in against outstanding";
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IInventoryService _inventory;
    private readonly IJournalService _journal;
    private readonly ISettingsService _settings;
    private readonly IUserDirectory _users;
    private readonly ICurrentUser _currentUser;
    private readonly IBranchAccess _branch;
    private readonly IEntitlementService _entitlements;
    private readonly IPaymentService _payments;
    private readonly IUserPermissions _permissions;
    private readonly CreditLimitScope _creditScope;
    private readonly IHttpContextAccessor _http;

    bool _saleCostsCarried;

    /// <summary>
    /// Checks a bill's consignment lines before anything is written, and carries the sale.
    /// 
    /// A lot's goods are the consignor's until the goods leave through a sold bill, so this
    /// has to run before the bill makes the consignor a debtor. The checks are made against
    /// lots whose rows are locked - two cashiers selling the same lot at once cannot both
    /// sell its last item, and a bill refused at the counter is never half-done.
    /// </summary>
    private async Task<Result<ConsignmentSale>> PrepareConsignmentAsync(CreateSalesInvoice input, BusinessSettingsDto settings, Guid branchId, Guid warehouseId, CancellationToken ct)
    {
        // Distinct and sorted, so every bill takes its lot locks in the same order as any other
        // caller that sorts the same way. A bill with no lot lines returns None here and skips
        // every consignment check below.
        var lotIds = input.Lines.Where(l => l.ConsignmentLotId is not null)
            .Select(l => l.ConsignmentLotId!.Value).Distinct().OrderBy(id => id).ToList();
        if (lotIds.Count == 0) return Result.Success(ConsignmentSale.None);
        if (settings.EnableConsignment != true)
            return Error.Validation("Selling from a consignment lot is switched off. Turn on \"I sell other people's goods on commission\" in Settings → Sales first.");
        // Every refusal here returns before any lock is taken or any row is loaded, so a refused
        // bill writes nothing.
        if (input.ForDelivery)
            return Error.Validation("Goods sold for others can't go out for delivery on this bill. Bill them on their own, as an ordinary sale.");
        if (input.EmiMonths is not null)
            return Error.Validation("Goods sold for others can't be sold on EMI.");
        if (!string.IsNullOrWhiteSpace(input.CouponCode))
            return Error.Validation("A coupon can't be used on a bill that sells goods for others: the discount would come out of the consignor's money.");
        // An online order or a recurring bill re-sells a line that was keyed against stock the
        // business holds; a lot is somebody else's goods, sold against somebody else's cost.
        if (input.StorefrontOrderId is not null || input.RecurringInvoiceId is not null)
            return Error.Validation("Goods sold for others can't be on an online order or a recurring bill.");

        // Lock, in id order: the consignor's ledger, then the lots. The same order the
        // settlement locks them in, so a bill and a patti can never wait on each other.
        var consignors = await _db.ConsignmentLots.AsNoTracking()
            .Where(l => lotIds.Contains(l.Id)).Select(l => l.ConsignorPartyId).Distinct().OrderBy(id => id).ToListAsync(ct);
        // Consignor locks come first, then lot locks. Reversing this order in one place but not in
        // the other would let two transactions wait on each other.
        foreach (var consignorId in consignors) await UnitOfWork.LockDocumentAsync(_db, "party", consignorId, ct);
        foreach (var lotId in lotIds) await UnitOfWork.LockDocumentAsync(_db, "consignment-lot", lotId, ct);

        var sale = new ConsignmentSale();
        // The lots are loaded only after their locks are held, so the Status and QtySold read here
        // cannot be changed by another bill before this one saves. They are tracked, so what
        // TakeFromLot changes is written with the bill.
        foreach (var lot in await _db.ConsignmentLots.Include(l => l.Lines).Where(l => lotIds.Contains(l.Id)).ToListAsync(ct))
            sale.Lots[lot.Id] = lot;

        foreach (var lotId in lotIds)
        {
            // A lot id that is on a line but did not load refuses the whole bill.
            if (!sale.Lots.TryGetValue(lotId, out var lot)) return Error.Validation("The consignment lot was not found.");
            if (lot.Status != ConsignmentLotStatus.Open)
                return Error.Conflict(lot.Status == ConsignmentLotStatus.Settled
                    ? $"Lot {lot.Number} is already settled (its patti is issued), so nothing more can be sold from it."
                    : $"Lot {lot.Number} was cancelled.");
            // A lot is received into its own branch and warehouse, and that is where its
            // goods may be sold from - otherwise a bill could drain another branch's counter
            // against a patti the consignor settles at this one.
            if (lot.BranchId is Guid lotBranchId && lotBranchId != branchId)
                return Error.Validation($"Lot {lot.Number} was received in another branch. Sell it from that branch.");
            if (lot.WarehouseId != warehouseId)
                return Error.Validation($"Lot {lot.Number} was received into another warehouse. Sell it from that warehouse.");
            // The bill date is compared with the lot's received date. A bill dated the same day as
            // the lot passes.
            if (input.Date < lot.Date)
                return Error.Validation($"A bill can't be dated before lot {lot.Number} was received ({lot.Date:dd MMM yyyy}).");
        }

        return Result.Success(sale);
    }

    /// <summary>
    /// Takes a bill line's quantity out of its lot, so the consignor's goods leave the
    /// cabinet once, and nobody else can sell the same units afterwards.
    /// </summary>
    private static Result TakeFromLot(ConsignmentSale sale, SalesLineInput line, Product product, decimal qtyBase)
    {
        // Only lots gathered by PrepareConsignmentAsync can be sold from. A line whose lot is not
        // in sale.Lots is refused rather than loaded here without a lock.
        if (!sale.Lots.TryGetValue(line.ConsignmentLotId!.Value, out var lot)) return Result.Failure(Error.Validation("The consignment lot was not found."));
        if (product.Kind == ProductKind.Combo || product.IsService)
            return Result.Failure(Error.Validation($"'{product.Name}' is a combo or a service and can't be sold from a lot."));
        // A lot line carries none of the stock-tracking details of owned goods. Any one of them
        // present refuses the line.
        if (line.LotId is not null || !string.IsNullOrEmpty(line.BatchNo) || line.ContainerQty > 0 || line.ServiceProviderId is not null || line.Serials is { Count: > 0 } || !string.IsNullOrWhiteSpace(line.Serial))
            return Result.Failure(Error.Validation($"'{product.Name}' is sold from lot {lot.Number}, so it has no stock lot, batch, serial number, container or service provider."));
        // The lot line must match both product and variant. A null variant matches only a lot line
        // whose variant is also null.
        var goods = lot.Lines.FirstOrDefault(l => l.ProductId == product.Id && l.VariantId == line.VariantId);
        if (goods is null) return Result.Failure(Error.Validation($"'{product.Name}' is not on lot {lot.Number}."));
        // The check is in base units, and selling exactly what remains is allowed. For example,
        // with 3 remaining, a sale of 3 passes and a sale of 3.5 is refused.
        if (qtyBase > goods.Remaining) return Result.Failure(Error.Conflict($"Lot {lot.Number} has only {goods.Remaining:0.######} of '{product.Name}' left, and this bill sells {qtyBase:0.######}."));
        // Because this adds to QtySold, a second line for the same product on the same bill is
        // checked against what the first line left.
        goods.QtySold += qtyBase;
        return Result.Success();
    }

    /// <summary>
    /// Stamps each consignment line with what it sold for the consignor: its amount less its
    /// proportional share of the bill's reduction, never below zero. Returns their total.
    /// </summary>
    private static decimal ApplyConsignmentAmounts(IReadOnlyList<SalesInvoiceLine> ordered, decimal billReduction)
    {
        var lines = ordered.Where(l => l.ConsignmentLotId is not null).ToList();
        if (lines.Count == 0) return 0;
        // The divisor is the whole bill, including ordinary lines, so the consignor bears only
        // their line's share of the reduction. For example, on a bill of 1000 with a reduction of
        // 100, a 400 lot line takes a share of 40 and is stamped 360.
        var bill = ordered.Sum(l => l.LineSubTotal);
        foreach (var l in lines)
        {
            // No share is taken when the bill total or the reduction is zero or negative, which
            // also keeps the division away from zero.
            var share = bill > 0 && billReduction > 0 ? Math.Round(billReduction * l.LineSubTotal / bill, 4, MidpointRounding.AwayFromZero) : 0;
            // The share is kept to 4 places and the stamped amount is rounded to 2. Clamping at
            // zero means a reduction larger than a line never leaves the consignor owing for the
            // sale.
            l.ConsignmentAmount = Math.Max(0, Math.Round(l.LineSubTotal - share, 2, MidpointRounding.AwayFromZero));
        }
        return lines.Sum(l => l.ConsignmentAmount);
    }

    /// <summary>
    /// Rounding nicks a cent either way when a reduction is apportioned; when the journal is
    /// out by no more than half a cent per consignment line (plus one), that's the rounding,
    /// and it goes through the usual rounding-difference account.
    /// </summary>
    private async Task CloseConsignmentRoundingAsync(List<JournalLineInput> lines, int consignmentLines, CancellationToken ct)
    {
        // The tolerance grows with the number of consignment lines. With 3 lines it is 0.02: a gap
        // of 0.015 is closed here, while a gap of 0.03 or a gap of zero returns untouched.
        var gap = Math.Round(lines.Sum(l => l.Debit) - lines.Sum(l => l.Credit), 4, MidpointRounding.AwayFromZero);
        if (gap == 0 || Math.Abs(gap) > (0.005m * (consignmentLines + 1))) return;
        var rounding = await _journal.EnsureControlAccountAsync(ControlAccountType.RoundOff,
            "6900", "Rounding Difference", AccountType.Expense, NormalBalance.Debit, ct);
        // A positive gap means debits exceed credits, so the rounding account is credited to
        // balance them. A negative gap is debited instead.
        lines.Add(gap > 0
            ? new JournalLineInput(rounding, 0, gap, null, "Rounding gain")
            : new JournalLineInput(rounding, -gap, 0, null, "Rounding loss"));
    }

    /// <summary>
    /// The consignment part of a bill's journal: what the business now owes the consignors
    /// for the part it sold for them - owed from the moment of the sale, and paid only by a
    /// patti.
    /// </summary>
    private async Task AddConsignmentPostingAsync(List<JournalLineInput> journalLines, IReadOnlyList<SalesInvoiceLine> ordered, ConsignmentSale sale, CancellationToken ct)
    {
        // Lines stamped at zero add nothing to the payable. Grouping is by consignor, not by lot,
        // so a consignor with two lots on one bill gets a single journal line that names both
        // lots.
        var perConsignor = ordered.Where(l => l.ConsignmentLotId is not null && l.ConsignmentAmount > 0)
            .GroupBy(l => sale.Lots[l.ConsignmentLotId!.Value].ConsignorPartyId)
            .Select(g => (PartyId: g.Key, Amount: g.Sum(l => l.ConsignmentAmount), Lots: g.Select(l => sale.Lots[l.ConsignmentLotId!.Value].Number).Distinct().Order().ToList()))
            .OrderBy(x => x.PartyId).ToList();
        if (perConsignor.Count == 0) return;

        var payable = await ConsignmentLedger.PayableAsync(_journal, ct);
        foreach (var (partyId, amount, lotNumbers) in perConsignor)
        {
            // The payable is credited against the consignor's party, so the ledger shows what is
            // owed to each consignor.
            journalLines.Add(new JournalLineInput(payable, 0, amount, partyId, "Sold for others, " + string.Join(", ", lotNumbers)));
            // What the consignor is owed grows with the bill that sells their goods, which is
            // what lets a shop see, party by party and without walking the ledger, how much it
            // owes each of them.
            var consignor = await _db.Parties.FirstAsync(p => p.Id == partyId, ct);
            // The balance moves by the same amount as the credit above, in the direction the party
            // balance uses for money owed to that party.
            consignor.Balance -= amount;
        }
    }


    /// <summary>A consignment bill is never corrected: there is no truthful reversal for it
    /// (its lines cannot be put back on the lots) and rebuilding it is not possible either,
    /// because its journal carries a reduction the app does not store per line - stamping a
    /// replacement would leave a patti that no longer reconciles. Refuse, clearly.</summary>
    private async Task<Error?> RefuseConsignmentCorrectionAsync(Guid invoiceId, CorrectSalesInvoice input, CancellationToken ct)
    {
        var lines = await _db.SalesInvoiceLines.AsNoTracking().Where(l => l.SalesInvoiceId == invoiceId)
            .ToListAsync(ct);
        static bool IsConsignment(SalesInvoiceLine l)
            => l.ConsignmentLotId is not null || l.ConsignmentAmount > 0m;
        // The stored lines are checked first, then the requested ones. Either kind of consignment
        // line refuses the correction, so lot lines can neither be changed nor added this way.
        if (lines.Any(IsConsignment)) return Error.Validation(
            "A bill that sells goods for others is saved as it was sold: void it to take it back and sell it again, or record a correction. The goods and the money belong to the consignor until their patti is issued.");
        if (input.Sale.Lines.Any(l => l.ConsignmentLotId is not null)) return Error.Validation(
            "A bill that sells goods for others can't be corrected in this way: void it to take it back and sell it again, or record a correction. The goods and the money belong to the consignor until their patti is issued.");
        return null;
    }

    public async Task<Result<SalesInvoiceDto>> CorrectAsync(Guid id, CorrectSalesInvoice input, CancellationToken ct)
        => await UnitOfWork.InTransactionAsync(_db, token => CorrectCoreAsync(id, input, token), ct);
}
