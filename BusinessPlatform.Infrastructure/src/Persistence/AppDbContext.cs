using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Assets;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Jewellery;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Media;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Packs;
using BusinessPlatform.Domain.Parameters;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Domain.Storage;
using BusinessPlatform.Domain.Support;
using BusinessPlatform.Domain.Demo;
using BusinessPlatform.Domain.Planning;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence;

public partial class AppDbContext : DbContext
{
    private readonly ITenantContext _tenant;

    // Named filter keys -- used by IgnoreQueryFilters. They are the names
    // the query filters are registered under in SetTenantFilter /
    // SetTenantSoftFilter.
    public const string TenantFilter = "Tenant";
    public const string SoftDeleteFilter = "SoftDelete";
    /// <summary>
    /// Must equal the name the HrBranch filter is registered under, since IgnoreQueryFilters
    /// matches filters by name.
    /// </summary>
    public const string HrBranchFilter = "HrBranch";
    // Per-entity named filters: Employee's read filter extends the base
    // Tenant/SoftDelete filter with the finer-grained HrBranch one. The
    // EmployeesForDocuments lookup set ignores SoftDelete and HrBranch but
    // keeps Tenant.

    /// <summary>Stock movements whose settlement is deferred to the end of the
    /// unit of work. Cleared by <see cref="ResetUnitOfWorkState"/>, so it never
    /// outlives the unit of work.</summary>
    public List<PendingStockSettlement> PendingStockSettlements { get; } = new();

    /// <summary>Ordered, named steps that MUST run -- and pass -- before the
    /// unit of work commits (registered via <see cref="OnBeforeCommit"/>).
    /// A failing step throws, so the commit is rolled back. Per-context state
    /// (like PendingStockSettlements), so each scoped unit of work starts
    /// empty -- nothing leaks into a later commit.</summary>
    private readonly List<(string Key, Func<CancellationToken, Task<Application.Common.Result>> Step)> _beforeCommitSteps = new();

    /// <summary>
    /// The tenant context is held, not read, here; its BusinessId is read each time a filter is
    /// evaluated.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options, ITenantContext tenant)
        : base(options)
    {
        _tenant = tenant;
    }

    /// <summary>Read by the HasQueryFilter lambdas -- NOT captured at filter
    /// construction time. The model, and the filters in it, are built once
    /// and cached; routing the tenant id through this property of the
    /// context instance keeps the query shape stable while the value
    /// re-resolves per instance/request at runtime.</summary>
    public Guid CurrentBusinessId => _tenant.BusinessId;

    /// <summary>The one account exempt from the cash-floor guard during the
    /// current unit of work, or null. Cleared by
    /// <see cref="ResetUnitOfWorkState"/>.</summary>
    public Guid? CashFloorExemptAccountId { get; set; }

    /// <summary>Branch-cashier employee scope. When set, the Employee lookup
    /// filter narrows to this branch; null for unscoped callers.</summary>
    public Guid? HrBranchScope { get; set; }

    /// <summary>The caller's user id, used alongside <see cref="HrBranchScope"/>
    /// by the Employee lookup filter. Null for non-user callers.</summary>
    public Guid? HrScopeUserId { get; set; }

