using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Clears a business's data, FK-safe: tenant rows are deleted child-first in an order derived from the model's
/// foreign keys (so it stays correct as tables are added), inside one transaction, with the uploaded media of the
/// cleared rows queued for purge.
/// </summary>
public sealed partial class BusinessDataWipeService
{
    private readonly AppDbContext _db;
    private readonly IStoragePurgeQueue _purgeQueue;
    private readonly IBusinessProvisioningService _provisioning;
    private readonly ICacheService _cache;
    private readonly IBusinessService _businesses;
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user;
    private readonly ILogger<BusinessDataWipeService> _log;

    public BusinessDataWipeService(
        AppDbContext db,
        IStoragePurgeQueue purgeQueue,
        IBusinessProvisioningService provisioning,
        ICacheService cache,
        IBusinessService businesses,
        BusinessPlatform.Domain.Common.ICurrentUser user,
        ILogger<BusinessDataWipeService> log)
    { _db = db; _purgeQueue = purgeQueue; _provisioning = provisioning; _cache = cache; _businesses = businesses; _user = user; _log = log; }

    /// <summary>
    /// Transaction rows - created by use. The catalogue, parties, people, money accounts, chart, settings and members survive
    /// a transactions-only clear.
    /// </summary>
    private static readonly HashSet<Type> TransactionTypes =
    [
        // Sales
        typeof(Domain.Sales.Quotation), typeof(Domain.Sales.QuotationLine), typeof(Domain.Sales.QuotationCharge),
        typeof(Domain.Sales.SalesInvoice), typeof(Domain.Sales.SalesInvoiceLine),
        typeof(Domain.Sales.SalesReturn), typeof(Domain.Sales.SalesReturnLine),
        typeof(Domain.Sales.StorefrontOrder), typeof(Domain.Sales.StorefrontOrderLine),
        typeof(Domain.Courier.CourierConsignment), typeof(Domain.Courier.CourierImportBatch),
        typeof(Domain.Sales.WarrantyRecord), typeof(Domain.Sales.WarrantyClaim),
        typeof(Domain.Parties.PartyWaiver), typeof(Domain.Parties.PartyWaiverAllocation), typeof(Domain.Parties.RewardPointsLedger),

        // Purchases
        typeof(Domain.Purchases.PurchaseOrder), typeof(Domain.Purchases.PurchaseOrderLine),
        typeof(Domain.Purchases.Purchase), typeof(Domain.Purchases.PurchaseLine),
        typeof(Domain.Purchases.PurchaseReturn), typeof(Domain.Purchases.PurchaseReturnLine),
        typeof(Domain.Billing.RecurringInvoice),

        // Packs (prepaid balance packages) - sold or redeemed by use
        typeof(Domain.Packs.CustomerPack), typeof(Domain.Packs.PackRedemption),

        // Money ledgers (payments, settlement, counts, the shift-close record, the cash book)
        typeof(Domain.Payments.Payment), typeof(Domain.Payments.PaymentAllocation), typeof(Domain.Payments.CashCount),
        typeof(Domain.Branches.CounterShift),
        typeof(Domain.Operations.CashbookEntry),

        // Agent transactions, owner capital & equity, loans
        typeof(Domain.Agent.AgentTransaction),
        typeof(Domain.Capital.OwnerEquityEntry),
        typeof(Domain.Capital.Loan), typeof(Domain.Capital.LoanInstallment), typeof(Domain.Capital.LoanRepayment),

        // Assets
        typeof(Domain.Assets.FixedAsset),

        // Stock
        typeof(Domain.Inventory.StockBalance), typeof(Domain.Inventory.StockMovement),
        typeof(Domain.Inventory.StockAdjustment), typeof(Domain.Inventory.StockAdjustmentLine),
        typeof(Domain.Inventory.StockTransfer), typeof(Domain.Inventory.StockTransferLine),
        typeof(Domain.Inventory.ProductionBatch), typeof(Domain.Inventory.ProductionBatchLine), typeof(Domain.Inventory.ProductionBatchOutput),

        // Jobs & letters of credit
        typeof(Domain.Jobs.ServiceJob), typeof(Domain.Jobs.JobDisbursement),
        typeof(Domain.Purchases.LetterOfCredit), typeof(Domain.Purchases.LetterOfCreditStep),

        // Accounting - journals and lines; the chart of accounts (master data) stays
        typeof(Domain.Accounting.JournalEntry), typeof(Domain.Accounting.JournalLine),

        // Payroll: generated transactions only; employee/shift masters stay
        typeof(Domain.Hr.PayrollRun), typeof(Domain.Hr.Payslip), typeof(Domain.Hr.PayslipLine),
        typeof(Domain.Hr.Attendance), typeof(Domain.Hr.LeaveRequest), typeof(Domain.Hr.SalesTarget),
        typeof(Domain.Hr.EmployeePayAdjustment), typeof(Domain.Hr.WorkEntry),

        // Booking & salon appointments
        typeof(Domain.Booking.Booking),
        typeof(Domain.Services.Appointment), typeof(Domain.Services.AppointmentLine),
        typeof(Domain.Services.ServiceConsumable), typeof(Domain.Services.CommissionPayout), typeof(Domain.Services.CommissionReversal),

        // Notifications: keep templates and reminder rules (configuration), clear the outgoing message trail
        typeof(Domain.Notifications.NotificationLog), typeof(Domain.Notifications.Campaign),
        typeof(Domain.Notifications.CampaignRecipient), typeof(Domain.Notifications.UserNotification),
        typeof(Domain.Notifications.PartyReminderState),

        // Approvals
        typeof(Domain.Approvals.ApprovalRequest),

        // Recorded idempotent responses
        typeof(Domain.Common.IdempotencyRecord)
    ];

