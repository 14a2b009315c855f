/*
 * Registers the infrastructure layer in one extension method that runs once at startup with the
 * application configuration. It sets up tenant and user context per request, a distributed cache,
 * and a single pooled PostgreSQL data source that feeds AppDbContext and its chain of save-change
 * interceptors. It then registers the application services, most of them scoped to one request.
 * The SMS and email packages register their gateways first, and the unkeyed gateway descriptors
 * are then swapped for logging decorators, so those calls must stay in this order. Later sections
 * bind options from configuration sections, fall back to flat keys, and add named HTTP clients and
 * hosted background workers.
 */
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Assets;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Parameters;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.Import;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Jewellery;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Media;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Search;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Sync;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Packs;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Courier;
using BusinessPlatform.Infrastructure.GoogleDrive;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Npgsql;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure;

/// <summary>
/// Static holder for the extension method. Its only state is the interceptor array, which is built
/// once when the type is first used and reused for the life of the process.
/// </summary>
public static class DependencyInjection
{
    // Sync change-tracking interceptors: one shared set of instances added to every context.
    private static readonly IInterceptor[] SyncInterceptors =
    [
        new SyncSaveChangesInterceptor(),
        new SyncTransactionInterceptor(),
        new SyncUntransactedWriteInterceptor(),
    ];
    /// <summary>
    /// Returns the same collection so calls can be chained. The BP_REDIS and BP_CONNECTION
    /// environment variables are read only when the matching named connection string is absent from
    /// configuration.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        // Makes IHttpContextAccessor available to the scoped tenant and user types registered
        // next. AddHttpContextAccessor registers the accessor as a singleton.
        services.AddHttpContextAccessor();
        // Scoped, so each request scope gets its own tenant context. Everything resolved in that
        // scope, including the DbContext, shares that one instance.
        services.AddScoped<ITenantContext, HttpTenantContext>();
        services.AddScoped<BusinessPlatform.Domain.Common.ICurrentUser, HttpCurrentUser>();
        // Registered by concrete type only. Any consumer in the same scope receives the same
        // instance, so it works as per-request shared state.
        services.AddScoped<Persistence.BranchPostingState>();
        services.AddScoped<Persistence.Interceptors.AuditChangeSet>();
        // Must be scoped because it is resolved from the scope's provider inside the AddDbContext
        // callback below. Each context therefore gets the interceptor that belongs to its own
        // scope.
        services.AddScoped<AuditableEntitySaveChangesInterceptor>();
        // One instance shared by every scope.
        services.AddSingleton<CashFloorInterceptor>();

        // Redis when configured; process-local memory otherwise. Both register IDistributedCache.
        var redis = config.GetConnectionString("Redis") ?? Environment.GetEnvironmentVariable("BP_REDIS");
        // IsNullOrWhiteSpace treats a blank value as unset. A BP_REDIS that holds only spaces
        // therefore falls back to the in-memory cache and no connection is attempted.
        if (!string.IsNullOrWhiteSpace(redis))
        {
            // InstanceName is added in front of every cache key. A key "x" is stored as "bp:x",
            // which keeps these entries apart from other users of the same Redis server.
            services.AddStackExchangeRedisCache(o => { o.Configuration = redis; o.InstanceName = "bp:"; });
        }
        else
        {
            // The memory cache lives inside one process. When several app instances run, each
            // keeps its own entries, and removing a key in one does not affect the others.
            services.AddDistributedMemoryCache();
        }
        // Singleton over IDistributedCache. Both cache registrations above are singletons too, so
        // the lifetimes line up.
        services.AddSingleton<ICacheService, BusinessPlatform.Infrastructure.Services.DistributedCacheService>();