    public DbSet<Business> Businesses => Set<Business>();
    public DbSet<BusinessMember> BusinessMembers => Set<BusinessMember>();
    public DbSet<BusinessSetting> BusinessSettings => Set<BusinessSetting>();
    /// <summary>Per-(user, business) UI preferences.</summary>
    public DbSet<UserPreference> UserPreferences => Set<UserPreference>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<PlanFeature> PlanFeatures => Set<PlanFeature>();
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<SubscriptionPayment> SubscriptionPayments => Set<SubscriptionPayment>();
    public DbSet<PlatformSetting> PlatformSettings => Set<PlatformSetting>();
    public DbSet<PlatformCost> PlatformCosts => Set<PlatformCost>();
    public DbSet<Coupon> Coupons => Set<Coupon>();
    public DbSet<CouponRedemption> CouponRedemptions => Set<CouponRedemption>();
    public DbSet<Affiliate> Affiliates => Set<Affiliate>();
    public DbSet<AffiliateReferral> AffiliateReferrals => Set<AffiliateReferral>();
    public DbSet<AffiliateCommission> AffiliateCommissions => Set<AffiliateCommission>();
    public DbSet<AffiliatePayout> AffiliatePayouts => Set<AffiliatePayout>();
    public DbSet<AffiliateClickDaily> AffiliateClicksDaily => Set<AffiliateClickDaily>();
    public DbSet<ConversionEventLog> ConversionEvents => Set<ConversionEventLog>();
    public DbSet<TutorialVideo> TutorialVideos => Set<TutorialVideo>();
    public DbSet<BlogPost> BlogPosts => Set<BlogPost>();
    public DbSet<CustomerReview> CustomerReviews => Set<CustomerReview>();
    public DbSet<LearningProgress> LearningProgress => Set<LearningProgress>();
    public DbSet<EmailDelivery> EmailDeliveries => Set<EmailDelivery>();
    public DbSet<MarketingIdentity> MarketingIdentities => Set<MarketingIdentity>();
    public DbSet<ConversionDelivery> ConversionDeliveries => Set<ConversionDelivery>();
    public DbSet<MarketingAttribution> MarketingAttributions => Set<MarketingAttribution>();
    public DbSet<ClientActivityDay> ClientActivityDays => Set<ClientActivityDay>();
    public DbSet<UserLastActive> UserLastActive => Set<UserLastActive>();
    public DbSet<CheckoutAttempt> CheckoutAttempts => Set<CheckoutAttempt>();
    public DbSet<SmsLog> SmsLogs => Set<SmsLog>();
    public DbSet<EmailLog> EmailLogs => Set<EmailLog>();
    public DbSet<AdCampaignSpend> AdCampaignSpends => Set<AdCampaignSpend>();
    public DbSet<SignupLead> SignupLeads => Set<SignupLead>();
    public DbSet<ErrorLog> ErrorLogs => Set<ErrorLog>();
    public DbSet<IpBan> IpBans => Set<IpBan>();
    public DbSet<AccountProfile> AccountProfiles => Set<AccountProfile>();
    public DbSet<EmailVerificationToken> EmailVerificationTokens => Set<EmailVerificationToken>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<CounterShift> CounterShifts => Set<CounterShift>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<TaxCode> TaxCodes => Set<TaxCode>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductUnit> ProductUnits => Set<ProductUnit>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<ComboComponent> ComboComponents => Set<ComboComponent>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<PriceListItem> PriceListItems => Set<PriceListItem>();
    public DbSet<Medicine> Medicines => Set<Medicine>();
    public DbSet<CourierConsignment> CourierConsignments => Set<CourierConsignment>();
    public DbSet<CourierImportBatch> CourierImportBatches => Set<CourierImportBatch>();
    public DbSet<CourierAccount> CourierAccounts => Set<CourierAccount>();
    public DbSet<Party> Parties => Set<Party>();
    public DbSet<PartyItemRate> PartyItemRates => Set<PartyItemRate>();
    public DbSet<RewardPointsLedger> RewardPointsLedger => Set<RewardPointsLedger>();
    public DbSet<PartyWaiver> PartyWaivers => Set<PartyWaiver>();
    public DbSet<PartyWaiverAllocation> PartyWaiverAllocations => Set<PartyWaiverAllocation>();
    public DbSet<StockBalance> StockBalances => Set<StockBalance>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockAdjustmentLine> StockAdjustmentLines => Set<StockAdjustmentLine>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StockTransferLine> StockTransferLines => Set<StockTransferLine>();
    public DbSet<StockShortfall> StockShortfalls => Set<StockShortfall>();
    public DbSet<ProductionBatch> ProductionBatches => Set<ProductionBatch>();
    public DbSet<ProductionBatchLine> ProductionBatchLines => Set<ProductionBatchLine>();
    public DbSet<ProductionBatchOutput> ProductionBatchOutputs => Set<ProductionBatchOutput>();
    public DbSet<ConsignmentLot> ConsignmentLots => Set<ConsignmentLot>();
    public DbSet<ConsignmentLotLine> ConsignmentLotLines => Set<ConsignmentLotLine>();
    public DbSet<ConsignmentSettlement> ConsignmentSettlements => Set<ConsignmentSettlement>();
    public DbSet<ConsignmentSettlementCharge> ConsignmentSettlementCharges => Set<ConsignmentSettlementCharge>();
    public DbSet<ConsignmentSettlementAdvance> ConsignmentSettlementAdvances => Set<ConsignmentSettlementAdvance>();
    public DbSet<ConsignmentAdvance> ConsignmentAdvances => Set<ConsignmentAdvance>();
    public DbSet<BusinessPlatform.Domain.Storage.StorageLot> StorageLots => Set<BusinessPlatform.Domain.Storage.StorageLot>();
    public DbSet<BusinessPlatform.Domain.Storage.StorageRelease> StorageReleases => Set<BusinessPlatform.Domain.Storage.StorageRelease>();
    public DbSet<BusinessPlatform.Domain.Packs.CustomerPack> CustomerPacks => Set<BusinessPlatform.Domain.Packs.CustomerPack>();
    public DbSet<BusinessPlatform.Domain.Packs.PackRedemption> PackRedemptions => Set<BusinessPlatform.Domain.Packs.PackRedemption>();
    public DbSet<Quotation> Quotations => Set<Quotation>();
    public DbSet<QuotationLine> QuotationLines => Set<QuotationLine>();
    public DbSet<QuotationCharge> QuotationCharges => Set<QuotationCharge>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceLine> SalesInvoiceLines => Set<SalesInvoiceLine>();
    public DbSet<SalesReturn> SalesReturns => Set<SalesReturn>();
    public DbSet<SalesReturnLine> SalesReturnLines => Set<SalesReturnLine>();
    public DbSet<WarrantyRecord> WarrantyRecords => Set<WarrantyRecord>();
    public DbSet<WarrantyClaim> WarrantyClaims => Set<WarrantyClaim>();
    public DbSet<GoldRate> GoldRates => Set<GoldRate>();
    public DbSet<GoldRateChange> GoldRateChanges => Set<GoldRateChange>();
    /// <summary>A unique serial/IMEI of a product unit.</summary>
    public DbSet<ProductSerial> ProductSerials => Set<ProductSerial>();
    public DbSet<StorefrontOrder> StorefrontOrders => Set<StorefrontOrder>();
    public DbSet<StorefrontOrderLine> StorefrontOrderLines => Set<StorefrontOrderLine>();
    public DbSet<SalesChannel> SalesChannels => Set<SalesChannel>();
    public DbSet<SalesCoupon> SalesCoupons => Set<SalesCoupon>();
    public DbSet<OpenOrder> OpenOrders => Set<OpenOrder>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
    public DbSet<PurchaseReturnLine> PurchaseReturnLines => Set<PurchaseReturnLine>();
    public DbSet<FinancialAccount> FinancialAccounts => Set<FinancialAccount>();
    public DbSet<CashCount> CashCounts => Set<CashCount>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PaymentAllocation> PaymentAllocations => Set<PaymentAllocation>();
    public DbSet<FiscalYear> FiscalYears => Set<FiscalYear>();
    public DbSet<VatPayment> VatPayments => Set<VatPayment>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<OwnerEquityEntry> OwnerEquityEntries => Set<OwnerEquityEntry>();
    public DbSet<Loan> Loans => Set<Loan>();
    public DbSet<LoanInstallment> LoanInstallments => Set<LoanInstallment>();
    public DbSet<LoanRepayment> LoanRepayments => Set<LoanRepayment>();
    public DbSet<FixedAsset> FixedAssets => Set<FixedAsset>();
    public DbSet<CashbookCategory> CashbookCategories => Set<CashbookCategory>();
    public DbSet<CashbookEntry> CashbookEntries => Set<CashbookEntry>();
    public DbSet<RecurringExpense> RecurringExpenses => Set<RecurringExpense>();
    public DbSet<ServiceProvider> ServiceProviders => Set<ServiceProvider>();
    public DbSet<ServiceJob> ServiceJobs => Set<ServiceJob>();
    public DbSet<JobDisbursement> JobDisbursements => Set<JobDisbursement>();
    public DbSet<LetterOfCredit> LettersOfCredit => Set<LetterOfCredit>();
    public DbSet<LetterOfCreditStep> LetterOfCreditSteps => Set<LetterOfCreditStep>();
    public DbSet<ServiceConsumable> ServiceConsumables => Set<ServiceConsumable>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<AppointmentLine> AppointmentLines => Set<AppointmentLine>();
    public DbSet<CommissionPayout> CommissionPayouts => Set<CommissionPayout>();
    public DbSet<CommissionReversal> CommissionReversals => Set<CommissionReversal>();
    public DbSet<ReferrerCommissionRule> ReferrerCommissionRules => Set<ReferrerCommissionRule>();
    public DbSet<BookableResource> BookableResources => Set<BookableResource>();
    public DbSet<Booking> Bookings => Set<Booking>();
    public DbSet<AgentTransaction> AgentTransactions => Set<AgentTransaction>();
    public DbSet<RecurringInvoice> RecurringInvoices => Set<RecurringInvoice>();
    /// <summary>Parties including soft-deleted ones, still tenant-scoped. Used by document numbering so a freed prefix value stays reserved. Every other read filters IsDeleted via the global query filter.</summary>
    public IQueryable<Party> PartiesForDocuments => Parties.IgnoreQueryFilters([SoftDeleteFilter]);

