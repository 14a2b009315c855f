/*
 * Keeps open restaurant tables, each a JSON basket row per branch, and lets clients list, save,
 * claim for billing, release, close against a sales invoice and split them. Every write method
 * loads the row through the shared AppDbContext, runs the branch guard, checks any live billing
 * claim and the client's version, and only then changes fields and calls SaveChangesAsync. The
 * version is the uint "xmin" shadow property. A concurrency failure clears the change tracker,
 * then either retries or returns the freshly read row flagged as stale. Listing also triggers a
 * throttled, per-business delete of tables closed more than seven days earlier.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;
public sealed class OpenOrderService : IOpenOrderService
{
    /// <summary>
    /// Tables closed longer than this are deleted by PruneAsync.
    /// </summary>
    private static readonly TimeSpan ClosedKeep = TimeSpan.FromDays(7);

    /// <summary>
    /// Minimum gap between two prunes for the same business.
    /// </summary>
    private static readonly TimeSpan PruneEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// Static, so every instance in the process shares it, keyed by business id. It is held only in
    /// memory, so the first ListAsync after a process start always prunes.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> LastPrune = new();

    private AppDbContext Db;

    private ICurrentUser User;

    private IBranchAccess Access;

    public OpenOrderService(AppDbContext db, ICurrentUser user, IBranchAccess branch)
    {
        Db = db;
        User = user;
        Access = branch;
    }

    /// <summary>
    /// Prunes first, then returns open tables only, oldest first with Id as a tie-break so the
    /// order is stable, capped at 500. A null FilterBranchId means no branch filter is applied.
    /// </summary>
    public async Task<IReadOnlyList<OpenOrderDto>> ListAsync(CancellationToken ct)
    {
        await PruneAsync(ct);

        Guid? branch = (await Access.GetAsync(ct)).FilterBranchId;

        IQueryable<OpenOrder> q = Db.OpenOrders.Where((OpenOrder o) => o.ClosedAtUtc == null);

        if (branch.HasValue)
        {
            Guid scope = branch.GetValueOrDefault();

            q = q.Where((OpenOrder o) => o.BranchId == scope);
        }

        // ToDto runs after ToListAsync because it reads the entry's xmin and parses JSON, neither
        // of which can be translated to SQL.
        return
        (from o in await q.OrderBy((OpenOrder o) => o.CreatedAtUtc).ThenBy((OpenOrder o) => o.Id).Take(500).ToListAsync(ct)
         select ToDto(o)).ToList();
    }

    /// <summary>
    /// Creates the table when the id is unknown, otherwise updates it. The label is trimmed and
    /// must be 1 to 60 characters, and the basket must be a JSON object of at most 65536 UTF-8
    /// bytes.
    /// </summary>
    public async Task<Result<OpenOrderSaved>> SaveAsync(Guid id, SaveOpenOrder input, CancellationToken ct)
    {
        string label = (input.Label ?? string.Empty).Trim();

        if (label.Length == 0)
        {
            return Error.Validation("Give the table a name.");
        }

        if (label.Length > 60)
        {
            return Error.Validation($"The table name can have at most {60} characters.");
        }

        if (input.Basket.ValueKind != JsonValueKind.Object)
        {
            return Error.Validation("The basket is not valid.");
        }

        string basket = input.Basket.GetRawText();

        // The limit counts bytes, not characters; 40,000 characters that take two bytes each make
        // 80,000 bytes and are rejected.
        if (Encoding.UTF8.GetByteCount(basket) > 65536)
        {
            return Error.Validation("This table has too many items to save. Split it into a second table.");
        }

        OpenOrder? order = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

        if (order == null)
        {
            // A new table goes to the caller's current branch; the cap of 200 counts only that
            // branch's tables that are still open.
            Guid branchId = await Access.CurrentOrDefaultAsync(ct);

            int open = await Db.OpenOrders.CountAsync((OpenOrder o) => o.ClosedAtUtc == null && o.BranchId == branchId, ct);

            if (open >= 200)
            {
                return Error.Validation($"This branch already has {200} open tables. Close one first.");
            }

            OpenOrder created = new OpenOrder
            {
                Id = id,
                BranchId = branchId,
                Label = label,
                BasketJson = basket
            };

            created.UpdatedByUserId = User.UserId;

            Db.OpenOrders.Add(created);

            try
            {
                await Db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // Clearing removes the failed Added entity so a later SaveChangesAsync on this
                // context does not send it again.
                Db.ChangeTracker.Clear();

                return Error.Conflict("That table already exists.");
            }

            return Saved(created, stale: false);
        }

        // A non-null guard result is reported as not found, so tables outside the caller's
        // branches look as if they do not exist.
        if ((await Access.GuardDocumentAsync(order.BranchId, ct)).HasValue)
        {
            return Error.NotFound("Table not found.");
        }

        // Closed tables are never changed; the client gets the stored state flagged stale and
        // should reload.
        if (order.ClosedAtUtc.HasValue)
        {
            return Saved(order, stale: true);
        }

        // Only the holder of a live claim may keep editing. A live claim with no recorded user
        // blocks everyone.
        if (LiveClaim(order, DateTimeOffset.UtcNow))
        {
            Guid? by = order.BillingClaimedByUserId;

            Guid me = User.UserId;

            if (!by.HasValue || by.GetValueOrDefault() != me)
            {
                return BeingBilled(order);
            }
        }

        // An identical save succeeds before the version check, so resending the same content with
        // an old version does not report stale.
        if (order.Label == label && order.BasketJson == basket)
        {
            return Saved(order, stale: false);
        }

        // The client's version must equal the xmin of the row just loaded; on a mismatch nothing
        // is written and the current row is returned as stale.
        if (input.Version != VersionOf(order))
        {
            return Saved(order, stale: true);
        }

        order.Label = label;
        order.BasketJson = basket;
        order.UpdatedByUserId = User.UserId;
        try
        {
            await Db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The row changed between load and save, so it is reloaded fresh. The result is not
            // found if the row is gone, otherwise the new state flagged stale.
            Db.ChangeTracker.Clear();

            OpenOrder? current = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

            return current == null ? Error.NotFound("Table not found.") : Saved(current, stale: true);
        }
        return Saved(order, stale: false);
    }

    /// <summary>
    /// Gives the caller a time-limited billing claim, making up to three attempts because each save
    /// can lose a race with another writer. If the caller already holds a live claim, that same
    /// claim id and expiry are returned and the expiry is not extended.
    /// </summary>
    public async Task<Result<OpenOrderClaim>> ClaimAsync(Guid id, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            OpenOrder? order = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

            if (order == null || (await Access.GuardDocumentAsync(order.BranchId, ct)).HasValue)
            {
                return Error.NotFound("Table not found.");
            }

            if (order.ClosedAtUtc.HasValue)
            {
                return await AlreadyBilledAsync(order, ct);
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;

            if (LiveClaim(order, now))
            {
                Guid? by = order.BillingClaimedByUserId;

                Guid me = User.UserId;

                if (!by.HasValue || by.GetValueOrDefault() != me)
                {
                    return BeingBilled(order);
                }

                Guid cid = order.BillingClaimId.Value;

                DateTimeOffset? dateTimeOffset = order.BillingClaimedUntilUtc;

                return Result.Success(new OpenOrderClaim(cid, dateTimeOffset.Value));
            }

            // Truncating to a multiple of 10 ticks keeps whole microseconds, so the returned
            // expiry matches a microsecond-precision column. For example, ticks ending in 1237
            // become ticks ending in 1230.
            DateTimeOffset until = now + OpenOrder.ClaimWindow;

            until = new DateTimeOffset(until.Ticks - until.Ticks % 10, TimeSpan.Zero);

            // A fresh id for every new claim, so a release or close that carries an old claim id
            // no longer matches.
            order.BillingClaimId = Guid.CreateVersion7();

            order.BillingClaimedByUserId = User.UserId;

            order.BillingClaimedUntilUtc = until;
            try
            {
                await Db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException)
            {
                Db.ChangeTracker.Clear();

                // Another writer changed the row; the next attempt reloads it. A third failure
                // falls through to the busy conflict.
                continue;
            }

            return Result.Success(new OpenOrderClaim(order.BillingClaimId.Value, until));
        }

        return Error.Conflict("The table is busy. Try again.");
    }

    /// <summary>
    /// Clears the claim only when the given ClaimId equals the stored one. Otherwise it returns the
    /// current state as success, so repeating a release, or releasing an expired or replaced claim,
    /// does no harm. Neither the user nor the expiry is checked here.
    /// </summary>
    public async Task<Result<OpenOrderDto>> ReleaseAsync(Guid id, ReleaseOpenOrder input, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            OpenOrder? order = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

            if (order == null || (await Access.GuardDocumentAsync(order.BranchId, ct)).HasValue)
            {
                return Error.NotFound("Table not found.");
            }

            Guid? claim = order.BillingClaimId;

            Guid who = input.ClaimId;

            if (!claim.HasValue || claim.GetValueOrDefault() != who)
            {
                return Result.Success(ToDto(order));
            }

            order.BillingClaimId = null;

            order.BillingClaimedByUserId = null;

            order.BillingClaimedUntilUtc = null;
            try
            {
                await Db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException)
            {
                Db.ChangeTracker.Clear();

                continue;
            }

            return Result.Success(ToDto(order));
        }

        return Error.Conflict("The table is busy. Try again.");
    }

    /// <summary>
    /// A claim is live only when both the id and the expiry are set and the expiry is strictly
    /// after now. Expired claims stay in the row but are ignored everywhere.
    /// </summary>
    private static bool LiveClaim(OpenOrder o, DateTimeOffset now)
    {
        if (o.BillingClaimId.HasValue)
        {
            DateTimeOffset? dateTimeOffset = o.BillingClaimedUntilUtc;

            if (dateTimeOffset.HasValue)
            {
                DateTimeOffset valueOrDefault = dateTimeOffset.GetValueOrDefault();

                return valueOrDefault > now;
            }
        }

        return false;
    }

    /// <summary>
    /// The extra data carries a code the client can match on, plus who holds the claim and until
    /// when.
    /// </summary>
    private static Error BeingBilled(OpenOrder o)
    {
        return new Error(ErrorKind.Conflict, "This table is being billed on another device.", new Dictionary<string, object?>
        {
            ["code"] = "table_being_billed",
            ["claimedByUserId"] = o.BillingClaimedByUserId,
            ["claimedUntilUtc"] = o.BillingClaimedUntilUtc
        });
    }

    /// <summary>
    /// Looks up the invoice number only when an invoice is linked; number stays null when no
    /// invoice is linked or the invoice is not found.
    /// </summary>
    private async Task<Error> AlreadyBilledAsync(OpenOrder o, CancellationToken ct)
    {
        string? number = null;

        Guid? inv = o.SalesInvoiceId;

        if (inv.HasValue)
        {
            Guid id = inv.GetValueOrDefault();

            number = await (from i in Db.SalesInvoices.AsNoTracking()
                            where i.Id == id
                            select i.Number).FirstOrDefaultAsync(ct);
        }

        return new Error(ErrorKind.Conflict, "This table was already closed.", new Dictionary<string, object?>
        {
            ["code"] = "table_already_billed",
            ["salesInvoiceId"] = o.SalesInvoiceId,
            ["number"] = number
        });
    }

    /// <summary>
    /// The loop has no bound, but a concurrency failure is retried only when attempt is 0, so there
    /// are at most two tries. DbUpdateConcurrencyException derives from DbUpdateException, so a
    /// second concurrency failure with a sale is reported as the sale being taken; without a sale
    /// it propagates.
    /// </summary>
    public async Task<Result<OpenOrderDto>> CloseAsync(Guid id, CloseOpenOrder input, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            OpenOrder? order = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

            if (order == null || (await Access.GuardDocumentAsync(order.BranchId, ct)).HasValue)
            {
                return Error.NotFound("Table not found.");
            }

            Guid? sale = input.SalesInvoiceId;

            // An explicit invoice id wins. Otherwise the client's own sale reference is resolved
            // to a posted invoice.
            if (!sale.HasValue)
            {
                Guid? refId = input.SalesClientRef;

                if (refId.HasValue)
                {
                    Guid cref = refId.GetValueOrDefault();

                    Guid? invoice = await (from i in Db.SalesInvoices.AsNoTracking()
                                           where i.ClientRef == cref
                                           select (Guid?)i.Id).FirstOrDefaultAsync(ct);

                    sale = invoice;

                    // For a table that is still open, an unresolved reference means the sale has
                    // not been posted yet, and the client can retry later. For a closed table it
                    // falls through with no sale and returns the current state.
                    if (!sale.HasValue && !order.ClosedAtUtc.HasValue)
                    {
                        return new Error(ErrorKind.Conflict, "That sale has not reached the server yet.", new Dictionary<string, object?>
                        {
                            ["code"] = "sale_not_posted"
                        });
                    }
                }
            }

            // Closing twice is idempotent. It fails only when a sale is given that differs from
            // the recorded one, or when none is recorded.
            if (order.ClosedAtUtc.HasValue)
            {
                Guid? wantSale = sale;

                Guid? doneSale = order.SalesInvoiceId;

                if (wantSale.HasValue && (!doneSale.HasValue || wantSale.GetValueOrDefault() != doneSale.GetValueOrDefault()))
                {
                    return await AlreadyBilledAsync(order, ct);
                }

                return Result.Success(ToDto(order));
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;

            if (LiveClaim(order, now))
            {
                Guid? held = input.ClaimId;

                Guid? active = order.BillingClaimId;

                // Because the claim is live, the active id is set, so this passes only when the
                // caller sends exactly that claim id.
                if (!(held.HasValue == active.HasValue) || (held.HasValue && held.GetValueOrDefault() != active.GetValueOrDefault()))
                {
                    return BeingBilled(order);
                }
            }

            if (sale.HasValue)
            {
                Guid inv2 = sale.GetValueOrDefault();

                var stamped = await (from i in Db.SalesInvoices.AsNoTracking()
                                     where i.Id == inv2
                                     select new { i.BranchId }).FirstOrDefaultAsync(ct);

                if (stamped == null)
                {
                    return Error.Validation("That sale does not exist.");
                }

                // Nullable comparison: the branches match when both are null or both hold the same
                // Guid.
                Guid? a = stamped.BranchId;

                Guid? guid = order.BranchId;

                if (a != guid)
                {
                    return Error.Validation("That sale belongs to another branch.");
                }

                // A sale may close at most one table; this table is excluded so that retrying the
                // same close passes.
                if (await (from o in Db.OpenOrders.AsNoTracking()
                           where o.SalesInvoiceId == inv2 && o.Id != id
                           select o).AnyAsync(ct))
                {
                    return Error.Validation("That sale already closed another table.");
                }
            }
            // Same microsecond truncation as claim expiries. Closing also drops any claim and
            // links the sale, which may be null.
            order.ClosedAtUtc = new DateTimeOffset(now.Ticks - now.Ticks % 10, TimeSpan.Zero);

            order.SalesInvoiceId = sale;

            order.BillingClaimId = null;

            order.BillingClaimedByUserId = null;

            order.BillingClaimedUntilUtc = null;

            order.UpdatedByUserId = User.UserId;
            try
            {
                await Db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException) when (attempt == 0)
            {
                Db.ChangeTracker.Clear();

                continue;
            }
            catch (DbUpdateException) when (sale.HasValue)
            {
                Db.ChangeTracker.Clear();

                return Error.Validation("That sale already closed another table.");
            }

            return Result.Success(ToDto(order));
        }
    }

    /// <summary>
    /// Moves part of an open table's basket into a new table with NewId. Both rows are written in
    /// one SaveChangesAsync, so either both changes are stored or neither is.
    /// </summary>
    public async Task<Result<OpenOrderSplitOutcome>> SplitAsync(Guid id, SplitOpenOrder input, CancellationToken ct)
    {
        if (input.NewId == Guid.Empty || input.NewId == id)
        {
            return Error.Validation("The new bill needs its own id.");
        }

        OpenOrder? order = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

        if (order != null && (await Access.GuardDocumentAsync(order.BranchId, ct)).HasValue)
        {
            order = null;
        }

        if (order == null)
        {
            return Error.NotFound("Table not found.");
        }

        if (order.ClosedAtUtc.HasValue)
        {
            return await AlreadyBilledAsync(order, ct);
        }

        // Checked before the claim and version checks. An existing NewId in the same branch (both
        // null or equal) is treated as this split already done and returned as success; in another
        // branch it is a conflict.
        OpenOrder? idTaken = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == input.NewId, ct);

        if (idTaken != null)
        {
            Guid? a = idTaken.BranchId;

            Guid? guid = order.BranchId;

            if (a.HasValue == guid.HasValue)
            {
                Guid x = a.GetValueOrDefault();

                Guid y = guid.GetValueOrDefault();

                return x == y ? Result.Success(new OpenOrderSplitOutcome(ToDto(order), ToDto(idTaken), false)) : Error.Conflict("That table already exists.");
            }

            return Error.Conflict("That table already exists.");
        }

        // Any live claim blocks a split, including one held by the caller.
        if (LiveClaim(order, DateTimeOffset.UtcNow))
        {
            return BeingBilled(order);
        }

        // An outdated version returns the current table flagged stale, with no new table.
        if (input.Version != VersionOf(order))
        {
            return Result.Success(new OpenOrderSplitOutcome(ToDto(order), null, true));
        }

        Guid? branchId = order.BranchId;

        int open = await Db.OpenOrders.CountAsync((OpenOrder o) => o.ClosedAtUtc == null && o.BranchId == branchId, ct);

        if (open >= 200)
        {
            return Error.Validation($"This branch already has {200} open tables. Close one first.");
        }

        JsonObject? source = JsonNode.Parse(order.BasketJson) as JsonObject;

        if (source == null)
        {
            return Error.Validation("The basket is not valid.");
        }

        // OpenOrderSplit.Apply divides the items and checks the client's totals; its error is
        // returned unchanged.
        Result<(JsonObject Kept, JsonObject Moved)> split = OpenOrderSplit.Apply(source, input.Moves, input.KeptTotal, input.MovedTotal);

        if (split.IsFailure)
        {
            return split.Error;
        }

        string newLabel = (input.NewLabel ?? "").Trim();

        if (newLabel.Length == 0)
        {
            // The default name is at most 60 characters, because the old label is cut to 56 before
            // the 4-character suffix; "Terrace 4" becomes "Terrace 4 - 2". A client-given name
            // over 60 is rejected below.
            newLabel = (order.Label!.Length > 56 ? order.Label.Substring(0, 56) : order.Label) + " - 2";
        }

        if (newLabel.Length > 60)
        {
            return Error.Validation($"The table name can have at most {60} characters.");
        }

        string keptJson = split.Value.Kept.ToJsonString();

        string movedJson = split.Value.Moved.ToJsonString();

        // Both halves must fit the same 65536-byte limit that SaveAsync applies.
        if (Encoding.UTF8.GetByteCount(keptJson) > 65536 || Encoding.UTF8.GetByteCount(movedJson) > 65536)
        {
            return Error.Validation("This table has too many items to save.");
        }

        order.BasketJson = keptJson;

        order.UpdatedByUserId = User.UserId;

        OpenOrder created = new OpenOrder
        {
            Id = input.NewId,
            BranchId = order.BranchId,
            Label = newLabel,
            BasketJson = movedJson
        };

        created.UpdatedByUserId = User.UserId;

        Db.OpenOrders.Add(created);

        try
        {
            await Db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            Db.ChangeTracker.Clear();

            OpenOrder? current = await Db.OpenOrders.FirstOrDefaultAsync((OpenOrder o) => o.Id == id, ct);

            return current == null ? Error.NotFound("Table not found.") : Result.Success(new OpenOrderSplitOutcome(ToDto(current), null, true));
        }
        catch (DbUpdateException)
        {
            Db.ChangeTracker.Clear();

            return Error.Conflict("That table already exists.");
        }

        return Result.Success(new OpenOrderSplitOutcome(ToDto(order), ToDto(created), false));
    }

    /// <summary>
    /// Skips the prune when this business pruned less than an hour ago. The time is recorded before
    /// deleting, so other calls in the same hour skip it. ExecuteDeleteAsync issues one DELETE and
    /// bypasses the change tracker.
    /// </summary>
    private async Task PruneAsync(CancellationToken ct)
    {
        Guid business = Db.CurrentBusinessId;

        DateTimeOffset now = DateTimeOffset.UtcNow;

        if (LastPrune.TryGetValue(business, out DateTimeOffset at) && now - at < PruneEvery)
        {
            return;
        }

        LastPrune[business] = now;

        DateTimeOffset cutoff = now - ClosedKeep;

        await (from o in Db.OpenOrders
               where o.ClosedAtUtc != null && o.ClosedAtUtc < cutoff
               select o).ExecuteDeleteAsync(ct);
    }

    private Result<OpenOrderSaved> Saved(OpenOrder o, bool stale)
    {
        return Result.Success(new OpenOrderSaved(ToDto(o), stale));
    }

    /// <summary>
    /// Reads the xmin shadow property of the tracked entry and widens it to long; this is the value
    /// clients send back as Version.
    /// </summary>
    private long VersionOf(OpenOrder o)
    {
        return Db.Entry(o).Property<uint>("xmin").CurrentValue;
    }

    /// <summary>
    /// Clone gives a basket element that no longer depends on the parsed JsonDocument. UpdatedAt
    /// falls back to CreatedAt, and claim fields are shown only while the claim is live, so expired
    /// claims appear unclaimed.
    /// </summary>
    private OpenOrderDto ToDto(OpenOrder o)
    {
        Guid id = o.Id;

        Guid? branchId = o.BranchId;

        string? label = o.Label;

        JsonElement basket = JsonDocument.Parse(o.BasketJson).RootElement.Clone();

        Guid createdBy = o.CreatedByUserId;

        Guid? updatedBy = o.UpdatedByUserId;

        DateTimeOffset createdAt = o.CreatedAtUtc;

        DateTimeOffset? dateTimeOffset = o.UpdatedAtUtc;

        DateTimeOffset updatedAt = (dateTimeOffset.HasValue ? dateTimeOffset.GetValueOrDefault() : o.CreatedAtUtc);

        long version = VersionOf(o);

        DateTimeOffset? closedAt = o.ClosedAtUtc;

        Guid? sale = o.SalesInvoiceId;

        Guid? claimedBy;

        if (!LiveClaim(o, DateTimeOffset.UtcNow))
        {
            claimedBy = null;
        }
        else
        {
            claimedBy = o.BillingClaimedByUserId;
        }

        DateTimeOffset? claimedUntil;

        if (!LiveClaim(o, DateTimeOffset.UtcNow))
        {
            claimedUntil = null;
        }
        else
        {
            claimedUntil = o.BillingClaimedUntilUtc;
        }

        return new OpenOrderDto(id, branchId, label, basket, createdBy, updatedBy, createdAt, updatedAt, version, closedAt, sale, claimedBy, claimedUntil);
    }
}