        // One pooled NpgsqlDataSource shared by every DbContext. Pool sizes, keepalive and idle lifetime
        // get defaults unless the connection string sets them.
        services.AddSingleton<NpgsqlDataSource>(_ =>
        {
            // The factory runs lazily when the data source is first resolved. A missing or
            // malformed connection string therefore shows up on first database use, not at
            // startup.
            var csb = new NpgsqlConnectionStringBuilder(config.GetConnectionString("Default") ?? Environment.GetEnvironmentVariable("BP_CONNECTION"));
            // ContainsKey checks whether the supplied string set the keyword, so defaults fill
            // only the keywords it leaves out. For example, a string containing "Maximum Pool
            // Size=50" keeps 50 and gains a minimum of 2, a 30-second keepalive and a 300-second
            // idle lifetime.
            if (!csb.ContainsKey("Minimum Pool Size")) csb.MinPoolSize = 2;
            if (!csb.ContainsKey("Maximum Pool Size")) csb.MaxPoolSize = 20;
            if (!csb.ContainsKey("Keepalive")) csb.KeepAlive = 30;
            // Connection Idle Lifetime is in seconds. Idle connections above the minimum pool size
            // become eligible to close after about five minutes.
            if (!csb.ContainsKey("Connection Idle Lifetime")) csb.ConnectionIdleLifetime = 300;
            // The builder is created from the edited string, so the defaults set above take effect
            // in the pool.
            var dsb = new NpgsqlDataSourceBuilder(csb.ConnectionString);
            // EnableDynamicJson lets Npgsql map arbitrary CLR types to json and jsonb columns
            // using System.Text.Json.
            dsb.EnableDynamicJson();
            // The built data source owns the connection pool. As a container singleton, it is
            // disposed when the root provider shuts down.
            return dsb.Build();
        });