    public DbSet<Employee> Employees => Set<Employee>();

    /// <summary>Employees including soft-deleted ones and those outside the
    /// branch scope, still tenant-scoped (mirrors PartiesForDocuments).</summary>
    public IQueryable<Employee> EmployeesForDocuments =>
        Employees.IgnoreQueryFilters(EmployeeLookupFilters);

    public DbSet<SalaryComponent> SalaryComponents => Set<SalaryComponent>();
    public DbSet<SalesTarget> SalesTargets => Set<SalesTarget>();
    public DbSet<VanTrip> VanTrips => Set<VanTrip>();
    public DbSet<ProfitTarget> ProfitTargets => Set<ProfitTarget>();
    public DbSet<EmployeePayAdjustment> EmployeePayAdjustments => Set<EmployeePayAdjustment>();
    public DbSet<WorkEntry> WorkEntries => Set<WorkEntry>();
    public DbSet<PayrollRun> PayrollRuns => Set<PayrollRun>();
    public DbSet<Payslip> Payslips => Set<Payslip>();
    public DbSet<PayslipLine> PayslipLines => Set<PayslipLine>();
    public DbSet<Attendance> Attendances => Set<Attendance>();
    public DbSet<LeaveRequest> LeaveRequests => Set<LeaveRequest>();
    public DbSet<NotificationTemplate> NotificationTemplates => Set<NotificationTemplate>();
    public DbSet<NotificationLog> NotificationLogs => Set<NotificationLog>();
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<CampaignRecipient> CampaignRecipients => Set<CampaignRecipient>();
    public DbSet<UserNotification> UserNotifications => Set<UserNotification>();
    public DbSet<AnnouncementBroadcast> AnnouncementBroadcasts => Set<AnnouncementBroadcast>();
    public DbSet<UserPushSubscription> PushSubscriptions => Set<UserPushSubscription>();
    public DbSet<UserExpoPushToken> ExpoPushTokens => Set<UserExpoPushToken>();
    /// <summary>A desktop device registered as a notification recipient.</summary>
    public DbSet<UserDesktopDevice> DesktopDevices => Set<UserDesktopDevice>();
    public DbSet<CustomReminder> CustomReminders => Set<CustomReminder>();
    public DbSet<DueReminderRule> DueReminderRules => Set<DueReminderRule>();
    public DbSet<PartyReminderState> PartyReminderStates => Set<PartyReminderState>();
    public DbSet<InstantSmsRule> InstantSmsRules => Set<InstantSmsRule>();
    public DbSet<InstantSmsMessage> InstantSmsMessages => Set<InstantSmsMessage>();
    public DbSet<SmsWallet> SmsWallets => Set<SmsWallet>();
    public DbSet<SmsCreditEntry> SmsCreditEntries => Set<SmsCreditEntry>();
    public DbSet<SmsTopUpOrder> SmsTopUpOrders => Set<SmsTopUpOrder>();
    public DbSet<OtpChallenge> OtpChallenges => Set<OtpChallenge>();
    public DbSet<OutreachMessage> OutreachMessages => Set<OutreachMessage>();
    public DbSet<OutreachCampaign> OutreachCampaigns => Set<OutreachCampaign>();
    public DbSet<PlatformCampaignRecipient> PlatformCampaignRecipients => Set<PlatformCampaignRecipient>();
    public DbSet<MediaAsset> MediaAssets => Set<MediaAsset>();
    public DbSet<Lookup> Lookups => Set<Lookup>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();
    public DbSet<ApprovalRequest> ApprovalRequests => Set<ApprovalRequest>();
    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
    public DbSet<IdempotencyRecord> IdempotencyRecords => Set<IdempotencyRecord>();
    public DbSet<ImpersonationSession> ImpersonationSessions => Set<ImpersonationSession>();
    public DbSet<DemoSession> DemoSessions => Set<DemoSession>();
    public DbSet<DesktopLicense> DesktopLicenses => Set<DesktopLicense>();
    public DbSet<DesktopActivation> DesktopActivations => Set<DesktopActivation>();
    public DbSet<DesktopManagedBusiness> DesktopManagedBusinesses => Set<DesktopManagedBusiness>();
    public DbSet<SyncDeviceStatus> SyncDeviceStatuses => Set<SyncDeviceStatus>();
    public DbSet<DesktopLinkBackup> DesktopLinkBackups => Set<DesktopLinkBackup>();
    /// <summary>Server-side execution receipts for desktop uploads.</summary>
    public DbSet<DesktopSyncReceipt> DesktopSyncReceipts => Set<DesktopSyncReceipt>();
    public DbSet<DesktopChangeLogEntry> DesktopChangeLog => Set<DesktopChangeLogEntry>();
    public DbSet<DesktopLicensePayment> DesktopLicensePayments => Set<DesktopLicensePayment>();
    public DbSet<GoogleDriveLink> GoogleDriveLinks => Set<GoogleDriveLink>();

