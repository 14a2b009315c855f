using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Stock moves between YOUR OWN warehouses.
///
/// Send = the stock LEAVES the value of the ledger and becomes Goods in Transit ("1250").
/// Receive = it ARRIVES at the other warehouse on its way in and the Transit gets cleared.
///
/// If it is a branch-to-branch transfer, the send posts in the sending branch and the
/// receive posts in the branch that got it. The transit account is shared, so both
/// journals still net to zero and "inventory + transit" does not move between them.
///
/// When the two warehouses belong to different branches the goods go on the road, and
/// they only enter the receiving warehouse — and become available to sell or build
/// with — once that other branch receives them.
/// </summary>
public sealed partial class StockTransferService : IStockTransferService
{
  private readonly BusinessPlatform.Infrastructure.Persistence.AppDbContext _db;
  private readonly INumberingService _numbering;
  private readonly IInventoryService _inventory;
  private readonly BusinessPlatform.Domain.Common.ICurrentUser _currentUser;
  private readonly BusinessPlatform.Application.Subscriptions.IEntitlementService _entitlements;
  private readonly IBranchAccess _branch;
  private readonly IJournalService _journal;

  public StockTransferService(
    BusinessPlatform.Infrastructure.Persistence.AppDbContext db,
    INumberingService numbering,
    IInventoryService inventory,
    BusinessPlatform.Domain.Common.ICurrentUser currentUser,
    BusinessPlatform.Application.Subscriptions.IEntitlementService entitlements,
    IBranchAccess branch,
    IJournalService journal)
  {
    _db = db;
    _numbering = numbering;
    _inventory = inventory;
    _currentUser = currentUser;
    _entitlements = entitlements;
    _branch = branch;
    _journal = journal;
  }

  public async Task<PagedResult<TransferListItem>> ListAsync(PageRequest page, CancellationToken ct)
  {
    var q = _db.StockTransfers.AsNoTracking();

    // A transfer touches up to two warehouses, which may belong to different branches — so
    // "in this branch" means we touch either side.
    {
      var b = (await _branch.GetAsync(ct)).FilterBranchId;
      if (b.HasValue)
      {
        var mine = _db.Warehouses.Where(w => w.BranchId == b).Select(w => w.Id);
        var shared = _db.Warehouses.Where(w => w.BranchId == null).Select(w => w.Id);
        // A transfer between two shared warehouses belongs to no branch, so every branch sees it.
        // A transfer with just one shared side shows only to the branch that owns the other side.
        q = q.Where(t => mine.Contains(t.FromWarehouseId)
            || mine.Contains(t.ToWarehouseId)
            || (shared.Contains(t.FromWarehouseId) && shared.Contains(t.ToWarehouseId)));
      }
    }

    if (page.From is { } f) q = q.Where(t => t.Date >= f);
    if (page.To is { } to) q = q.Where(t => t.Date <= to);

    // Counted before paging so the total covers every matching transfer, not just this page.
    var total = await q.CountAsync(ct);

    // Number breaks ties between transfers on the same date, so rows do not move between pages.
    var items = await q.OrderByDescending(t => t.Date).ThenByDescending(t => t.Number)
        .Skip(page.Skip).Take(page.NormalizedSize)
        .Select(t => new TransferListItem(
            t.Id, t.Number, t.FromWarehouseId, t.ToWarehouseId, t.Date, t.Status,
            t.Lines.Sum(l => l.CostAmount),
            t.Lines.Sum(l => l.QtyBase > 0 ? l.CostAmount * l.ReceivedQtyBase / l.QtyBase : 0)))
        .ToListAsync(ct);

    return new PagedResult<TransferListItem>(items, total, page.NormalizedPage, page.NormalizedSize);
  }