        // The lambda is static, so it captures nothing from this method and gets everything
        // through sp; the static SyncInterceptors field is still reachable. With this overload, EF
        // Core runs the callback for each scope using that scope's provider.
        services.AddDbContext<AppDbContext>(static (sp, options) =>
        {
            // Pooled data source (see above); migrations live in this assembly.
            options.UseNpgsql(sp.GetRequiredService<NpgsqlDataSource>(), npg =>
            {
                // Migrations are looked up in the assembly that declares AppDbContext.
                npg.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName);
                // Allows up to 5 retries with at most 3 seconds between attempts; null keeps the
                // provider's default list of transient errors. With a retrying strategy, EF Core
                // throws if code opens its own transaction outside the execution strategy.
                npg.EnableRetryOnFailure(5, TimeSpan.FromSeconds(3), null);
                // SingleQuery loads collection includes in one SQL statement using joins, not one
                // query per collection.
                npg.UseQuerySplittingBehavior(QuerySplittingBehavior.SingleQuery);
            });
            // Only in Development, these two warnings become exceptions. First, Skip or Take
            // without OrderBy then fail at once there, while other environments keep them as
            // logged warnings.
            if (sp.GetRequiredService<IHostEnvironment>().IsDevelopment())
            {
                options.ConfigureWarnings(w => w.Throw(
                    CoreEventId.FirstWithoutOrderByAndFilterWarning,
                    CoreEventId.RowLimitingOperationWithoutOrderByWarning));
            }
            // EF Core calls interceptors in the order they are added. Audit runs first, then the
            // cash floor check, then the three sync interceptors, and the stock settlement guard
            // runs last.
            options.AddInterceptors(sp.GetRequiredService<AuditableEntitySaveChangesInterceptor>());
            options.AddInterceptors(sp.GetRequiredService<CashFloorInterceptor>());
            // The same three instances from the static array go to every context, across all
            // scopes and threads.
            options.AddInterceptors(SyncInterceptors);
            // Unlike the sync set, a new guard instance is created each time the options callback
            // runs.
            options.AddInterceptors(new StockSettlementGuardInterceptor());
        });

        // Scoped services get one instance per request scope. Any of them that resolves
        // AppDbContext receives that scope's context.
        services.AddScoped<INumberingService, NumberingService>();
        services.AddScoped<IBranchAccess, Services.BranchAccess>();
        services.AddScoped<IBranchService, BranchService>();
        services.AddScoped<ICounterService, CounterService>();
        services.AddScoped<IManualPayMethodStore, ManualPayMethodStore>();
        services.AddScoped<IJournalService, JournalService>();
        services.AddScoped<IInventoryService, InventoryService>();
        services.AddScoped<IBusinessProvisioningService, BusinessProvisioningService>();
        services.AddScoped<IStoragePurgeQueue, StoragePurgeQueue>();
        services.AddScoped<ICapitalService, CapitalService>();
        services.AddScoped<IFixedAssetService, FixedAssetService>();
        services.AddScoped<IBusinessService, BusinessService>();
        // Registered by concrete type only, so callers must request BusinessDataWipeService
        // itself.
        services.AddScoped<BusinessDataWipeService>();
        services.AddScoped<ICatalogService, CatalogService>();
        services.AddScoped<IMedicineCatalogService, MedicineCatalogService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ISyncService, SyncService>();
        services.AddScoped<IComboService, ComboService>();
        services.AddScoped<IBarcodeService, BarcodeService>();
        services.AddScoped<IPartyService, PartyService>();
        services.AddScoped<ICashCountService, CashCountService>();
        services.AddScoped<ICashMatchService, CashMatchService>();
        // Singleton among scoped services. It lives for the whole process, so it must not hold
        // onto scoped dependencies.
        services.AddSingleton<IPublicLinkTokens, PublicLinkTokens>();
        services.AddScoped<IInvoiceLinkSource, LocalInvoiceLinkSource>();
        services.AddScoped<IPublicService, PublicService>();
        services.AddScoped<IStoreAdminService, StoreAdminService>();
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<CreditLimitScope>();
        services.AddScoped<ISalesChannelService, SalesChannelService>();
        services.AddScoped<ISalesCouponService, SalesCouponService>();
        services.AddScoped<IOpenOrderService, OpenOrderService>();
        services.AddScoped<ISalesReturnService, SalesReturnService>();
        services.AddScoped<ISalesExchangeService, SalesExchangeService>();
        services.AddScoped<IPurchaseService, PurchaseService>();
        services.AddScoped<IPurchaseReturnService, PurchaseReturnService>();
        services.AddScoped<IInventoryAdjustmentService, InventoryAdjustmentService>();
        services.AddScoped<IStockExpiryService, StockExpiryService>();
        services.AddScoped<ISerialRegisterService, SerialRegisterService>();
        services.AddScoped<IPlatformCostService, PlatformCostService>();
        services.AddScoped<IStockShortfallService, StockShortfallService>();
        services.AddScoped<PaymentService>();
        // Forwarding registration: the interface resolves the scoped concrete instance. Injecting
        // PaymentService or IPaymentService in one scope gives the same object, not two.
        services.AddScoped<IPaymentService>(sp => sp.GetRequiredService<PaymentService>());
        services.AddScoped<ILetterOfCreditService, LetterOfCreditService>();
        services.AddScoped<IExpenseService, ExpenseService>();
        services.AddScoped<IRecurringExpenseService, RecurringExpenseService>();
        services.AddScoped<IAccountService, AccountService>();
        services.AddScoped<IVatService, VatService>();
        services.AddScoped<IReportService, ReportService>();
        services.AddScoped<IPartyOverviewService, PartyOverviewService>();
        services.AddScoped<IProfitPlanService, ProfitPlanService>();
        services.AddScoped<IDashboardService, DashboardService>();
        services.AddScoped<ILotBoardService, LotBoardService>();
        services.AddScoped<ISearchService, SearchService>();
        services.AddScoped<IImportService, ImportService>();
        services.AddScoped<ICourierImportService, CourierImportService>();
        // CourierSecrets is a process-wide singleton.
        services.AddSingleton<CourierSecrets>();
        // Named client with a 15-second timeout. Consumers get it from IHttpClientFactory by the
        // CourierHttp.ClientName name.
        services.AddHttpClient(CourierHttp.ClientName, c => c.Timeout = TimeSpan.FromSeconds(15));
        services.AddScoped<ICourierDispatchService, CourierDispatchService>();
        services.AddScoped<IFCommerceAnalyticsService, FCommerceAnalyticsService>();
        services.AddScoped<IStockTransferService, StockTransferService>();
        services.AddScoped<IProductionService, ProductionService>();
        services.AddScoped<IJobService, JobService>();
        services.AddScoped<IQuotationService, QuotationService>();
        services.AddScoped<IConsignmentService, ConsignmentService>();
        services.AddScoped<IStorageService, ColdStorageService>();
        services.AddScoped<IServiceProviderService, ServiceProviderService>();
        services.AddScoped<IAppointmentService, AppointmentService>();
        services.AddScoped<IBookingService, BookingService>();
        services.AddScoped<IAgentService, AgentService>();
        services.AddScoped<IRecurringBillingService, RecurringBillingService>();
        services.AddScoped<IPackService, PackService>();
        services.AddScoped<IEmployeeService, EmployeeService>();
        services.AddScoped<IHrDossierService, HrDossierService>();
        services.AddScoped<IAttendanceService, AttendanceService>();
        services.AddScoped<ILeaveService, LeaveService>();
        services.AddScoped<IEmployeePayService, EmployeePayService>();
        services.AddScoped<IWorkEntryService, WorkEntryService>();
        services.AddScoped<IPayrollService, PayrollService>();
        services.AddScoped<ISalesTargetService, SalesTargetService>();
        services.AddScoped<IVanTripService, VanTripService>();
        services.AddScoped<IWarrantyClaimService, WarrantyClaimService>();
        services.AddScoped<IJewelleryService, JewelleryService>();
        services.AddScoped<FallbackNotificationSender>();
        // SmsNotificationSender is registered twice, once per interface. A scope that resolves
        // both INotificationSender and ISmsRelay gets two separate instances.
        services.AddScoped<INotificationSender, SmsNotificationSender>();
        services.AddScoped<ISmsRelay, SmsNotificationSender>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IDueReminderService, DueReminderService>();
        services.AddScoped<IInstantSmsService, InstantSmsService>();
        services.AddScoped<IInstantSmsSite, CloudInstantSmsSite>();
        services.AddScoped<ICampaignService, CampaignService>();

        // Must run before the decorating step below, which looks for the unkeyed ISmsSender
        // descriptor this call adds.
        BusinessPlatform.Sms.DependencyInjection.AddBusinessPlatformSms(services, config, "Sms");
        services.AddScoped<ISmsLogService, SmsLogService>();
        // The unkeyed ISmsSender is wrapped so every send is logged.
        Microsoft.Extensions.DependencyInjection.ServiceDescriptor gateway = services.Single(d => d.ServiceType == typeof(BusinessPlatform.Sms.ISmsSender) && !d.IsKeyedService);
        // Single throws unless exactly one unkeyed ISmsSender descriptor exists; keyed
        // registrations are skipped. After removal, the old descriptor is used only as a recipe,
        // so resolving ISmsSender always returns the decorator.
        services.Remove(gateway);
        services.Add(new ServiceDescriptor(typeof(BusinessPlatform.Sms.ISmsSender),
            sp =>
            {
                // Rebuilds the inner sender the way the removed descriptor would have: a factory
                // first, then a fixed instance, and otherwise the implementation type, built by
                // ActivatorUtilities with constructor arguments from sp.
                var inner = gateway.ImplementationFactory is { } f ? (BusinessPlatform.Sms.ISmsSender)f(sp)
                    : gateway.ImplementationInstance as BusinessPlatform.Sms.ISmsSender
                        ?? (BusinessPlatform.Sms.ISmsSender)ActivatorUtilities.CreateInstance(sp, gateway.ImplementationType!);
                // The decorator receives IServiceScopeFactory and a logger, which are both
                // singletons. That keeps it valid under whatever lifetime the original descriptor
                // had, and that lifetime is reused.
                return new LoggingSmsSender(inner, sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<LoggingSmsSender>>());
            },
            gateway.Lifetime));
        services.AddScoped<ISmsCreditService, SmsCreditService>();
        services.AddScoped<ISmsTopUpService, SmsTopUpService>();
        services.AddScoped<ISmsAdminService, SmsAdminService>();
        services.AddScoped<IMessagingQueueService, MessagingQueueService>();
        services.AddScoped<IAccountOtpService, AccountOtpService>();
        services.AddScoped<IInboxService, InboxService>();
        services.AddScoped<IReminderService, ReminderService>();
        // Push delivery: web push and Expo.
        services.Configure<PushOptions>(config.GetSection("Push"));
        // Named client with default settings, including the default timeout.
        services.AddHttpClient("WebPushSender");
        services.AddScoped<WebPushSender>();
        // Relative request URIs resolve against Push:ExpoBaseUrl when it is set, and against the
        // built-in default otherwise.
        services.AddHttpClient("ExpoPushSender", c => c.BaseAddress = new Uri(config["Push:ExpoBaseUrl"] ?? "https://exp.host/"));
        services.AddScoped<IExpoPushSender, ExpoPushSender>();
        // Registered last of the push types. It is the implementation callers get when they
        // resolve IPushSender.
        services.AddScoped<IPushSender, CompositePushSender>();

        // These two package calls must run before the email decoration below, because it searches
        // for the descriptor they add.
        BusinessPlatform.Storage.DependencyInjection.AddBusinessPlatformStorage(services, config, "Storage");
        BusinessPlatform.Email.DependencyInjection.AddBusinessPlatformEmail(services, config, "Email");

        // The unkeyed IEmailSender is wrapped so every send is logged.
        Microsoft.Extensions.DependencyInjection.ServiceDescriptor mailer = services.Single(d => d.ServiceType == typeof(BusinessPlatform.Email.IEmailSender) && !d.IsKeyedService);
        // As with SMS, Single needs exactly one unkeyed IEmailSender. Keyed email senders stay
        // registered and are not wrapped.
        services.Remove(mailer);
        services.Add(new ServiceDescriptor(typeof(BusinessPlatform.Email.IEmailSender),
            sp =>
            {
                // Same three-way rebuild as the SMS sender: factory, then instance, then activated
                // implementation type.
                var inner = mailer.ImplementationFactory is { } f ? (BusinessPlatform.Email.IEmailSender)f(sp)
                    : mailer.ImplementationInstance as BusinessPlatform.Email.IEmailSender
                        ?? (BusinessPlatform.Email.IEmailSender)ActivatorUtilities.CreateInstance(sp, mailer.ImplementationType!);
                // The wrapper is registered with mailer.Lifetime, so the lifetime that
                // IEmailSender consumers see does not change.
                return new LoggingEmailSender(inner, sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<LoggingEmailSender>>());
            },
            mailer.Lifetime));
        services.AddScoped<IMediaService, MediaService>();
        services.AddScoped<ILookupService, LookupService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IUserPreferenceService, UserPreferenceService>();

        // SaaS subscriptions and entitlements.
        services.AddScoped<IPlanService, PlanService>();
        // Subscription and entitlement services are scoped like the rest, so one request shares a
        // single instance of each.
        services.AddScoped<ISubscriptionService, SubscriptionService>();
        services.AddScoped<IEntitlementService, EntitlementService>();
        services.AddScoped<ISubscriptionPaymentService, SubscriptionPaymentService>();
        services.AddScoped<ICouponService, CouponService>();
        services.AddScoped<IAffiliateService, AffiliateService>();
        services.AddScoped<IPlatformSettingsService, PlatformSettingsService>();
        services.AddScoped<ILifetimeAgreementService, LifetimeAgreementService>();
        services.AddScoped<IPlatformAdminService, PlatformAdminService>();
        services.AddScoped<IPlatformInsightsService, PlatformInsightsService>();
        services.AddScoped<IAccountMailer, AccountMailer>();
        services.AddScoped<PlatformOutreachService>();
        // Forwarding registration again: the interface and the concrete type give the same scoped
        // instance.
        services.AddScoped<IPlatformOutreachService>(sp => sp.GetRequiredService<PlatformOutreachService>());
        services.AddScoped<ITutorialVideoService, TutorialVideoService>();
        services.AddScoped<IBlogService, BlogService>();
        services.AddScoped<ICustomerReviewService, CustomerReviewService>();
        services.AddScoped<ISignupLeadService, SignupLeadService>();
        services.AddScoped<ICheckoutAttemptService, CheckoutAttemptService>();
        services.AddScoped<ILearningService, LearningService>();
        services.AddScoped<IMessagingStatsService, MessagingStatsService>();
        services.AddScoped<IOutreachDispatcher, OutreachDispatcher>();
        // CampaignOptions binds from the "Campaigns" section and is read when options are first
        // accessed.
        services.Configure<CampaignOptions>(config.GetSection("Campaigns"));
        services.AddScoped<PlatformCampaignService>();
        services.AddScoped<IPlatformCampaignService>(sp => sp.GetRequiredService<PlatformCampaignService>());
        services.AddScoped<IPlatformCampaignDispatcher, PlatformCampaignDispatcher>();

        // Marketing conversion destinations (Meta, GA4, server forwarder, TikTok), tracking settings and ad campaigns.
        services.Configure<MetaMarketingOptions>(config.GetSection("Marketing:Meta"));
        // PostConfigure runs after every Configure call, so section values win and the flat keys
        // fill only blank fields. For example, an empty Marketing:Meta:PixelId with META_PIXEL_ID
        // set ends up using META_PIXEL_ID.
        services.PostConfigure<MetaMarketingOptions>(o =>
        {
            if (string.IsNullOrWhiteSpace(o.PixelId)) o.PixelId = config["META_PIXEL_ID"];
            if (string.IsNullOrWhiteSpace(o.AccessToken)) o.AccessToken = config["META_CAPI_ACCESS_TOKEN"];
            if (string.IsNullOrWhiteSpace(o.TestEventCode)) o.TestEventCode = config["META_TEST_EVENT_CODE"];
        });
        // Named client with a 10-second timeout, resolved by the name "MetaConversionsClient".
        services.AddHttpClient("MetaConversionsClient", c => c.Timeout = TimeSpan.FromSeconds(10));
        // Four IConversionDestination registrations follow. IEnumerable<IConversionDestination>
        // yields all four in the order added, while resolving a single one gives the last,
        // TikTokEventsClient.
        services.AddScoped<IConversionDestination, MetaConversionsClient>();
        services.Configure<Ga4MarketingOptions>(config.GetSection("Marketing:Ga4"));
        // Same fallback pattern as Meta: GA4_MEASUREMENT_ID and GA4_API_SECRET are used only when
        // the Marketing:Ga4 values are blank.
        services.PostConfigure<Ga4MarketingOptions>(o =>
        {
            if (string.IsNullOrWhiteSpace(o.MeasurementId)) o.MeasurementId = config["GA4_MEASUREMENT_ID"];
            if (string.IsNullOrWhiteSpace(o.ApiSecret)) o.ApiSecret = config["GA4_API_SECRET"];
        });
        services.AddHttpClient("Ga4MeasurementClient", c => c.Timeout = TimeSpan.FromSeconds(10));
        services.AddScoped<IConversionDestination, Ga4MeasurementClient>();
        services.AddHttpClient("ServerForwarderClient", c => c.Timeout = TimeSpan.FromSeconds(10));
        services.AddScoped<IConversionDestination, ServerForwarderClient>();
        services.AddHttpClient("TikTokEventsClient", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(10);
            // Marketing:TikTok:BaseUrl overrides the base address; otherwise the built-in default
            // is used.
            c.BaseAddress = new Uri(config["Marketing:TikTok:BaseUrl"] ?? "https://business-api.tiktok.com/");
        });
        services.AddScoped<IConversionDestination, TikTokEventsClient>();
        services.AddSingleton<TrackingSettingsStore>();
        // Forwarding to the singleton store, so ITrackingSettings and TrackingSettingsStore are
        // one object for the process.
        services.AddSingleton<ITrackingSettings>(sp => sp.GetRequiredService<TrackingSettingsStore>());
        // Hosted services start with the host and stop when it shuts down.
        services.AddHostedService<TrackingSettingsRefresher>();
        services.AddScoped<ITrackingAdminService, TrackingAdminService>();
        // Named client with a 30-second timeout, longer than the 10 seconds used by the conversion
        // clients.
        services.AddHttpClient("AdCampaignService", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddScoped<IAdCampaignService, AdCampaignService>();
        // Started by the host at startup like the refresher above. Being a singleton, it needs its
        // own scope to use any scoped service.
        services.AddHostedService<AdSpendSyncWorker>();
        services.AddScoped<IConversionTracker, ConversionTracker>();
        services.AddScoped<IFunnelEventRecorder, FunnelEventRecorder>();
        services.AddScoped<IAccountRecordSummary, AccountRecordSummary>();
        services.AddScoped<IAccountProfileService, AccountProfileService>();
        services.AddScoped<IEmailVerificationService, EmailVerificationService>();

        // Desktop licensing.
        services.Configure<DesktopLicensingOptions>(config.GetSection("DesktopLicensing"));
        // Singleton signer shared process-wide. Its options come from the DesktopLicensing section
        // bound just above.
        services.AddSingleton<DesktopLicenseSigner>();
        services.AddSingleton<IEditionInfo, CloudEdition>();
        services.AddScoped<ICloudTeamBridge, LocalOnlyTeamBridge>();
        services.AddScoped<DesktopLicenseService>();
        // Forwarding registration: both names resolve to the same scoped DesktopLicenseService.
        services.AddScoped<IDesktopLicenseService>(sp => sp.GetRequiredService<DesktopLicenseService>());
        services.AddScoped<IDesktopLicenseSalesService, DesktopLicenseSalesService>();

        services.AddScoped<IHardwareService, HardwareService>();

        services.AddScoped<BusinessSnapshotService>();

        // Google Drive backup.
        services.AddSingleton<GoogleDriveOptions>(_ => GoogleDriveOptions.From(config));
        // The Drive secrets, wake signal and client are all singletons, so one instance of each
        // serves every request.
        services.AddSingleton<DriveSecrets>();
        services.AddSingleton<DriveBackupWake>();
        services.AddSingleton<GoogleDriveClient>();
        // Five-minute timeout for long transfers. With AllowAutoRedirect off, 3xx responses come
        // back to the caller instead of being followed automatically.
        services.AddHttpClient(GoogleDriveClient.HttpClientName, c => c.Timeout = TimeSpan.FromMinutes(5))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddScoped<GoogleDriveBackupService>();
        services.AddScoped<DesktopChangeFeedService>();
        services.AddSingleton<ChangeSignals>();
        // The factory returns the registered singleton, so the hosted instance is the same
        // ChangeSignals that other services inject. AddHostedService<ChangeSignals>() would build
        // a separate one.
        services.AddHostedService(sp => sp.GetRequiredService<ChangeSignals>());
        services.AddScoped<DesktopSyncReceiverService>();
        services.AddScoped<DesktopInvoiceLinkService>();
        // Returns the collection so the host setup can keep chaining calls.
        return services;
    }
}