    /// <summary>
    /// Tenant rows an all-scope clear keeps: members, settings, configuration and stored files.
    /// </summary>
    private static readonly HashSet<Type> KeptByAllScope =
    [
        // Members
        typeof(Domain.Tenancy.BusinessMember),

        // Configuration, not transactions
        typeof(Domain.Tenancy.BusinessSetting), typeof(Domain.Tenancy.UserPreference),
        typeof(Domain.Courier.CourierAccount), typeof(Domain.Notifications.NotificationTemplate), typeof(Domain.Notifications.DueReminderRule),

        // Stored files
        typeof(Domain.Media.MediaAsset)
    ];

    /// <summary>
    /// The kinds of uploads a Transactions-only clear removes - the ones owned by transaction rows. The rest are catalogue/party/people
    /// imagery the catalogue keeps, which a blanket owner-type switch would wrongly delete.
    /// </summary>
    private static readonly string[] TransactionMediaOwnerTypes =
    [
        "SalesInvoice", "SalesReturn", "Quotation", "Purchase", "PurchaseOrder", "PurchaseReturn",
        "Payment", "StockAdjustment", "StockTransfer", "CashbookEntry", "Booking", "Appointment",
        "Payslip", "PayrollRun", "StorefrontOrder", "WarrantyRecord", "Expense"
    ];

    /// <summary>
    /// Every kind of upload an all-scope clear removes: the transaction images AND the catalogue pictures.
    /// Branding (the business logo, cover and banners) is not listed and so survives - wipe images of data, keep how the business looks.
    /// </summary>
    private static readonly string[] AllScopeMediaOwnerTypes =
    [
        .. TransactionMediaOwnerTypes,
        "Product", "Party", "Category", "Brand", "Employee", "Warehouse"
    ];

    /// <summary>
    /// The tables a clear of this scope empties, child-first: the transaction tables, or for an
    /// all-scope clear every tenant table but the kept ones.
    /// </summary>
    private IReadOnlyList<Type> PlanFor(BusinessDataScope scope) => TenantDeletionOrder()
        .Where(t => scope == BusinessDataScope.All ? !KeptByAllScope.Contains(t) : TransactionTypes.Contains(t))
        .ToList();

    private static string[] MediaOwnerTypesFor(BusinessDataScope scope)
        => scope == BusinessDataScope.All ? AllScopeMediaOwnerTypes : TransactionMediaOwnerTypes;

    /// <summary>
    /// Owner-only preview: a soft-deleted business reads as not found, and any caller other than
    /// the owner is refused before any count is run.
    /// </summary>
    public async Task<Result<BusinessDataWipePreviewDto>> PreviewAsync(
        Guid aegisUserId, Guid businessId, BusinessDataScope scope, CancellationToken ct)
    {
        var business = await FindAsync(businessId, ct);
        if (business is null)
            return Error.NotFound("Business not found.");
        if (business.OwnerUserId != aegisUserId)
            return Error.Forbidden("Only the business owner can preview this.");
        return await CountAsync(scope, ct, businessId);
    }

    /// <summary>
    /// Support path: no owner check here, so who may call it has to be settled by the caller.
    /// </summary>
    public Task<Result<BusinessDataWipePreviewDto>> PreviewAsOperatorAsync(
        Guid businessId, BusinessDataScope scope, CancellationToken ct)
        => CountAsync(scope, ct, businessId);