  /// <summary>
  /// The idempotency record shares the transaction with the create, so a retry with the same
  /// ClientRef returns the first result instead of creating a second transfer.
  /// </summary>
  public Task<Result<TransferDto>> CreateAsync(CreateTransfer input, CancellationToken ct) =>
      UnitOfWork.InTransactionAsync(_db, token =>
          Idempotency.IdempotentAsync(_db, input.ClientRef, "inventory.transfer", t => CreateCoreAsync(input, t), token), ct);

  // ---------------------------------------------------------------------------
  // SEND
  // ---------------------------------------------------------------------------
  private async Task<Result<TransferDto>> CreateCoreAsync(CreateTransfer input, CancellationToken ct)
  {
    if (input.FromWarehouseId == input.ToWarehouseId)
    {
      return Error.Validation("Pick two different warehouses.");
    }

    if (input.Lines is null || input.Lines.Count == 0 || input.Lines.Any(l => l.QtyBase <= 0))
    {
      return Error.Validation("Add at least one line with a quantity above zero.");
    }

    var houses = await _db.Warehouses.AsNoTracking()
        .Where(w => w.Id == input.FromWarehouseId || w.Id == input.ToWarehouseId)
        .ToDictionaryAsync(w => w.Id, w => w.BranchId, ct);
    if (!houses.ContainsKey(input.FromWarehouseId) || !houses.ContainsKey(input.ToWarehouseId))
    {
      return Error.NotFound("Warehouse not found.");
    }

    // The SENDING warehouse's branch sends, and the send posts there.
    var acting = await _branch.ForWarehouseAsync(input.FromWarehouseId, ct);
    if (acting.IsFailure)
    {
      return acting.Error;
    }

    _branch.PostingBranchId = acting.Value;

    var onTheRoad = GoesOnTheRoad(houses[input.FromWarehouseId], houses[input.ToWarehouseId]);
    var (today, _) = await BusinessClock.TodayAsync(_db, ct);
    var date = input.Date == default ? today : input.Date;

    var productIds = input.Lines.Select(l => l.ProductId).Distinct().ToList();
    var products = await _db.Products.AsNoTracking()
        .Where(p => productIds.Contains(p.Id))
        .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.IsSerialTracked }, ct);

    var t = new StockTransfer
    {
      Number = await _numbering.NextAsync("TRF", date, ct),
      FromWarehouseId = input.FromWarehouseId,
      ToWarehouseId = input.ToWarehouseId,
      Date = date,
      Status = TransferStatus.InTransit,
      Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
    };
    _db.StockTransfers.Add(t);

    decimal sent = 0;
    foreach (var l in input.Lines)
    {
      if (!products.TryGetValue(l.ProductId, out var p))
      {
        return Error.NotFound("Product not found.");
      }

      var line = new StockTransferLine
      {
        StockTransferId = t.Id, ProductId = l.ProductId, VariantId = l.VariantId,
        BatchNo = string.IsNullOrWhiteSpace(l.BatchNo) ? null : l.BatchNo.Trim(), QtyBase = l.QtyBase,
      };
      t.Lines.Add(line);

      if (p.IsSerialTracked)
      {
        var moved = await SerialLedger.TransferAsync(_db, l.ProductId, l.VariantId, t.FromWarehouseId, t.ToWarehouseId,
            l.Serials?.ToList() ?? [], l.QtyBase, t.Id, p.Name, ct, onTheRoad);
        if (moved.IsFailure)
        {
          return moved.Error;
        }
      }

      var applied = await _inventory.ApplyAsync(
          l.ProductId, l.VariantId, t.FromWarehouseId,
          line.BatchNo ?? string.Empty, StockMovementType.TransferOut,
          -l.QtyBase, 0m, null, t.Id, line.Id, date, ct);
      if (applied.IsFailure)
      {
        return applied.Error;
      }

      line.CostAmount = Math.Round(Math.Abs(applied.Value.CostAmount), 4, MidpointRounding.AwayFromZero);
      line.UnitCost = Math.Round(line.CostAmount / l.QtyBase, 4, MidpointRounding.AwayFromZero);
      sent += line.CostAmount;
    }

    if (onTheRoad)
    {
      // The goods leave the sending branch's stock and sit in transit until received.
      if (sent > 0)
      {
        var (invAccount, transit) = await AccountsAsync(ct);
        var r = await _journal.PostAsync(date, JournalSource.Auto, null, null, $"Transfer {t.Number} sent",
            new List<JournalLineInput>
            {
              new(transit, sent, 0, null, "Goods in transit"),
              new(invAccount, 0, sent, null, "Stock sent to another branch"),
            }, ct);
        if (r.IsFailure)
        {
          return r.Error;
        }
      }
    }
    else
    {
      // Within one branch there is no road: the goods land in the other warehouse at once, at
      // the cost they left with, and inventory's value does not move.
      foreach (var line in t.Lines)
      {
        var landed = await _inventory.ApplyAsync(
            line.ProductId, line.VariantId, t.ToWarehouseId,
            line.BatchNo ?? string.Empty, StockMovementType.TransferIn,
            line.QtyBase, line.UnitCost, null, t.Id, line.Id, date, ct);
        if (landed.IsFailure)
        {
          return landed.Error;
        }

        line.ReceivedQtyBase = line.QtyBase;
      }

      t.Status = TransferStatus.Received;
      t.ClosedAtUtc = DateTimeOffset.UtcNow;
      t.ClosedByUserId = _currentUser.UserId;
    }

    await _db.SaveChangesAsync(ct);
    return new TransferDto(t.Id, t.Number, t.FromWarehouseId, t.ToWarehouseId, t.Date, t.Status, t.Lines.Count);
  }

  public async Task<Result<TransferDetailDto>> GetAsync(Guid id, CancellationToken ct)
  {
    var t = await _db.StockTransfers.AsNoTracking()
        .Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);

    return t is null ? Error.NotFound("Transfer not found.") : await DetailAsync(t, ct);
  }

  // ---------------------------------------------------------------------------
  // RECEIVE
  // ---------------------------------------------------------------------------
  public Task<Result<TransferDetailDto>> ReceiveAsync(Guid id, ReceiveTransfer input, CancellationToken ct) =>
      UnitOfWork.InTransactionAsync(_db, token => ReceiveCoreAsync(id, input, token), ct);

  private async Task<Result<TransferDetailDto>> ReceiveCoreAsync(Guid id, ReceiveTransfer input, CancellationToken ct)
  {
    var t = await _db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);

    if (t is null)
    {
      return Error.NotFound("Transfer not found.");
    }

    if (t.Status != TransferStatus.InTransit)
    {
      return Error.Conflict("This transfer is not waiting to be received.");
    }

    var acting = await _branch.ForWarehouseAsync(t.ToWarehouseId, ct);
    if (acting.IsFailure)
    {
      return acting.Error;
    }

    // Set before ApplyAsync and PostAsync so both the stock and the journal land in the receiving
    // branch.
    _branch.PostingBranchId = acting.Value;           // this branch GETS the goods, whatever was sent

    // Two entries with the same LineId make ToDictionary throw, so a duplicated line in the
    // request fails the whole receive instead of one count silently winning.
    var counts = (input.Lines ?? Array.Empty<ReceiveTransferLine>()).ToDictionary(l => l.LineId);

    foreach (var line in t.Lines)
    {
      // A line left out of the request counts as fully received with nothing damaged, so an empty
      // or null list receives everything as sent.
      var counted = counts.GetValueOrDefault(line.Id)
          ?? new ReceiveTransferLine(line.Id, line.QtyBase, 0m);

      if (counted.ReceivedQtyBase < 0 || counted.DamagedQtyBase < 0)
      {
        return Error.Validation("Counted quantities cannot be negative.");
      }

      // More counted back than was ever sent is a typing mistake, not a way to create stock.
      if (counted.ReceivedQtyBase + counted.DamagedQtyBase > line.QtyBase + 0.000001m)
      {
        return Error.Validation("More was counted in than was sent. Check the counts.");
      }

      line.ReceivedQtyBase = counted.ReceivedQtyBase;
      line.DamagedQtyBase = counted.DamagedQtyBase;
    }

    // We only flip the status once we have it.
    if (!await ClaimAsync(t.Id, TransferStatus.Received, ct))
    {
      return Error.Conflict("Someone else just received or cancelled this transfer. Reload to see it.");
    }

    // A lot and its serial ledger end here, in the warehouse they arrive at. A serial is
    // never split, so a serial unit that leaves in one lot arrives and sells in that one.
    await SerialLedger.ReceiveTransferAsync(_db, t.Id, t.ToWarehouseId,
        t.Lines.GroupBy(l => (l.ProductId, l.VariantId)).ToDictionary(g => g.Key, g => g.Sum(l => l.ReceivedQtyBase)), ct);

    var (today, _) = await BusinessClock.TodayAsync(_db, ct);

    // What left, to be cleared from transit. Only for the goods that arrived.
    decimal inValue = 0;   // into the receiving warehouse
    decimal damagedValue = 0;   // arrived broken — still ours, parked as a loss
    decimal shortValue = 0;   // written off
    decimal sent = 0;   // everything that left, cleared from transit

    foreach (var line in t.Lines)
    {
      sent += line.CostAmount;

      decimal movedValue = 0;

      if (line.ReceivedQtyBase > 0)
      {
        // The goods travelled with their batch dates, and the lot they land in carries them.
        var dates = await SentLotAsync(t.Id, line, ct);

        var applied = await _inventory.ApplyAsync(
            line.ProductId, line.VariantId, t.ToWarehouseId,
            line.BatchNo, StockMovementType.TransferIn,
            line.ReceivedQtyBase, line.UnitCost,
            null, t.Id, line.Id, today, ct,
            dates.ExpiryDate, null, dates.ReceivedOn, null, true);

        if (applied.IsFailure)
        {
          return applied.Error;
        }

        // FULLY received: give back exactly what left, so rounding cannot strand a cent
        // as a phantom loss. PARTIALLY received: give back what came in, capped at what
        // left; the rest is damaged or short.
        movedValue = line.ReceivedQtyBase >= line.QtyBase - 0.000001m
            ? line.CostAmount
            : Math.Min(line.CostAmount, Math.Round(applied.Value.CostAmount, 4, MidpointRounding.AwayFromZero));
      }

      // What arrived broken — same movement, its OWN account instead of stock-in-hand.
      var damagedPart = Math.Min(line.CostAmount - movedValue, Math.Round(line.DamagedQtyBase * line.UnitCost, 4, MidpointRounding.AwayFromZero));

      inValue += movedValue;
      damagedValue += Math.Max(0, damagedPart);
      // Per line, in + damaged + short always equals CostAmount, so the totals below add back up
      // to sent.
      shortValue += line.CostAmount - movedValue - Math.Max(0, damagedPart);
    }

    // A transfer whose lines carry zero cost posts no journal but still moves stock and closes.
    if (sent > 0)
    {
      var (invAccount, transit) = await AccountsAsync(ct);

      var lines = new List<JournalLineInput>();

      if (inValue > 0)
      {
        lines.Add(new JournalLineInput(invAccount, inValue, 0, null, "Stock received from another branch"));
      }

      if (damagedValue > 0)
      {
        // Damaged goods are WRITTEN OFF against their own loss account, which keeps them
        // visible instead of burying them in Inventory Shrinkage. It posts in the
        // RECEIVING branch.
        var w = await _journal.EnsureControlAccountAsync(ControlAccountType.InventoryDamage, "5110", "Damaged Goods", AccountType.Expense, NormalBalance.Debit, ct);
        lines.Add(new JournalLineInput(w, damagedValue, 0, null, $"Damaged in transfer {t.Number}"));
      }

      if (shortValue > 0)
      {
        // Missing on arrival without being reported as damaged — written off as shrinkage.
        var shrink = await _journal.EnsureControlAccountAsync(
            ControlAccountType.Shrinkage, "5100", "Inventory Shrinkage",
            AccountType.Expense, NormalBalance.Debit, ct);

        lines.Add(new JournalLineInput(shrink, shortValue, 0, null, $"Short in transfer {t.Number}"));
      }
      else if (shortValue < 0)
      {
        // Received MORE value than was sent. Posted anyway this would credit transit by more
        // than it debits and break the trial balance. Refuse it — nothing is kept, since this
        // all runs inside the receive's own transaction.
        return Error.Conflict("The received value came out above what was sent. Nothing was saved.");
      }

      // Transit is always credited with the full sent value, whatever arrived. The in, damaged and
      // short debits above are what balance it.
      lines.Add(new JournalLineInput(transit, 0, sent, null, "Goods in transit cleared"));

      var r = await _journal.PostAsync(today, JournalSource.Auto, null, null,
          $"Transfer {t.Number} received", lines, ct);

      if (r.IsFailure)
      {
        return r.Error;
      }
    }

    t.Status = TransferStatus.Received;
    t.ClosedAtUtc = DateTimeOffset.UtcNow;
    t.ClosedByUserId = _currentUser.UserId;
    t.CloseNote = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();

    await _db.SaveChangesAsync(ct);

    return await DetailAsync(t, ct);
  }

  // ---------------------------------------------------------------------------
  // CANCEL — undo the send, from the sending warehouse.
  // ---------------------------------------------------------------------------
  public Task<Result<TransferDetailDto>> CancelAsync(Guid id, string? note, CancellationToken ct) =>
      UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, note, token), ct);

  private async Task<Result<TransferDetailDto>> CancelCoreAsync(Guid id, string? note, CancellationToken ct)
  {
    var t = await _db.StockTransfers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);

    if (t is null)
    {
      return Error.NotFound("Transfer not found.");
    }

    if (t.Status != TransferStatus.InTransit)
    {
      return Error.Conflict(
        "Only a transfer still on its way can be cancelled. A received one is corrected with a new transfer back.");
    }

    // The SENDING warehouse's manager cancels. The receiving branch never agreed to take
    // this stock and may not even know it existed.
    var acting = await _branch.ForWarehouseAsync(t.FromWarehouseId, ct);
    if (acting.IsFailure)
    {
      return acting.Error;
    }

    // Cancel posts in the sending branch, mirroring the send, so the transit account clears in the
    // branch that filled it.
    _branch.PostingBranchId = acting.Value;

    if (!await ClaimAsync(t.Id, TransferStatus.Cancelled, ct))
    {
      return Error.Conflict("Someone else just received or cancelled this transfer. Reload to see it.");
    }

    var (today, _) = await BusinessClock.TodayAsync(_db, ct);

    decimal back = 0;
    decimal sent = 0;

    foreach (var line in t.Lines)
    {
      // A cancel is making the SEND undone, not starting new stock — it comes back with
      // the date it left, not today.
      sent += line.CostAmount;
      var dates = await SentLotAsync(t.Id, line, ct);
      // priorUnitCost left null: cancel returns the EXACT carried CostAmount and unit-checks
      // it — a departure-order hint is redundant here.
      var applied = await _inventory.ApplyAsync(
          line.ProductId, line.VariantId, t.FromWarehouseId,
          line.BatchNo, StockMovementType.TransferIn,
          line.QtyBase, line.UnitCost,
          null, t.Id, line.Id, today, ct,
          dates.ExpiryDate, null, dates.ReceivedOn, null, false);

      if (applied.IsFailure)
      {
        return applied.Error;
      }

      // Summed from what the stock service actually booked back, not from the line cost, so the
      // check below compares real returned value with what left.
      back += applied.Value.CostAmount;
    }

    if (sent > 0)
    {
      var (invAccount, transit) = await AccountsAsync(ct);

      var lines = new List<JournalLineInput>
      {
        new(invAccount, back, 0, null, "Stock returned — transfer cancelled"),
        new(transit, 0, sent, null, "Goods in transit cleared")
      };

      // Never plug back with `sent`: a small difference is written off as rounding below,
      // anything larger is rejected as a real gap.
      var diff = sent - back;
      // Example: sent 100.00, back 99.995, diff 0.005. That is within the cent, so it goes to
      // shrinkage as rounding. A diff of 0.02 aborts the whole cancel.
      if (Math.Abs(diff) > 0.01m)
      {
        return Error.Conflict("The returned value does not match what was sent. Nothing was saved.");
      }

      if (diff != 0)
      {
        var w = await _journal.EnsureControlAccountAsync(
            ControlAccountType.Shrinkage, "5100", "Inventory Shrinkage",
            AccountType.Expense, NormalBalance.Debit, ct);
        // A positive diff (less came back than left) is debited as a loss. A negative diff is
        // credited, so the entry still balances against the full transit credit.
        lines.Add(new JournalLineInput(w, diff > 0 ? diff : 0, diff < 0 ? -diff : 0, null, "Rounding"));
      }

      var r = await _journal.PostAsync(today, JournalSource.Auto, null, null,
          $"Transfer {t.Number} cancelled", lines, ct);

      if (r.IsFailure)
      {
        return r.Error;
      }
    }

    // A serial ledger belongs where the units are. Undo the SOURCE'S exit alone — NOT
    // Receive, which posts the unit IN at the destination.
    await SerialLedger.UndoTransferAsync(_db, t.Id, t.FromWarehouseId, ct);

    t.Status = TransferStatus.Cancelled;
    t.ClosedAtUtc = DateTimeOffset.UtcNow;
    t.ClosedByUserId = _currentUser.UserId;
    t.CloseNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

    await _db.SaveChangesAsync(ct);

    return await DetailAsync(t, ct);
  }

  public async Task<int> IncomingCountAsync(CancellationToken ct)
  {
    var q = _db.StockTransfers.AsNoTracking()
        .Where(t => t.Status == TransferStatus.InTransit);

    if ((await _branch.GetAsync(ct)).FilterBranchId is { } mine)
    {
      var mineIds = _db.Warehouses.Where(w => w.BranchId == mine).Select(w => w.Id);
      // Only the receiving side counts as incoming. A transfer this branch sent is not counted
      // here.
      q = q.Where(t => mineIds.Contains(t.ToWarehouseId));
    }

    return await q.CountAsync(ct);
  }

  /// <summary>
  /// Only a real branch boundary puts goods on the road: both warehouses belong to a
  /// branch and the branches differ. The same branch, or either side in the shared pool
  /// (no branch), is no movement.
  /// </summary>
  public static bool GoesOnTheRoad(Guid? fromBranch, Guid? toBranch) =>
      fromBranch is { } f && toBranch is { } t && f != t;

  // ----- helpers -------------------------------------------------------------

  /// <summary>
  /// Flips the header only while it is still InTransit, and says whether THIS call did it.
  /// The guard lives in the WHERE, so two racing receives cannot both win it.
  /// </summary>
  private async Task<bool> ClaimAsync(Guid id, TransferStatus to, CancellationToken ct) =>
      await _db.StockTransfers
          .Where(x => x.Id == id && x.Status == TransferStatus.InTransit)
          .ExecuteUpdateAsync(u => u.SetProperty(x => x.Status, to), ct) == 1;

  private async Task<(Guid Inventory, Guid Transit)> AccountsAsync(CancellationToken ct)
  {
    var inv = await _journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
    var transit = await _journal.EnsureControlAccountAsync(
        ControlAccountType.GoodsInTransit, "1250", "Goods in Transit",
        AccountType.Asset, NormalBalance.Debit, ct);

    return (inv, transit);
  }

  private async Task<TransferDetailDto> DetailAsync(StockTransfer t, CancellationToken ct)
  {
    var productIds = t.Lines.Select(l => l.ProductId).Distinct().ToList();

    // Resolved in one query for the whole transfer rather than a navigation load per line.
    var variantIds = t.Lines.Where(l => l.VariantId.HasValue).Select(l => l.VariantId!.Value)
        .Distinct().ToList();

    // Query filters are ignored so lines still show names for products the default filters would
    // hide.
    var products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
        .Where(p => productIds.Contains(p.Id))
        .Select(p => new
        {
          p.Id,
          p.Name,
          Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault()
        })
        .ToDictionaryAsync(p => p.Id, ct);

    // Skips the database round trip when no line has a variant.
    var variants = variantIds.Count == 0
        ? new Dictionary<Guid, string>()
        : await _db.ProductVariants.AsNoTracking().IgnoreQueryFilters()
            .Where(v => variantIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

    // Checked, not assumed: a transfer touches up to two warehouses and neither is
    // guaranteed to be one this user works at.
    var editable = t.Status == TransferStatus.InTransit
        && (await _branch.ForWarehouseAsync(t.ToWarehouseId, ct)).IsSuccess;

    // Cancelling is offered only to users who can act for the source warehouse, the same check
    // CancelCoreAsync makes.
    var cancellable = t.Status == TransferStatus.InTransit
        && (await _branch.ForWarehouseAsync(t.FromWarehouseId, ct)).IsSuccess;

    return new TransferDetailDto(
        t.Id, t.Number, t.FromWarehouseId, t.ToWarehouseId, t.Date, t.Status, t.Note, t.CloseNote, t.ClosedAtUtc,
        t.Lines.Select(l => new TransferLineDto(
            l.Id, l.ProductId, l.VariantId,
            products.GetValueOrDefault(l.ProductId)?.Name ?? "—",
            l.VariantId is { } vid ? variants.GetValueOrDefault(vid) : null,
            l.BatchNo, l.QtyBase, l.UnitCost, l.ReceivedQtyBase, l.DamagedQtyBase,
            products.GetValueOrDefault(l.ProductId)?.Unit ?? "")).ToList(),
        editable, cancellable);
  }

  /// <summary>
  /// The dates the goods travelled with, read from the TransferOut movement the send wrote
  /// for this line. Both dates are null when no such movement is found.
  /// </summary>
  private async Task<(DateOnly? ReceivedOn, DateOnly? ExpiryDate)> SentLotAsync(Guid transferId, StockTransferLine line, CancellationToken ct)
  {
    var movement = await _db.StockMovements.AsNoTracking()
        .Where(m => m.SourceDocumentId == transferId && m.MovementType == StockMovementType.TransferOut && m.SourceLineId == line.Id)
        .Select(m => new { m.ReceivedOn, m.ExpiryDate })
        .FirstOrDefaultAsync(ct);

    if (movement is not null)
    {
      return (movement.ReceivedOn, movement.ExpiryDate);
    }

    var batch = line.BatchNo ?? string.Empty;

    // Fallback when no movement carries the line id: match by transfer + TransferOut +
    // product/variant/batch.
    var fallback = await _db.StockMovements.AsNoTracking()
        .Where(m => m.SourceDocumentId == transferId && m.MovementType == StockMovementType.TransferOut
            && m.ProductId == line.ProductId && m.VariantId == line.VariantId && m.BatchNo == batch)
        .Select(m => new { m.ReceivedOn, m.ExpiryDate })
        .FirstOrDefaultAsync(ct);

    // Null dates let the receiving lot be created without expiry or received-on data rather than
    // failing the receive.
    return fallback is null ? (null, null) : (fallback.ReceivedOn, fallback.ExpiryDate);
  }
}