    /// <summary>The hardware product catalog.</summary>
    public DbSet<HardwareProduct> HardwareProducts => Set<HardwareProduct>();
    /// <summary>A package deal in the hardware catalog. The header only; its
    /// composition lives in <see cref="HardwareBundleItem"/>.</summary>
    public DbSet<HardwareBundle> HardwareBundles => Set<HardwareBundle>();
    /// <summary>One component line of a <see cref="HardwareBundle"/>.</summary>
    public DbSet<HardwareBundleItem> HardwareBundleItems => Set<HardwareBundleItem>();
    /// <summary>A published desktop release.</summary>
    public DbSet<DesktopRelease> DesktopReleases => Set<DesktopRelease>();
    /// <summary>A client's hardware-shop order.</summary>
    public DbSet<HardwareOrder> HardwareOrders => Set<HardwareOrder>();
    /// <summary>One priced line of a <see cref="HardwareOrder"/>.</summary>
    public DbSet<HardwareOrderLine> HardwareOrderLines => Set<HardwareOrderLine>();
    /// <summary>Hardware stock ledger.</summary>
    public DbSet<HardwareStockMovement> HardwareStockMovements => Set<HardwareStockMovement>();
    /// <summary>A client's hardware warranty.</summary>
    public DbSet<HardwareWarranty> HardwareWarranties => Set<HardwareWarranty>();
    /// <summary>A hardware warranty claim.</summary>
    public DbSet<HardwareWarrantyClaim> HardwareWarrantyClaims => Set<HardwareWarrantyClaim>();