    private async Task<Result<BusinessDataWipePreviewDto>> CountAsync(
        BusinessDataScope scope, CancellationToken ct, Guid businessId)
    {
        // A scope cast from an out-of-range integer is turned away here, before a plan or any SQL
        // is built from it.
        if (!Enum.IsDefined(scope))
            return Error.Validation("Unknown data scope.");

        // The plan is materialised once so that each position i matches the Idx alias in the query
        // and the slot in counts.
        var plan = PlanFor(scope).ToList();
        var counts = new long[plan.Count];
        // An empty plan would join into empty SQL, so the query only runs when there is at least
        // one table.
        if (plan.Count > 0)
        {
            // One round trip: a count per planned table, keyed by its position in the plan.
            var sql = string.Join(" UNION ALL ", plan.Select((clr, i) =>
            {
                // Only types the model maps reach the plan, so the lookup is not expected to fail
                // here.
                var entityType = _db.Model.FindEntityType(clr)!;
                // The business id is sent as one parameter, {0}, that every branch shares; the
                // schema and table names come from the model. With three tables the query reads
                // SELECT 0 … UNION ALL SELECT 1 … UNION ALL SELECT 2 ….
                return $"SELECT {i} AS \"Idx\", count(*) AS \"Rows\" FROM \"{entityType.GetSchema() ?? "public"}\".\"{entityType.GetTableName()}\" WHERE \"BusinessId\" = {{0}}";
            }));
            foreach (var row in await _db.Database.SqlQueryRaw<TableCountRow>(sql, businessId).ToListAsync(ct))
                counts[row.Idx] = row.Rows;
        }

        var tables = new List<BusinessDataWipeTableDto>();
        for (var i = 0; i < plan.Count; i++)
        {
            // Tables with nothing to clear are left out, so the preview lists only what will
            // change.
            if (counts[i] > 0)
                tables.Add(new BusinessDataWipeTableDto(TableName(plan[i]), GroupOf(plan[i]), counts[i]));
        }

        // Audit rows are counted on their own, as they are not a planned type, and reported under
        // a fixed name.
        var activityRows = await _db.ActivityLogs.LongCountAsync(a => a.BusinessId == businessId, ct);
        if (activityRows > 0)
            tables.Add(new BusinessDataWipeTableDto("activity_logs", "Audit log", activityRows));

        var media = await MediaRowsAsync(businessId, ct);
        var deletedTypes = MediaOwnerTypesFor(scope);
        // A null owner type is matched as an empty string, which is in neither list, so untyped
        // files always count as kept.
        var mediaDeleted = media.Count(m => deletedTypes.Contains(m.OwnerType ?? ""));
        var mediaKept = media.Count - mediaDeleted;

        return Result.Success(new BusinessDataWipePreviewDto(
            scope, ScopeLabel(scope), tables, tables.Sum(t => t.Rows), mediaDeleted, mediaKept, KeptGroups(scope)));
    }

    public async Task<Result<BusinessDataWipeResultDto>> WipeAsync(
        Guid aegisUserId, Guid businessId, WipeBusinessDataInput input, CancellationToken ct)
    {
        var business = await FindAsync(businessId, ct);
        if (business is null)
            return Error.NotFound("Business not found.");
        if (business.OwnerUserId != aegisUserId)
            return Error.Forbidden("Only the business owner can wipe its data.");
        // false marks an owner-started clear for the transactional step.
        return await WipeCoreAsync(business, input, ct, false);
    }

    public async Task<Result<BusinessDataWipeResultDto>> WipeAsOperatorAsync(
        Guid businessId, WipeBusinessDataInput input, CancellationToken ct)
    {
        // Unlike FindAsync this does not exclude soft-deleted businesses, so support can clear a
        // deleted business too.
        var business = await _db.Businesses.IgnoreQueryFilters().FirstOrDefaultAsync(b => b.Id == businessId, ct);
        if (business is null)
            return Error.NotFound("Business not found.");
        return await WipeCoreAsync(business, input, ct, true);
    }