    // ---------------------------------------------------------------
    // In-process before-commit steps (see OnBeforeCommit). Reset by
    // ResetUnitOfWorkState().
    // ---------------------------------------------------------------
    /// <summary>True when at least one before-commit step is registered.</summary>
    public bool HasBeforeCommit => _beforeCommitSteps.Count > 0;

    /// <summary>Registers a named step that must pass before the unit of work
    /// commits; a key already registered this unit of work is ignored.</summary>
    public void OnBeforeCommit(string key, Func<CancellationToken, Task<Application.Common.Result>> step)
    {
        // Duplicate keys are dropped rather than replaced: the first step registered under a key
        // wins, so several code paths can request the same check and it still runs once per unit
        // of work.
        if (_beforeCommitSteps.Any(s => s.Key == key))
            return;
        _beforeCommitSteps.Add((key, step));
    }

    public async Task RunBeforeCommitAsync(CancellationToken ct)
    {
        // With nothing registered this returns without allocating the snapshot array, the common
        // case for most units of work.
        if (_beforeCommitSteps.Count == 0)
            return;

        // Snapshot BEFORE clearing -- the steps must not be able to
        // register further hooks that then fire a second time.
        var steps = _beforeCommitSteps.ToArray();
        // The step list is cleared in finally, so a failing step does not leave the remaining
        // steps queued for a retry within the same context; the caller must register them again.
        try
        {
            // Steps run one at a time in registration order, each awaited before the next, so a
            // later step can rely on work done by an earlier one. The first failure stops the loop
            // and later steps never run.
            foreach (var (key, step) in steps)
            {
                var result = await step(ct);
                // A failed Result is turned into an exception so the caller's commit path aborts
                // and the transaction is rolled back; returning the Result here would let the
                // commit proceed.
                if (result.IsFailure)
                {
                    throw new InvalidOperationException(
                        $"The before-commit step '{key}' failed: {result.Error.Message}");
                }
            }
        }
        finally
        {
            _beforeCommitSteps.Clear();
        }
    }

    /// <summary>Clears the stock-reconcile queue, the before-commit steps and
    /// the cash-floor exemption, so none of them outlives a unit of
    /// work.</summary>
    public void ResetUnitOfWorkState()
    {
        // Each piece of per-unit-of-work state is reset here together; a new field of that kind
        // needs a matching line, or it carries into the next unit of work on a reused context.
        PendingStockSettlements.Clear();
        _beforeCommitSteps.Clear();
        // The exemption must end with the unit of work so a NEW unit of
        // work never inherits it.
        CashFloorExemptAccountId = null;
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // Applies to every decimal property unless a config overrides it: 18 digits with 4 after
        // the point, so the largest value is 99,999,999,999,999.9999.
        b.Properties<decimal>().HavePrecision(18, 4);
        // Every string column defaults to at most 256 characters; longer text needs an explicit
        // override in its ModelConfig.
        b.Properties<string>().HaveMaxLength(256);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Each domain's entity configuration lives in its own ModelConfig
        // class; OnModelCreating stays the single composition root.
        ModelConfig.TenancyModelConfig.Configure(modelBuilder);
        ModelConfig.SubscriptionsModelConfig.Configure(modelBuilder);
        ModelConfig.MarketingModelConfig.Configure(modelBuilder);
        ModelConfig.AccountsModelConfig.Configure(modelBuilder);
        ModelConfig.CatalogModelConfig.Configure(modelBuilder);
        ModelConfig.CourierModelConfig.Configure(modelBuilder);
        ModelConfig.PartiesModelConfig.Configure(modelBuilder);
        ModelConfig.InventoryModelConfig.Configure(modelBuilder);
        ModelConfig.SalesModelConfig.Configure(modelBuilder);
        ModelConfig.ConsignmentModelConfig.Configure(modelBuilder);
        ModelConfig.ForeignCurrencyModelConfig.Configure(modelBuilder);
        ModelConfig.StorageModelConfig.Configure(modelBuilder);
        ModelConfig.PacksModelConfig.Configure(modelBuilder);
        ModelConfig.JewelleryModelConfig.Configure(modelBuilder);
        ModelConfig.ServicesModelConfig.Configure(modelBuilder);
        ModelConfig.BookingModelConfig.Configure(modelBuilder);
        ModelConfig.AgentModelConfig.Configure(modelBuilder);
        ModelConfig.BillingModelConfig.Configure(modelBuilder);
        ModelConfig.PurchasesModelConfig.Configure(modelBuilder);
        ModelConfig.PaymentsModelConfig.Configure(modelBuilder);
        ModelConfig.AccountingModelConfig.Configure(modelBuilder);
        ModelConfig.CapitalAssetsModelConfig.Configure(modelBuilder);
        ModelConfig.OperationsModelConfig.Configure(modelBuilder);
        ModelConfig.HrModelConfig.Configure(modelBuilder);
        ModelConfig.NotificationsModelConfig.Configure(modelBuilder);
        ModelConfig.MessagingModelConfig.Configure(modelBuilder);
        ModelConfig.MediaModelConfig.Configure(modelBuilder);
        ModelConfig.ParametersModelConfig.Configure(modelBuilder);
        ModelConfig.AuditModelConfig.Configure(modelBuilder);
        ModelConfig.SyncModelConfig.Configure(modelBuilder);
        ModelConfig.BranchesModelConfig.Configure(modelBuilder);
        ModelConfig.IdempotencyModelConfig.Configure(modelBuilder);
        ModelConfig.DesktopModelConfig.Configure(modelBuilder);
        ModelConfig.HardwareModelConfig.Configure(modelBuilder);
        ModelConfig.BackupModelConfig.Configure(modelBuilder);

        // Restrict, not Cascade, by default on every FK -- applied first so
        // CascadeConfig can then enable cascading selectively.
        foreach (var fk in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
        {
            // Every foreign key is forced to Restrict after all domain configs run, which
            // overrides any cascade those configs set. Only CascadeConfig, applied next, can turn
            // cascading back on, so a cascade declared in a domain ModelConfig has no effect.
            fk.DeleteBehavior = DeleteBehavior.Restrict;
        }

        // Must stay after the Restrict loop; moved earlier, its cascades would be reset to
        // Restrict.
        ModelConfig.CascadeConfig.Configure(modelBuilder);
        // Filters are applied after all entity types are registered, since ApplyGlobalFilters only
        // sees entity types already in the model.
        ApplyGlobalFilters(modelBuilder);
        // Branch-cashier filter (runs after ApplyGlobalFilters so the HrBranch
        // stage chains additively onto the Tenant + SoftDelete baseline).
        ApplyHrBranchFilters(modelBuilder);

        // Every Guid primary key named Id is application-generated, so none
        // of these should ever take a database-generated value -- turn it
        // off explicitly.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Only the first key property is checked, so a composite key whose first column is a
            // Guid named Id is also switched to Never.
            var pk = entityType.FindPrimaryKey()?.Properties.FirstOrDefault();
            // Keys not named Id, or not Guid, keep whatever value generation their configuration
            // or convention gives them.
            if (pk is { Name: "Id" } && pk.ClrType == typeof(Guid))
            {
                // With Never, EF Core sends the key value already set on the entity; an entity
                // added with Guid.Empty is inserted with that value rather than getting a
                // generated one.
                pk.ValueGenerated = ValueGenerated.Never;
            }
        }
    }