    private async Task<Result<BusinessDataWipeResultDto>> WipeCoreAsync(
        Business business, WipeBusinessDataInput input, CancellationToken ct, bool bySupport)
    {
        // This runs before the name check, so an unknown scope is reported even when the typed
        // name is also wrong.
        if (!Enum.IsDefined(input.Scope))
            return Error.Validation("Unknown data scope.");

        var businessId = business.Id;
        // The typed name is trimmed, but the case must match exactly, with an ordinal compare; a
        // null ConfirmName never matches.
        if (!string.Equals(input.ConfirmName?.Trim(), business.Name, StringComparison.Ordinal))
            return Error.Validation("The typed name does not match - type the exact business name to confirm.");

        var scope = input.Scope;
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? "Data cleared by the owner" : input.Reason.Trim();
        var plan = PlanFor(scope);
        var planSet = plan.ToHashSet();
        var mediaTypes = MediaOwnerTypesFor(scope);

        // The stored files, read now: the wipe empties these tables.
        var media = await MediaRowsAsync(businessId, ct);
        // Blob keys are taken before the transaction because the delete empties the rows that
        // record them. A row adds its stored object keys and each variant key.
        var keys = media.Where(m => mediaTypes.Contains(m.OwnerType ?? "")).SelectMany(KeysOf).ToList();

        // The retrying strategy may run the lambda again, so all the work inside it has to stay
        // inside the one transaction it opens.
        var strategy = _db.Database.CreateExecutionStrategy();
        // The epoch is captured before the retries start, so every attempt compares against the
        // same starting value.
        var epochBefore = business.ReplicaEpoch;
        var result = await strategy.ExecuteAsync(
            () => WipeInTransactionAsync(business, businessId, scope, reason, plan, planSet, keys, epochBefore, bySupport, ct));

        // Caches are cleared only after the commit, with CancellationToken.None, so a cancelled
        // request cannot leave stale tenant data cached.
        await _cache.RemoveAsync(TenantCacheKeys.Version(businessId), CancellationToken.None);
        // Only an all-scope clear changes what the owner's membership resolves to, so only that
        // scope drops the membership cache.
        if (scope == BusinessDataScope.All)
            await _businesses.InvalidateMembershipAsync(business.OwnerUserId, CancellationToken.None);

        _log.LogInformation("Cleared business {BusinessId} data (scope {Scope}, {Rows} rows): {Reason}",
            businessId, scope, result.RowsDeleted, reason);
        return Result.Success(result);
    }

    /// <summary>
    /// One attempt of the clear: unhook kept rows, delete the plan child-first, the audit trail and
    /// the cleared media rows, re-seed after an all-scope clear, raise the replica epoch and record
    /// the clear; the blob keys are queued only once the transaction has committed.
    /// </summary>
    private async Task<BusinessDataWipeResultDto> WipeInTransactionAsync(
        Business business, Guid businessId, BusinessDataScope scope, string reason,
        IReadOnlyList<Type> plan, HashSet<Type> planSet, List<string> keys, int epochBefore,
        bool bySupport, CancellationToken ct)
    {
        _db.ChangeTracker.Clear();
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        await DetachKeptReferencesAsync(planSet, businessId, ct);

        long rows = 0;
        var tablesCleared = 0;
        foreach (var clr in plan)
        {
            var n = await DeleteAsync(clr, businessId, ct);
            rows += n;
            if (n > 0) tablesCleared++;
        }
        rows += await _db.ActivityLogs.IgnoreQueryFilters().Where(a => a.BusinessId == businessId).ExecuteDeleteAsync(ct);
        var mediaTypes = MediaOwnerTypesFor(scope);
        await _db.Set<Domain.Media.MediaAsset>().IgnoreQueryFilters()
            .Where(m => m.BusinessId == businessId && mediaTypes.Contains(m.OwnerType ?? ""))
            .ExecuteDeleteAsync(ct);

        if (scope == BusinessDataScope.All)
            await _provisioning.ProvisionAsync(businessId, business.Type, ct);

        // Every attempt writes the same epoch, one past the value read before the retries.
        await _db.Businesses.IgnoreQueryFilters().Where(b => b.Id == businessId)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.ReplicaEpoch, epochBefore + 1), ct);

        _db.ActivityLogs.Add(new Domain.Audit.ActivityLog
        {
            BusinessId = businessId,
            AegisUserId = _user.UserId,
            Action = "Business.DataWipe",
            EntityType = nameof(Business),
            EntityId = businessId,
            DataJson = JsonSerializer.Serialize(new { scope = scope.ToString(), reason, rows, bySupport }),
            OccurredAtUtc = DateTimeOffset.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        if (keys.Count > 0)
            _purgeQueue.EnqueueKeys(keys, businessId, reason);
        return new BusinessDataWipeResultDto(scope, tablesCleared, rows, keys.Count, business.Name);
    }

    private static string ScopeLabel(BusinessDataScope scope)
        => scope == BusinessDataScope.All
            ? "All data - products, parties and setup included"
            : "Transactions only - products, parties and settings kept";

    private static IReadOnlyList<string> KeptGroups(BusinessDataScope scope)
    {
        if (scope == BusinessDataScope.All)
            return
            [
                "Business profile, members and settings",
                "Business logo and store images",
                "A fresh starter setup, as a new shop gets: chart of accounts, main branch and warehouse, cash drawer, walk-in customer"
            ];

        return
        [
            "Products, categories, brands, units, warehouses, price lists",
            "Parties (customers and suppliers) - their balances start again from zero",
            "Branches, counters, employees",
            "Chart of accounts, financial accounts, cashbook categories",
            "Business profile, members and settings",
            "Product, party and logo images"
        ];
    }
}