    private void ApplyGlobalFilters(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clr = entityType.ClrType;
            // Types without ITenantEntity get no filter at all, so queries over them see every
            // business's rows and any deleted ones.
            if (!typeof(ITenantEntity).IsAssignableFrom(clr)) continue;

            // Soft-deletable tenant types get two named filters; the rest get only the tenant
            // filter, so ignoring SoftDeleteFilter on them has no effect.
            if (typeof(ISoftDelete).IsAssignableFrom(clr))
                TenantSoftFilterMethod.MakeGenericMethod(clr).Invoke(this, [modelBuilder]);
            else
                TenantFilterMethod.MakeGenericMethod(clr).Invoke(this, [modelBuilder]);
        }
    }

    // The named filters EmployeesForDocuments ignores: soft delete and the
    // branch scope; the tenant filter stays in force.
    private static readonly string[] EmployeeLookupFilters = [SoftDeleteFilter, HrBranchFilter];

    // Generic filter methods that ApplyGlobalFilters closes over each
    // tenant entity type by reflection.
    private static readonly System.Reflection.MethodInfo TenantFilterMethod =
        typeof(AppDbContext).GetMethod(nameof(SetTenantFilter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    /// <summary>
    /// Both lookups use NonPublic | Instance to match the private instance methods; making either
    /// one static or public would make GetMethod return null and fail when the type initializes.
    /// </summary>
    private static readonly System.Reflection.MethodInfo TenantSoftFilterMethod =
        typeof(AppDbContext).GetMethod(nameof(SetTenantSoftFilter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    /// <summary>
    /// The lambda reads CurrentBusinessId through this context instance, so EF Core evaluates it
    /// per query against the current context rather than baking in the value seen while the model
    /// was built.
    /// </summary>
    private void SetTenantFilter<T>(ModelBuilder mb) where T : class, ITenantEntity =>
        mb.Entity<T>().HasQueryFilter(TenantFilter, e => e.BusinessId == CurrentBusinessId);

    private void SetTenantSoftFilter<T>(ModelBuilder mb) where T : class, ITenantEntity, ISoftDelete
    {
        // Registered under the same TenantFilter name as in SetTenantFilter, so
        // IgnoreQueryFilters([TenantFilter]) removes tenant scoping the same way for both kinds of
        // entity.
        mb.Entity<T>().HasQueryFilter(TenantFilter, e => e.BusinessId == CurrentBusinessId);
        // A separately named filter, so IgnoreQueryFilters can drop the
        // soft-delete filter while keeping the tenant filter.
        mb.Entity<T>().HasQueryFilter(SoftDeleteFilter, e => !e.IsDeleted);
    }

    /// <summary>
    /// The branch-cashier stage on Employee, named <see cref="HrBranchFilter"/>: with a branch
    /// scope set, only that branch's employees and the caller's own employee row are visible;
    /// without one it lets every row through. Both values are read per query, like the tenant.
    /// </summary>
    private void ApplyHrBranchFilters(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Employee>().HasQueryFilter(HrBranchFilter, e =>
            HrBranchScope == null || e.BranchId == HrBranchScope
            || (HrScopeUserId != null && e.AegisUserId == HrScopeUserId));
}
