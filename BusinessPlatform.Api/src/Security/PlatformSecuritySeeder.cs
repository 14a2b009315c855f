/*
 * Seeds the Aegis security data for the business module when the host starts, and holds the table
 * that maps backend routes to permissions. StartAsync passes the instance SeedAsync to
 * ClusterLock.RunAsync. That method opens a scope, counts grant rows, runs the static seed and
 * evicts the permission cache when the count changed. The static seed runs in a fixed order:
 * module, permissions, SuperAdmin grants, seed-role grants, a StoreKeeper revoke, one-time
 * backfills for newly added permissions, menu rows and the starter policy. AttachRouteRulesAsync
 * separately applies RouteRules and RetiredRouteRules to catalogued route rows and links the
 * starter policy to the sales-return route. RuledRouteKeys and RulePermission expose the same
 * table as lookups.
 */
using System.Linq.Expressions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Infrastructure.Persistence;
using Aegis.Security.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Registered as an IHostedService, so its work happens inside StartAsync. The host awaits the task
/// StartAsync returns.
/// </summary>
public sealed class PlatformSecuritySeeder : IHostedService
{
    /// <summary>
    /// Holds a scope factory rather than a context. The hosted service outlives any single request,
    /// so each seed run opens its own scope to resolve the scoped AegisDbContext and the
    /// IPermissionEvaluator.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Npgsql data source, passed only to ClusterLock.RunAsync. The seeding queries themselves go
    /// through the EF context, not through this data source.
    /// </summary>
    private readonly Npgsql.NpgsqlDataSource _db;
    /// <summary>
    /// Used only by the catch in SeedAsync to report a failed run.
    /// </summary>
    private readonly ILogger<PlatformSecuritySeeder> _log;

    /// <summary>
    /// SeedStarterPoliciesAsync and AttachRouteRulesAsync find the policy by this name and nothing
    /// else. If the value changes, existing databases get a second policy row under the new name on
    /// the next start, and the old row stays where it is.
    /// </summary>
    private const string NightRefundPolicyName = "block-night-refunds";

    /// <summary>
    /// Only stores its dependencies. No database work happens until StartAsync.
    /// </summary>
    public PlatformSecuritySeeder(IServiceScopeFactory scopes, Npgsql.NpgsqlDataSource db, ILogger<PlatformSecuritySeeder> log)
    {
        _scopes = scopes;
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Seeding runs only through ClusterLock.RunAsync. That call receives the data source, this
    /// class's name as a string, and the instance SeedAsync(CancellationToken) overload as its
    /// callback, together with the host's token.
    /// </summary>
    public Task StartAsync(CancellationToken ct) => ClusterLock.RunAsync(_db, nameof(PlatformSecuritySeeder), SeedAsync, ct);

    /// <summary>
    /// Wraps the static seed with scope handling, cache eviction and error logging. Anything thrown
    /// inside the try is caught and logged: the scope, either count, the seed itself, the eviction,
    /// or cancellation through ct. None of it propagates out of this method.
    /// </summary>
    private async Task SeedAsync(CancellationToken ct)
    {
        try
        {
            // The scope is disposed when the try block ends, and the context with it. That happens
            // after the cache eviction, so the evaluator is used while the scope is still alive.
            using var scope = _scopes.CreateScope();
            // One context serves the whole run. Entities the static seed loads or adds stay
            // tracked in it until the scope is disposed.
            var db = scope.ServiceProvider.GetRequiredService<AegisDbContext>();
            // If this seed commits a grant change, evict the permission cache; if it commits
            // nothing, the cache is left untouched.
            var beforeSeed = await db.RolePermissions.LongCountAsync(ct) + await db.UserPermissions.LongCountAsync(ct);
            // Each step inside saves its own changes as it goes. If the run fails partway, the
            // steps already saved stay committed, and a later start redoes only what is still
            // missing.
            await SeedAsync(db, ct);
            // Read after every step has saved, so the totals reflect committed rows. Example: 120
            // rows before, then 3 grants added and 1 revoked gives 122, which differs from 120, so
            // the cache is evicted.
            var afterSeed = await db.RolePermissions.LongCountAsync(ct) + await db.UserPermissions.LongCountAsync(ct);
            // The comparison uses the summed totals of the role-grant and user-grant tables, not
            // the individual rows.
            if (afterSeed != beforeSeed)
                await scope.ServiceProvider.GetRequiredService<IPermissionEvaluator>().InvalidateAllAsync(ct);
        }
        catch (Exception ex)
        {
            // Logged at error level and swallowed. Whatever the run committed before the failure
            // stays in place, and the cache is not evicted for it.
            _log.LogError(ex, "Platform security seeding failed.");
        }
    }

    /// <summary>
    /// Nothing to stop. The seed finishes inside StartAsync, and no background work is left
    /// running.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Later steps depend on rows that earlier steps have already saved. Grants and backfills need
    /// the permissions saved at the first permission save, backfills also need the seed roles'
    /// grants in place, and menus look their permission up by name in the database.
    /// </summary>
    private static async Task SeedAsync(AegisDbContext db, CancellationToken ct)
    {
        // One timestamp for the whole run, so every CreatedAt and GrantedAt written in this run
        // carries the same value.
        var now = DateTimeOffset.UtcNow;

        // The module is matched by Name "business" alone. An existing row's display name, icon and
        // order are never changed by this method.
        var module = await db.Modules.FirstOrDefaultAsync(m => m.Name == "business", ct);
        if (module is null)
        {
            // Order 20 and IsSystem false are set only when the row is first created.
            module = new AegisModule
            {
                Id = Guid.NewGuid(), Name = "business", DisplayName = "Business Platform",
                Description = "POS, inventory, accounting, parties and reports.",
                Icon = "briefcase", Order = 20, IsSystem = false,
            };
            db.Modules.Add(module);
            // Saved at once so the module row is committed before the permissions below point at
            // module.Id through ModuleId.
            await db.SaveChangesAsync(ct);
        }

        // A snapshot of every permission name already in the database. The ordinal comparer makes
        // "cost.view" and "Cost.View" two different names.
        var existingNames = new HashSet<string>(
            await db.Permissions.Select(p => p.Name).ToListAsync(ct),
            StringComparer.Ordinal);

        // A permission that does not exist yet is backfilled below onto the roles and users
        // that already hold the permissions implying it.
        var costViewIsNew = !existingNames.Contains("Cost.View");
        // All of these flags must be read before the loop below, because that loop adds every
        // missing name to existingNames. If they were checked afterwards, every flag would be
        // false and none of the backfills would run.
        var paymentCancelIsNew = !existingNames.Contains("Payment.Cancel");
        var chequeBounceIsNew = !existingNames.Contains("Payment.Cheque.Bounce");
        var cashReconcileIsNew = !existingNames.Contains("Cash.Reconcile");
        var purchaseLcIsNew = !existingNames.Contains("Purchase.LC");
        var agentSettingsIsNew = !existingNames.Contains("Agent.Settings");
        var expenseCancelIsNew = !existingNames.Contains("Expense.Cancel");
        // Sales.CreditOverride is backfilled last of all, after the warranty and jewellery steps,
        // from Settings.Manage or Approval.Decide.
        var creditOverrideIsNew = !existingNames.Contains("Sales.CreditOverride");
        var warrantyClaimIsNew = !existingNames.Contains("Warranty.Claim");
        var warrantyReplaceIsNew = !existingNames.Contains("Warranty.Replace");
        // The jewellery flags are kept separately because Making and OldGold backfill from
        // Jewellery.Rate, and Jewellery.Rate may itself be new in the same run.
        var jewelleryRateIsNew = !existingNames.Contains("Jewellery.Rate");
        var jewelleryMakingIsNew = !existingNames.Contains("Jewellery.Making");
        var jewelleryOldGoldIsNew = !existingNames.Contains("Jewellery.OldGold");
        // Inserts the permissions that are not yet in the database. Only each entry's name is read
        // here.
        foreach (var (name, group) in PlatformPermissions.All)
        {
            // HashSet.Add returns false for a name that is already present. That also stops a name
            // listed twice in PlatformPermissions.All from being inserted twice.
            if (existingNames.Add(name))
            {
                // A new permission uses its name as DisplayName and belongs to the business
                // module. Permissions that already exist are not touched by this loop, so display
                // edits made on them stay.
                db.Permissions.Add(new AegisPermission
                {
                    Id = Guid.NewGuid(), Name = name, DisplayName = name,
                    Description = "Business Platform permission.", ModuleId = module.Id,
                    IsSystem = false, CreatedAt = now,
                });
            }
        }
        // Commits the new permissions so the dictionary below, GrantAsync and the backfill queries
        // can all see them.
        await db.SaveChangesAsync(ct);

        // Reloads every permission, including those of other modules, keyed by exact name.
        // ToDictionary throws if two rows share a Name; the outer catch then logs the failure, and
        // nothing after this point runs.
        var perms = (await db.Permissions.ToListAsync(ct)).ToDictionary(p => p.Name, StringComparer.Ordinal);

        // Compares NormalizedName with "SUPERADMIN". If no such role exists, this step is skipped
        // without creating one.
        var superAdmin = await db.Roles.FirstOrDefaultAsync(r => r.NormalizedName == "SuperAdmin".ToUpperInvariant(), ct);
        // On every start, SuperAdmin is topped up with every name in PlatformPermissions.All.
        // GrantAsync skips what the role already holds, so repeated starts add nothing.
        if (superAdmin is not null)
            await GrantAsync(db, superAdmin.Id, PlatformPermissions.All.Select(p => p.Permission), perms, now, ct);

        // Seed roles: created when missing, then topped up. Re-grant only adds, so an admin's
        // extra grants survive.
        foreach (var spec in PlatformRoles.All)
        {
            // Matched on NormalizedName, the upper-invariant form of spec.Name. The role is stored
            // in that same form when it is created below.
            var role = await db.Roles.FirstOrDefaultAsync(r => r.NormalizedName == spec.Name.ToUpperInvariant(), ct);
            if (role is null)
            {
                // The new role's NormalizedName is spec.Name.ToUpperInvariant(). This is the value
                // the lookup above and the persona list in BackfillAsync compare against.
                role = new AegisRole
                {
                    Id = Guid.NewGuid(), Name = spec.Name, NormalizedName = spec.Name.ToUpperInvariant(),
                    DisplayName = spec.Display, Description = spec.Description, IsSystem = false, CreatedAt = now,
                };
                db.Roles.Add(role);
                // Saved before granting, so the role row exists when GrantAsync queries and
                // inserts grants against role.Id.
                await db.SaveChangesAsync(ct);
            }
            // Tops the role up with spec.Permissions. Names missing from perms are skipped inside
            // GrantAsync rather than failing.
            await GrantAsync(db, role.Id, spec.Permissions, perms, now, ct);
        }

        // StoreKeeper does not hold letters of credit.
        await RevokeAsync(db, "StoreKeeper", new[] { "Purchase.LC" }, perms, ct);

        // Each backfill runs only in the start that first inserted its permission. On later starts
        // the flag is false, so if an admin removes the backfilled grant from a role, it is not
        // given back.
        if (costViewIsNew)
            await BackfillCostViewAsync(db, perms, now, ct);

        // Example: a role created by an admin that holds Payment.List receives Payment.Cancel
        // here. The seed roles are left out, because they got their own grants from their specs in
        // the loop above.
        if (paymentCancelIsNew)
            await BackfillAsync(db, perms, now, "Payment.Cancel", new[] { "Payment.List" }, ct);

        // Runs after Payment.Cancel's own backfill. When both permissions are new in the same
        // start, the roles and users that have just received Payment.Cancel also receive
        // Payment.Cheque.Bounce.
        if (chequeBounceIsNew)
            await BackfillAsync(db, perms, now, "Payment.Cheque.Bounce", new[] { "Payment.Cancel" }, ct);

        // Any role or user that can record a payment (Payment.Create) also gets Cash.Reconcile.
        if (cashReconcileIsNew)
            await BackfillAsync(db, perms, now, "Cash.Reconcile", new[] { "Payment.Create" }, ct);

        // The StoreKeeper revoke has already run above. BackfillAsync skips roles whose normalized
        // name matches a seed role, so this step grants Purchase.LC to StoreKeeper only if
        // StoreKeeper is not in PlatformRoles.All and holds Purchase.Create.
        if (purchaseLcIsNew)
            await BackfillAsync(db, perms, now, "Purchase.LC", new[] { "Purchase.Create" }, ct);

        // Holders of Settings.Manage get Agent.Settings. In the route table below, Agent.Settings
        // takes over PUT api/agent/settings, and the Agent.Manage link on that route is listed in
        // RetiredRouteRules.
        if (agentSettingsIsNew)
            await BackfillAsync(db, perms, now, "Agent.Settings", new[] { "Settings.Manage" }, ct);

        // Backfilled from Payment.Cancel, after that permission's own backfill above. When both
        // are new, the freshly granted cancellers are counted too.
        if (expenseCancelIsNew)
            await BackfillAsync(db, perms, now, "Expense.Cancel", new[] { "Payment.Cancel" }, ct);

        // Must run before the Making and OldGold backfills below, because both of them list
        // Jewellery.Rate as an implying permission.
        if (jewelleryRateIsNew)
            await BackfillAsync(db, perms, now, "Jewellery.Rate", new[] { "Settings.Manage" }, ct);

        // Either implying permission is enough. A holder of Jewellery.Rate, or a holder of
        // Settings.Manage, gets Jewellery.Making.
        if (jewelleryMakingIsNew)
            await BackfillAsync(db, perms, now, "Jewellery.Making", new[] { "Jewellery.Rate", "Settings.Manage" }, ct);

        // Same pair as Making: Jewellery.Rate or Settings.Manage leads to Jewellery.OldGold.
        if (jewelleryOldGoldIsNew)
            await BackfillAsync(db, perms, now, "Jewellery.OldGold", new[] { "Jewellery.Rate", "Settings.Manage" }, ct);

        // Anyone who may sell (Sales.Create) gets Warranty.Claim.
        if (warrantyClaimIsNew)
            await BackfillAsync(db, perms, now, "Warranty.Claim", new[] { "Sales.Create" }, ct);

        // Either Purchase.Create or Inventory.Adjust leads to Warranty.Replace, which covers the
        // replace, vendor-reject and undo routes below.
        if (warrantyReplaceIsNew)
            await BackfillAsync(db, perms, now, "Warranty.Replace", new[] { "Purchase.Create", "Inventory.Adjust" }, ct);

        // Settings.Manage or Approval.Decide leads to Sales.CreditOverride.
        if (creditOverrideIsNew)
            await BackfillAsync(db, perms, now, "Sales.CreditOverride", new[] { "Settings.Manage", "Approval.Decide" }, ct);

        // Menu rows are only inserted when missing, so an admin's edits to existing rows survive.
        await EnsureMenuAsync(db, "bp-dashboard",     "Dashboard",        "home",             "/dashboard",     0,   null,         ct);
        // The POS row is gated on Sales.Create, the same permission most till routes in RouteRules
        // use.
        await EnsureMenuAsync(db, "bp-pos",           "Point of Sale",    "store",            "/pos",           5,   "Sales.Create", ct);
        // bp-products is created showing "Inventory". Older rows still showing "Products" are
        // renamed further down.
        await EnsureMenuAsync(db, "bp-products",      "Inventory",        "box",              "/products",      10,  "Product.List", ct);
        // Combos has no permission family of its own; it reuses Product.List, like its GET route.
        await EnsureMenuAsync(db, "bp-combos",        "Combos",           "layers",           "/combos",        12,  "Product.List", ct);
        // Barcodes also rides Product.List, matching the barcode read routes.
        await EnsureMenuAsync(db, "bp-barcodes",      "Barcodes",         "scan-line",        "/barcodes",      13,  "Product.List", ct);
        // The row for the Parties screen is gated on Party.List.
        await EnsureMenuAsync(db, "bp-parties",       "Parties",          "users",            "/parties",       20,  "Party.List",   ct);
        // Sales and Transactions below both use Sales.List.
        await EnsureMenuAsync(db, "bp-sales",         "Sales",            "shopping-cart",    "/sales",         30,  "Sales.List",   ct);
        await EnsureMenuAsync(db, "bp-purchases",     "Purchases",        "truck",            "/purchases",     35,  "Purchase.List", ct);
        // F-Commerce is gated on FCommerce.View, the permission on every read-only f-commerce
        // route.
        await EnsureMenuAsync(db, "bp-fcommerce",     "F-Commerce",       "package",          "/f-commerce",    36,  "FCommerce.View", ct);
        // Transactions has no permission of its own and reuses Sales.List.
        await EnsureMenuAsync(db, "bp-transactions",  "Transactions",     "arrow-left-right",  "/transactions",  39,  "Sales.List",   ct);
        await EnsureMenuAsync(db, "bp-payments",      "Payments",         "wallet",           "/payments",      40,  "Payment.List", ct);
        await EnsureMenuAsync(db, "bp-expenses",      "Expenses",         "receipt",          "/expenses",      50,  "Expense.List", ct);
        // Income shares Expense.List with Expenses, matching the cashbook read routes.
        await EnsureMenuAsync(db, "bp-income",        "Income",           "trending-up",      "/income",        51,  "Expense.List", ct);
        // Accounting and Capital & Assets both use Accounting.ViewAccounts.
        await EnsureMenuAsync(db, "bp-accounting",    "Accounting",       "book",             "/accounting",    60,  "Accounting.ViewAccounts", ct);
        // The Order values place the rows, not the order of these calls: Capital & Assets gets 61,
        // right after Accounting's 60.
        await EnsureMenuAsync(db, "bp-capital-assets","Capital & Assets", "landmark",         "/capital-assets",61,  "Accounting.ViewAccounts", ct);
        // The profit-plan row rides Reports.View, like GET api/profit-plan/{month}.
        await EnsureMenuAsync(db, "bp-profit-plan",   "Profit target",    "target",           "/profit-plan",   62,  "Reports.View",        ct);
        // The service layer (RO/RMA/KOT).
        await EnsureMenuAsync(db, "bp-services",      "Services",         "scissors",         "/services",      14,  "Service.View",   ct);
        // Appointments — per-day queue with resources.
        await EnsureMenuAsync(db, "bp-booking",       "Bookings",         "calendar",         "/booking",       15,  "Booking.View",   ct);
        // Services and Bookings above are called after the rows numbered in the 60s, but carry
        // Order 14 and 15. Agent Banking is 16 and is gated on Agent.View.
        await EnsureMenuAsync(db, "bp-agent",         "Agent Banking",    "smartphone",       "/agent",         16,  "Agent.View",    ct);
        // The Recurring Billing row uses Recurring.View, like the recurring list routes.
        await EnsureMenuAsync(db, "bp-recurring",     "Recurring Billing", "repeat",          "/recurring",     17,  "Recurring.View",  ct);
        // The HR & Payroll row needs Hr.View, the permission on every HR read route.
        await EnsureMenuAsync(db, "bp-hr",            "HR & Payroll",     "user-check",       "/hr",         65, "Hr.View",             ct);
        // Name is the key EnsureMenuAsync checks, so the display text "Marketing" applies only to
        // databases that did not already have bp-notifications.
        await EnsureMenuAsync(db, "bp-notifications", "Marketing",            "megaphone",        "/notifications", 68, "Notification.View", ct);
        // Reminders shares Notification.View with the notifications row, matching GET
        // api/reminders.
        await EnsureMenuAsync(db, "bp-reminders",     "Reminders",          "alarm-clock",        "/reminders",     62, "Notification.View",   ct);
        // Reports is gated on Reports.View.
        await EnsureMenuAsync(db, "bp-reports",       "Reports",          "bar-chart",        "/reports",      70,  "Reports.View",   ct);
        // Team sits under /settings/team and needs Member.View, the permission on GET api/members.
        await EnsureMenuAsync(db, "bp-team", "Team", "user-check", "/settings/team", 78, "Member.View", ct);
        // SMS Credits uses Sms.View, the tenant's own balance permission.
        await EnsureMenuAsync(db, "bp-sms", "SMS Credits", "message-square-text", "/settings/sms", 69, "Sms.View", ct);
        // Settings is gated on Parameter.View.
        await EnsureMenuAsync(db, "bp-settings", "Settings", "settings", "/settings", 80, "Parameter.View", ct);
        // Affiliate Program needs Affiliate.Portal, the permission on the portal user's own
        // affiliate routes.
        await EnsureMenuAsync(db, "bp-affiliate", "Affiliate Program", "handshake", "/affiliate", 79, "Affiliate.Portal", ct);
        // The billing admin row is gated on Billing.VerifyPayments, the permission on the
        // pending-payments queue.
        await EnsureMenuAsync(db, "bp-billing-admin", "Billing", "credit-card", "/admin/billing", 88, "Billing.VerifyPayments", ct);
        // Platform uses Platform.ViewOverview, like the platform overview routes.
        await EnsureMenuAsync(db, "bp-platform", "Platform", "gauge", "/admin/platform", 89, "Platform.ViewOverview", ct);
        // If a permission named in these calls is not in the database, EnsureMenuAsync still
        // creates the row, just without a permission link.
        await EnsureMenuAsync(db, "bp-security", "Security", "shield", "/admin/security", 90, "Aegis.User.List", ct);

        // The retired "bp-inventory" umbrella is removed, and an old "Products" catalog row is
        // renamed to "Inventory".
        var inventoryMenu = await db.Menus.Include(m => m.MenuPermissions)
            .FirstOrDefaultAsync(m => m.Name == "bp-inventory", ct);
        // Include loads the row's permission links, so they are tracked alongside it when the row
        // is marked for removal. The removal is committed by the save below.
        if (inventoryMenu is not null) db.Menus.Remove(inventoryMenu);

        // Matches only a row still showing "Products". After the rename it finds nothing, so the
        // step does nothing on later starts. The query reads the database, so a bp-products row
        // added unsaved in this run is not seen.
        var productsMenu = await db.Menus.FirstOrDefaultAsync(m => m.Name == "bp-products" && m.DisplayName == "Products", ct);
        if (productsMenu is not null)
        {
            // Only the display text and the icon change. The row's URL, order and permission link
            // stay as they were.
            productsMenu.DisplayName = "Inventory";
            productsMenu.Icon = "box";
        }
        // This one save commits the menu rows buffered by EnsureMenuAsync, the bp-inventory
        // removal and the rename.
        await db.SaveChangesAsync(ct);

        // Runs last. It saves its own changes.
        await SeedStarterPoliciesAsync(db, now, ct);
    }

    /// <summary>
    /// Adds the disabled night-refund starter policy, with its time rule, when it does not exist yet.
    /// </summary>
    private static async Task SeedStarterPoliciesAsync(AegisDbContext db, DateTimeOffset now, CancellationToken ct)
    {
        // AegisPolicy is reached through Set<T>, and the same set is used for both the lookup and
        // the insert.
        var policies = db.Set<AegisPolicy>();
        // Existence is checked by name only. If an admin deletes the policy, the next start
        // creates it again, disabled. An admin's edits to the existing row are left alone.
        var exists = await policies.AnyAsync(p => p.Name == NightRefundPolicyName, ct);
        // Returns early, so the rule below is never added to an existing policy either.
        if (exists) return;

        // The policy is built with its rule in the Rules collection, so the single save below
        // inserts both.
        var policy = new AegisPolicy
        {
            Id = Guid.NewGuid(),
            Name = NightRefundPolicyName,
            DisplayName = "Block refunds 12 AM – 6 AM",
            Description = "Starter template: denies sales returns during the small hours. Disabled by default — enable and tune the attribute keys from the Aegis admin UI.",
            Effect = "Deny",
            Combinator = "And",
            Priority = 100,
            IsActive = false,
            IsSystem = false,
            CreatedAt = now,
            Rules = new List<AegisPolicyRule>
            {
                new()
                {
                    // The rule's values are stored as text. This code does not parse "0-6" or
                    // check it in any way.
                    Id = Guid.NewGuid(),
                    RuleType = "Time",
                    Attribute = "HourOfDay",
                    Operator = "Between",
                    ExpectedValue = "0-6",
                    Order = 0,
                    CreatedAt = now,
                },
            },
        };
        // The rule is added through the policy's Rules collection, so it needs no add of its own.
        policies.Add(policy);
        // Commits the policy and its rule together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Attaches a permission to each catalogued backend route row (mode 'any'), strips retired
    /// grants, and attaches the night-refund policy to the sales-return route.
    /// </summary>
    internal static async Task AttachRouteRulesAsync(AegisDbContext db, CancellationToken ct)
    {
        // The same exact-name dictionary as in the seed. ToDictionary throws on duplicate names,
        // before any route is changed.
        var perms = (await db.Permissions.ToListAsync(ct)).ToDictionary(p => p.Name, StringComparer.Ordinal);
        // Loads only backend rows (IsFrontend false), with their permission links, so existing
        // links can be checked and changed in memory.
        var routes = await db.Routes.Include(r => r.RoutePermissions)
            .Where(r => !r.IsFrontend)
            .ToListAsync(ct);
        // Example: a row with HttpMethod "get" and Template "API/Products" gets the key "GET
        // api/products", the same key RouteKey("GET", "api/products") produces. If two rows share
        // a key, only the first of them is updated.
        var byKey = routes.GroupBy(r => r.HttpMethod.ToUpperInvariant() + " " + r.Template.ToLowerInvariant(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // A route listed more than once gets one link per permission, all with Mode "any". GET
        // api/payments/accounts appears six times, so it can carry up to six links.
        foreach (var (method, template, permission) in RouteRules)
        {
            // A rule whose route is not catalogued is skipped. A later call applies it once the
            // row exists.
            if (!byKey.TryGetValue(RouteKey(method, template), out var route)) continue;
            // Permissions missing from the database are skipped rather than created here.
            if (!perms.TryGetValue(permission, out var perm)) continue;
            // Checks the in-memory collection, which includes links added earlier in this loop. A
            // tuple listed twice therefore adds one link.
            if (route.RoutePermissions.Any(rp => rp.PermissionId == perm.Id)) continue;
            // PermissionName is stored alongside the id. The retired-rule strip below matches on
            // this stored name.
            route.RoutePermissions.Add(new RoutePermission
            {
                RouteId = route.Id,
                PermissionId = perm.Id,
                PermissionName = perm.Name,
                Mode = "any",
            });
        }

        // A retired rule: strip its grant off the route row. Scoped to the one permission name,
        // so a grant another rule still makes is untouched.
        var routePermissions = db.Set<RoutePermission>();
        // Runs after the adds. Example: the retired ("PUT", "api/agent/settings", "Agent.Manage")
        // strips only the Agent.Manage link, so the Agent.Settings link added above stays.
        foreach (var (method, template, permission) in RetiredRouteRules)
        {
            // Keys are exact after normalization. "api/agent/transactions/{id}/cancel" therefore
            // matches only a row catalogued with that exact template, not the one with
            // "{id:guid}".
            if (!byKey.TryGetValue(RouteKey(method, template), out var route)) continue;
            // ToList copies the matches first, because removing items from the collection while
            // enumerating it would throw.
            foreach (var rp in route.RoutePermissions
                .Where(rp => string.Equals(rp.PermissionName, permission, StringComparison.Ordinal)).ToList())
            {
                // Dropped from the loaded collection so the in-memory view matches what the save
                // will write.
                route.RoutePermissions.Remove(rp);
                // Marks the link Deleted, so the save below removes the row.
                routePermissions.Remove(rp);
            }
        }

        // Attach the night-refund starter policy to the sales-return route.
        var policy = await db.Set<AegisPolicy>().FirstOrDefaultAsync(p => p.Name == NightRefundPolicyName, ct);
        // Searched in the loaded backend routes, comparing both method and template
        // case-insensitively.
        var returnRoute = routes.FirstOrDefault(r =>
            string.Equals(r.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Template, "api/sales/returns", StringComparison.OrdinalIgnoreCase));
        // If either the policy or the route is missing, nothing is attached. IsActive is not
        // checked, so the disabled starter policy is attached as well.
        if (policy is not null && returnRoute is not null)
        {
            var routePolicies = db.Set<RoutePolicy>();
            // Checked against the database, not the tracked set. That is enough because at most
            // one link is added per call.
            if (!await routePolicies.AnyAsync(rp => rp.RouteId == returnRoute.Id && rp.PolicyId == policy.Id, ct))
            {
                // Links the policy by id only. The policy's Effect, Priority and rules stay on the
                // policy row.
                routePolicies.Add(new RoutePolicy { RouteId = returnRoute.Id, PolicyId = policy.Id });
            }
        }

        // One save commits the added links, the stripped links and the policy link together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Keys ("METHOD template") of every route row that carries a rule.
    /// </summary>
    internal static IReadOnlySet<string> RuledRouteKeys => RuledKeys.Value;

    /// <summary>The permission registered against a route row, or null if none.</summary>
    internal static string? RulePermission(string method, string template)
    {
        // Matches the raw method and template exactly and case-sensitively, unlike RouteKey, so
        // "get" instead of "GET" returns null. For a route listed several times it returns the
        // first entry in array order: GET api/payments/accounts gives "Payment.List".
        return RouteRules
            .Where(r => r.Item1 == method && r.Item2 == template)
            .Select(r => r.Item3)
            .FirstOrDefault();
    }

    /// <summary>
    /// Any holder of one of these six purchase, product, inventory, report or accounting
    /// permissions gets Cost.View.
    /// </summary>
    private static Task BackfillCostViewAsync(AegisDbContext db, IReadOnlyDictionary<string, AegisPermission> perms, DateTimeOffset now, CancellationToken ct)
        => BackfillAsync(db, perms, now, "Cost.View",
            new[] { "Purchase.Create", "Product.Create", "Product.Update", "Inventory.Adjust", "Reports.View", "Accounting.ViewAccounts" }, ct);

    /// <summary>
    /// Grants a new permission to every non-seed role, and every user, that already holds one of
    /// the permissions implying it.
    /// </summary>
    private static async Task BackfillAsync(AegisDbContext db, IReadOnlyDictionary<string, AegisPermission> perms, DateTimeOffset now, string permission, string[] implies, CancellationToken ct)
    {
        // If the target permission is not in the database, the method returns without doing
        // anything.
        if (!perms.TryGetValue(permission, out var target)) return;

        // Implying names missing from perms are dropped. If none remain, no role or user
        // qualifies, and the final save writes nothing.
        var implyIds = implies.Where(perms.ContainsKey).Select(n => perms[n].Id).ToList();
        // The seed-role names are upper-cased to compare with NormalizedName. Seed roles get the
        // permission from their spec instead of from a backfill.
        var personas = PlatformRoles.All.Select(r => r.Name.ToUpperInvariant()).ToList();

        // The implying ids are checked in the query. Distinct makes a role holding two implying
        // permissions appear once.
        var roleIds = await (from rp in db.RolePermissions
                             join r in db.Roles on rp.RoleId equals r.Id
                             where implyIds.Contains(rp.PermissionId) && !personas.Contains(r.NormalizedName)
                             select rp.RoleId)
            .Distinct()
            .ToListAsync(ct);
        // Grants per role, with GrantAsync saving each time. A role already holding the target,
        // such as SuperAdmin, is skipped by GrantAsync's held set.
        foreach (var roleId in roleIds)
            await GrantAsync(db, roleId, new[] { permission }, perms, now, ct);

        // Only positive user grants (Grant true) make a user qualify.
        var userIds = await db.UserPermissions
            .Where(up => up.Grant && implyIds.Contains(up.PermissionId))
            .Select(up => up.UserId)
            .Distinct()
            .ToListAsync(ct);
        // Collects every existing row for the target, whether granted or not. A user with an
        // explicit Grant false row for the target keeps that row and gets no new one.
        var already = (await db.UserPermissions
            .Where(up => up.PermissionId == target.Id)
            .Select(up => up.UserId)
            .ToListAsync(ct)).ToHashSet();
        // Example: users A and B hold Payment.List, and B already has a Payment.Cancel row. Only A
        // gets a new row.
        foreach (var userId in userIds.Where(u => !already.Contains(u)))
        {
            db.UserPermissions.Add(new UserPermission
            {
                UserId = userId, PermissionId = target.Id, Grant = true, GrantedAt = now,
            });
        }
        // Commits the user rows. The role grants were already saved inside GrantAsync.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removes grants from one role only, by role name. It is used for StoreKeeper's Purchase.LC on
    /// every start.
    /// </summary>
    private static async Task RevokeAsync(AegisDbContext db, string roleName, IEnumerable<string> permissionNames, IReadOnlyDictionary<string, AegisPermission> perms, CancellationToken ct)
    {
        // The role is matched on its normalized name. A missing role means nothing to revoke.
        var role = await db.Roles.FirstOrDefaultAsync(r => r.NormalizedName == roleName.ToUpperInvariant(), ct);
        if (role is null) return;

        // Names missing from perms are dropped. An empty list matches no rows.
        var ids = permissionNames.Where(perms.ContainsKey).Select(n => perms[n].Id).ToList();
        var rows = await db.RolePermissions
            .Where(rp => rp.RoleId == role.Id && ids.Contains(rp.PermissionId))
            .ToListAsync(ct);
        // Returns without saving when the role holds none of the permissions.
        if (rows.Count == 0) return;

        // Only role grants are removed. User grants for the same permissions are left alone.
        db.RolePermissions.RemoveRange(rows);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Adds grants to a role, never removes any. It is used by the SuperAdmin top-up, the seed
    /// roles and BackfillAsync.
    /// </summary>
    private static async Task GrantAsync(AegisDbContext db, Guid roleId, IEnumerable<string> permissionNames, IReadOnlyDictionary<string, AegisPermission> perms, DateTimeOffset now, CancellationToken ct)
    {
        // Loads the role's current grants once per call, as a set of permission ids.
        var held = new HashSet<Guid>(await db.RolePermissions
            .Where(rp => rp.RoleId == roleId)
            .Select(rp => rp.PermissionId)
            .ToListAsync(ct));
        // Goes through the requested names in order; names repeated in the input are handled by
        // the held set.
        foreach (var name in permissionNames)
        {
            // held.Add skips a permission the role already holds, and also a name repeated within
            // permissionNames. Names missing from perms are skipped.
            if (perms.TryGetValue(name, out var perm) && held.Add(perm.Id))
                db.RolePermissions.Add(new RolePermission { RoleId = roleId, PermissionId = perm.Id, GrantedAt = now });
        }
        // Saves on every call, even when nothing was added; EF Core then has nothing to write.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Adds the menu row to the context without saving. The caller's SaveChangesAsync commits it.
    /// </summary>
    private static async Task EnsureMenuAsync(AegisDbContext db, string name, string display, string icon, string url, int order, string? permissionName, CancellationToken ct)
    {
        // Checks only Name. An existing row's display text, icon, URL, order and permission stay
        // as they are.
        if (await db.Menus.AnyAsync(m => m.Name == name, ct)) return;

        // New rows start visible and open in the same tab.
        var menu = new AegisMenu
        {
            Id = Guid.NewGuid(), Name = name, DisplayName = display, Icon = icon, Url = url,
            Order = order, IsVisible = true, OpenInNewTab = false,
        };
        // A null permission name, as for bp-dashboard, gives a row with no permission link.
        if (permissionName is not null)
        {
            // Looks the permission up in the database by exact name, which relies on the
            // permissions saved earlier in the seed.
            var perm = await db.Permissions.FirstOrDefaultAsync(p => p.Name == permissionName, ct);
            if (perm is not null)
            {
                // The link takes the new row's Id, which was set when it was built, so it is valid
                // before anything is saved.
                menu.MenuPermissions.Add(new MenuPermission
                {
                    MenuId = menu.Id, PermissionId = perm.Id, PermissionName = permissionName,
                });
            }
        }
        // Added together with its permission link, so the caller's save inserts both.
        db.Menus.Add(menu);
    }

    /// <summary>
    /// Static field initializers run in textual order, and RuledKeys is declared before RouteRules.
    /// Building the set eagerly would read RouteRules while it is still null. Lazy delays the build
    /// to the first read of RuledRouteKeys, after both fields are set, and repeated keys collapse
    /// into one.
    /// </summary>
    private static readonly Lazy<IReadOnlySet<string>> RuledKeys = new(() =>
        RouteRules.Select(r => r.Method.ToUpperInvariant() + " " + r.Template.ToLowerInvariant())
                  .ToHashSet(StringComparer.Ordinal));

    /// <summary>method → template → permission.</summary>
    private static readonly (string Method, string Template, string Permission)[] RouteRules =
    [
        ("GET", "api/products", "Product.List"),
        ("GET", "api/products/summary", "Product.List"),
        ("GET", "api/products/pick", "Product.List"),
        // The POS picker's per-customer protection floors — same audience as `pick`'s sales
        // counterpart: anyone who may sell.
        ("GET", "api/products/price-floors", "Sales.Create"),
        ("GET", "api/products/{id:guid}", "Product.Read"),
        ("GET", "api/products/{id:guid}/unit-lock", "Product.Read"),
        ("POST", "api/products", "Product.Create"),
        ("PUT", "api/products/{id:guid}", "Product.Update"),
        ("DELETE", "api/products/{id:guid}", "Product.Delete"),

        // Combos reuse Product.* (no Combo.* permission family).
        ("GET", "api/combos", "Product.List"),
        ("GET", "api/combos/{id:guid}", "Product.Read"),

        // Branches (Maintenance ▸ Branches): administered by whoever administers the business.
        ("POST", "api/branches", "Branch.Manage"),
        ("PUT", "api/branches/{id:guid}", "Branch.Manage"),
        ("DELETE", "api/branches/{id:guid}", "Branch.Manage"),
        ("POST", "api/branches/{id:guid}/default", "Branch.Manage"),
        ("PUT", "api/branches/members/{memberId:guid}", "Branch.Manage"),
        ("PUT", "api/branches/warehouses/{warehouseId:guid}", "Branch.Manage"),
        ("PUT", "api/branches/accounts/{accountId:guid}", "Branch.Manage"),

        // Counters and shifts are what a counter OPERATOR runs — not an administration grant.
        ("GET", "api/counters", "Counter.Operate"),
        ("POST", "api/counters", "Counter.Manage"),
        ("PUT", "api/counters/{id:guid}", "Counter.Manage"),
        ("DELETE", "api/counters/{id:guid}", "Counter.Manage"),
        ("POST", "api/counters/{id:guid}/shifts", "Counter.Operate"),
        ("GET", "api/counters/shifts", "Counter.Operate"),
        ("GET", "api/counters/shifts/mine", "Counter.Operate"),
        ("GET", "api/counters/shifts/{shiftId:guid}", "Counter.Operate"),
        ("POST", "api/counters/shifts/{shiftId:guid}/close", "Counter.Operate"),
        ("POST", "api/combos", "Product.Create"),
        ("PUT", "api/combos/{id:guid}", "Product.Update"),
        ("DELETE", "api/combos/{id:guid}", "Product.Delete"),

        // Category / Brand / Unit / Tax / Warehouse writes gate on Catalog.Manage.
        ("POST", "api/catalog/categories", "Catalog.Manage"),
        ("PUT", "api/catalog/categories/{id:guid}", "Catalog.Manage"),
        ("DELETE", "api/catalog/categories/{id:guid}", "Catalog.Manage"),
        ("POST", "api/catalog/brands", "Catalog.Manage"),
        ("PUT", "api/catalog/brands/{id:guid}", "Catalog.Manage"),
        ("DELETE", "api/catalog/brands/{id:guid}", "Catalog.Manage"),
        ("POST", "api/catalog/units", "Catalog.Manage"),
        ("PUT", "api/catalog/units/{id:guid}", "Catalog.Manage"),
        ("DELETE", "api/catalog/units/{id:guid}", "Catalog.Manage"),
        ("POST", "api/catalog/taxes", "Catalog.Manage"),
        ("PUT", "api/catalog/taxes/{id:guid}", "Catalog.Manage"),
        ("DELETE", "api/catalog/taxes/{id:guid}", "Catalog.Manage"),
        ("POST", "api/catalog/warehouses", "Catalog.Manage"),
        ("PUT", "api/catalog/warehouses/{id:guid}", "Catalog.Manage"),
        ("DELETE", "api/catalog/warehouses/{id:guid}", "Catalog.Manage"),

        // Parties, and the Excel bulk import, which carries the create permission of the kind
        // of record being imported.
        ("GET", "api/parties", "Party.List"),
        ("GET", "api/parties/{id:guid}", "Party.Read"),
        ("POST", "api/parties", "Party.Create"),
        ("POST", "api/import/parties", "Party.Create"),
        ("POST", "api/import/items", "Product.Create"),
        ("POST", "api/import/items/preview", "Product.Create"),
        ("POST", "api/import/combos", "Product.Create"),
        ("POST", "api/f-commerce/imports/start", "FCommerce.Import"),
        // Courier delivery. Creating a consignment is a sales act; registering the carrier
        // account is an integration credential, so it needs Settings.Manage.
        ("GET", "api/couriers/accounts", "Sales.Create"),
        ("GET", "api/couriers/accounts", "Settings.View"),
        ("PUT", "api/couriers/accounts", "Settings.Manage"),
        ("GET", "api/couriers/accounts/{id:guid}/webhook", "Settings.Manage"),
        ("DELETE", "api/couriers/accounts/{id:guid}", "Settings.Manage"),
        ("POST", "api/couriers/accounts/{id:guid}/test", "Settings.Manage"),
        ("POST", "api/couriers/shipments", "Sales.Create"),
        // Read is Sales.Read: the consignment belongs to a sale, so it is exactly as
        // visible as the sale itself.
        ("GET", "api/couriers/shipments", "Sales.Read"),
        ("POST", "api/couriers/shipments/{id:guid}/sync", "Sales.Create"),
        ("GET", "api/couriers/fraud-check", "Sales.Create"),
        ("GET", "api/couriers/redx-areas", "Sales.Create"),
        ("GET", "api/couriers/deliveries", "Sales.List"),
        ("POST", "api/f-commerce/imports/{id:guid}/chunks", "FCommerce.Import"),
        ("POST", "api/f-commerce/imports/{id:guid}/finish", "FCommerce.Import"),
        ("POST", "api/f-commerce/imports/{id:guid}/abort", "FCommerce.Import"),
        ("GET", "api/f-commerce/imports", "FCommerce.View"),
        ("DELETE", "api/f-commerce/imports/{id:guid}", "FCommerce.Import"),
        // Clears every import session — not a report, so it needs FCommerce.Import.
        ("DELETE", "api/f-commerce/imports", "FCommerce.Import"),
        // All read-only — FCommerce.View. These read straight from the imported archive.
        ("GET", "api/f-commerce/summary", "FCommerce.View"),
        ("GET", "api/f-commerce/trend", "FCommerce.View"),
        ("GET", "api/f-commerce/funnel", "FCommerce.View"),
        ("GET", "api/f-commerce/districts", "FCommerce.View"),
        ("GET", "api/f-commerce/couriers", "FCommerce.View"),
        ("GET", "api/f-commerce/parcels", "FCommerce.View"),
        ("GET", "api/f-commerce/buyers", "FCommerce.View"),
        ("GET", "api/f-commerce/segments", "FCommerce.View"),
        ("POST", "api/f-commerce/buyers/convert", "FCommerce.Import"),
        ("GET", "api/f-commerce/forecast", "FCommerce.View"),
        ("GET", "api/f-commerce/insights", "FCommerce.View"),
        ("GET", "api/f-commerce/timing", "FCommerce.View"),

        ("PUT", "api/parties/{id:guid}", "Party.Update"),
        // The on-the-spot correction a cashier makes while taking a payment.
        ("POST", "api/parties/{id:guid}/adjust-balance", "Party.Update"),
        ("PUT", "api/parties/{id:guid}/khata", "Party.Update"),
        ("PUT", "api/parties/{id:guid}/address", "Party.Create"),
        ("GET", "api/parties/{id:guid}/khata-summary", "Party.Read"),
        // One party's dashboard. Read, not Update, so an account manager can work a ledger
        // they don't also administer.
        ("GET", "api/parties/{id:guid}/overview", "Party.Read"),
        // A credit-line waiver, filed against a customer — gated on `Party.Update`.
        ("POST", "api/parties/{id:guid}/waive", "Party.Update"),
        // Reading a waiver needs Party.Read; cancelling it needs Party.Update like filing it.
        ("GET", "api/parties/waivers/{waiverId:guid}", "Party.Read"),
        ("POST", "api/parties/waivers/{waiverId:guid}/cancel", "Party.Update"),
        // The collection sheet reads party balances, so it rides Party.List like every other
        // party screen.
        ("GET", "api/parties/collection", "Party.List"),
        ("GET", "api/parties/payables", "Party.List"),
        // The duplicate-phone scan rides Party.List, like the collection sheet beside it.
        ("GET", "api/parties/duplicate-phones", "Party.List"),
        // Container loan sheet: who holds how many of this store's returnables.
        ("GET", "api/parties/containers", "Party.List"),
        ("GET", "api/parties/{id:guid}/containers", "Party.Read"),
        // Per-customer item rates: read with Party.Read, set by whoever can edit the ledger.
        ("GET", "api/parties/{id:guid}/item-rates", "Party.Read"),
        ("PUT", "api/parties/{id:guid}/item-rates", "Party.Update"),
        ("PUT", "api/parties/{id:guid}/price-tier", "Party.Update"),
        ("DELETE", "api/parties/{id:guid}", "Party.Delete"),

        ("GET", "api/sales/invoices", "Sales.List"),
        ("GET", "api/sales/invoices/summary", "Sales.List"),
        // Dine-In table orders: reads, syncs and closing ride the till (Sales.Create).
        ("GET", "api/pos/open-orders", "Sales.Create"),
        ("PUT", "api/pos/open-orders/{id:guid}", "Sales.Create"),
        ("POST", "api/pos/open-orders/{id:guid}/close", "Sales.Create"),
        ("POST", "api/pos/open-orders/{id:guid}/claim", "Sales.Create"),
        ("POST", "api/pos/open-orders/{id:guid}/release", "Sales.Create"),
        // Splitting charges part of an open order on its own bill.
        ("POST", "api/pos/open-orders/{id:guid}/split", "Sales.Create"),
        // The POS batch picker: stock+price rows per variant, nothing more.
        ("GET", "api/sales/lots", "Sales.Create"),
        ("GET", "api/sales/packs", "Sales.Create"),
        // One customer's own packs.
        ("GET", "api/parties/{partyId:guid}/packs", "Party.Read"),
        // Serial/IMEI picker: which serial numbers are still on the shelf.
        ("GET", "api/sales/serials", "Sales.Create"),
        // Jewellery: the rate book and hallmarked pieces are operational reads any counter
        // needs; only posting the daily rate needs Jewellery.Rate.
        ("GET", "api/jewellery/rates", "Sales.Create"),
        ("PUT", "api/jewellery/rates", "Jewellery.Rate"),
        ("GET", "api/jewellery/products", "Product.List"),
        ("PUT", "api/jewellery/products/{id:guid}", "Product.Update"),
        ("GET", "api/jewellery/products/{id:guid}/pieces", "Product.List"),
        ("GET", "api/jewellery/pieces/find", "Sales.Create"),
        ("PUT", "api/jewellery/pieces/{id:guid}", "Product.Update"),
        ("POST", "api/jewellery/quote", "Sales.Create"),
        ("POST", "api/jewellery/old-gold/quote", "Sales.Create"),
        ("POST", "api/jewellery/bills", "Sales.Create"),
        ("POST", "api/jewellery/bills/{id:guid}/cancel", "Sales.Cancel"),
        // The day's per-purity report rides with the register rather than with the stock.
        ("GET", "api/jewellery/report", "Sales.List"),
        // Warranty claims ride on Warranty.Claim; replacing, vendor rejection and undo
        // need Warranty.Replace.
        ("GET", "api/warranty-claims", "Warranty.Claim"),
        ("GET", "api/warranty-claims/lookup", "Warranty.Claim"),
        ("GET", "api/warranty-claims/{id:guid}", "Warranty.Claim"),
        ("POST", "api/warranty-claims", "Warranty.Claim"),
        ("POST", "api/warranty-claims/{id:guid}/send", "Warranty.Claim"),
        ("POST", "api/warranty-claims/{id:guid}/replace", "Warranty.Replace"),
        ("POST", "api/warranty-claims/{id:guid}/back", "Warranty.Claim"),
        ("POST", "api/warranty-claims/{id:guid}/vendor-reject", "Warranty.Replace"),
        ("POST", "api/warranty-claims/{id:guid}/deliver", "Warranty.Claim"),
        ("POST", "api/warranty-claims/{id:guid}/reject", "Warranty.Claim"),
        ("POST", "api/warranty-claims/{id:guid}/undo", "Warranty.Replace"),
        // The courier screen's labels: dispatch's own read.
        ("GET", "api/sales/invoices/courier-labels", "Sales.List"),
        ("GET", "api/sales/emi", "Sales.List"),
        ("GET", "api/sales/invoices/{id:guid}", "Sales.Read"),
        ("POST", "api/sales/invoices", "Sales.Create"),
        ("POST", "api/sales/invoices/{id:guid}/cancel", "Sales.Cancel"),
        // Cancelling an exchange is a cancellation like the invoice's own.
        ("POST", "api/sales/invoices/{id:guid}/exchange/cancel", "Sales.Cancel"),
        ("POST", "api/sales/invoices/{id:guid}/correct", "Sales.Cancel"),
        // Delivery lives WITH dispatch: the same skill as Create.
        ("POST", "api/sales/invoices/{id:guid}/delivery-stage", "Sales.Create"),
        ("PUT", "api/sales/invoices/{id:guid}/dispatch", "Sales.Create"),
        ("POST", "api/sales/invoices/{id:guid}/delivered", "Sales.Create"),
        // The parcel came back, so the delivery charge leaves the bill — a correction of the
        // one invoice.
        ("POST", "api/sales/invoices/{id:guid}/parcel-returned", "Sales.Cancel"),
        ("POST", "api/sales/invoices/{id:guid}/exchange", "Sales.Return"),
        // Whoever may build the exchange may learn its due before building it.
        ("POST", "api/sales/invoices/{id:guid}/exchange/preview", "Sales.Return"),
        // Credit notes are stock-returns: Sales.Read to list/read, Sales.Return to book.
        ("GET", "api/sales/returns", "Sales.Read"),
        ("POST", "api/sales/returns", "Sales.Return"),
        ("POST", "api/sales/returns/{id:guid}/cancel", "Sales.Cancel"),
        // Quotations: reading needs Sales.Read, writing needs Sales.Quote.
        ("GET", "api/sales/quotations", "Sales.Read"),
        ("GET", "api/sales/quotations/{id:guid}", "Sales.Read"),
        ("POST", "api/sales/quotations", "Sales.Quote"),
        ("PUT", "api/sales/quotations/{id:guid}", "Sales.Quote"),
        ("POST", "api/sales/quotations/{id:guid}/convert", "Sales.Quote"),
        ("GET", "api/sales-channels", "Sales.List"),
        ("POST", "api/sales-channels", "Sales.Create"),
        ("PUT", "api/sales-channels/{id:guid}", "Sales.Create"),
        ("DELETE", "api/sales-channels/{id:guid}", "Sales.Cancel"),
        // Discount codes: managing them needs Sales.Coupons; the cart's check is Sales.Create.
        ("GET", "api/coupons", "Sales.Coupons"),
        ("POST", "api/coupons", "Sales.Coupons"),
        ("PUT", "api/coupons/{id:guid}", "Sales.Coupons"),
        ("DELETE", "api/coupons/{id:guid}", "Sales.Coupons"),
        ("GET", "api/coupons/{id:guid}/redemptions", "Sales.Coupons"),
        ("POST", "api/coupons/check", "Sales.Create"),
        ("GET", "api/reports/sales-channel", "Reports.View"),

        ("GET", "api/purchases", "Purchase.List"),
        ("GET", "api/purchases/summary", "Purchase.List"),
        ("GET", "api/purchases/{id:guid}", "Purchase.Read"),
        ("POST", "api/purchases", "Purchase.Create"),
        ("POST", "api/purchases/{id:guid}/cancel", "Purchase.Cancel"),
        // Corrects a bill; same gate as cancelling it.
        ("POST", "api/purchases/{id:guid}/correct", "Purchase.Cancel"),
        ("GET", "api/purchases/returns", "Purchase.Read"),
        ("POST", "api/purchases/returns", "Purchase.Return"),
        ("POST", "api/purchases/returns/{id:guid}/cancel", "Purchase.Cancel"),

        // Letter of Credit — its own permission, because arranging an LC spends bank credit
        // rather than taking money.
        ("GET", "api/lc", "Purchase.LC"),
        ("GET", "api/lc/{id:guid}", "Purchase.LC"),
        ("POST", "api/lc", "Purchase.LC"),
        ("PUT", "api/lc/{id:guid}", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/ship", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/margin", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/retire", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/charges", "Purchase.LC"),
        // Reverse a mistaken step by its own id.
        ("POST", "api/lc/{id:guid}/steps/{stepId:guid}/cancel", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/cancel", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/bills", "Purchase.LC"),
        ("POST", "api/lc/{id:guid}/bills/{purchaseId:guid}/unlink", "Purchase.LC"),

        // Consignment purchasing: supplier-financed stock sold on commission, on the ordinary
        // Purchase.* permissions.
        ("GET", "api/purchases/consignment/lots", "Purchase.List"),
        ("GET", "api/purchases/consignment/lots/{id:guid}", "Purchase.Read"),
        ("POST", "api/purchases/consignment/lots", "Purchase.Create"),
        ("POST", "api/purchases/consignment/lots/{id:guid}/cancel", "Purchase.Cancel"),
        ("POST", "api/purchases/consignment/lots/{id:guid}/settlement-preview", "Purchase.Create"),
        ("POST", "api/purchases/consignment/lots/{id:guid}/settle", "Purchase.Create"),
        ("GET", "api/purchases/consignment/settlements", "Purchase.List"),
        ("GET", "api/purchases/consignment/settlements/{id:guid}", "Purchase.Read"),
        ("POST", "api/purchases/consignment/settlements/{id:guid}/cancel", "Purchase.Cancel"),
        // Consignor advances and statements.
        ("GET", "api/purchases/consignment/advances", "Purchase.List"),
        ("POST", "api/purchases/consignment/advances", "Purchase.Create"),
        ("POST", "api/purchases/consignment/advances/{id:guid}/cancel", "Purchase.Cancel"),
        ("GET", "api/purchases/consignment/consignors/{partyId:guid}/statement", "Purchase.Read"),
        ("GET", "api/purchases/consignment/summary", "Purchase.List"),
        // The sale side of the same desk: which consignor does this sale's line belong to.
        ("GET", "api/sales/consignment-lots", "Sales.Create"),

        // Inventory reads ride Inventory.View; changes need Inventory.Adjust.
        ("GET", "api/inventory/adjustments", "Inventory.View"),
        ("GET", "api/inventory/adjustments/wastage-total", "Inventory.View"),
        ("GET", "api/inventory/serials", "Inventory.View"),
        ("GET", "api/inventory/serials/register", "Inventory.View"),

        ("POST", "api/inventory/adjustments", "Inventory.Adjust"),
        ("GET", "api/inventory/shortfalls", "Inventory.View"),
        ("POST", "api/inventory/shortfalls/{id:guid}/review", "Inventory.Adjust"),
        ("POST", "api/inventory/adjustments/{id:guid}/reverse", "Inventory.Adjust"),
        ("POST", "api/inventory/adjustments/{id:guid}/reclassify-opening", "Inventory.Adjust"),
        ("POST", "api/inventory/revalue", "Inventory.Adjust"),
        // The old-stock revalue sweep — one action walking an existing stock.
        ("POST", "api/inventory/revalue-bulk", "Inventory.Adjust"),
        ("POST", "api/inventory/revalue-bulk/preview", "Inventory.Adjust"),
        ("GET", "api/inventory/expiry-layers", "Inventory.View"),
        ("PUT", "api/inventory/expiry-layers/{id:guid}", "Inventory.Adjust"),
        ("GET", "api/van-trips", "Sales.List"),
        ("GET", "api/van-trips/{id:guid}", "Sales.List"),
        ("POST", "api/van-trips", "Inventory.Transfer"),
        ("POST", "api/van-trips/{id:guid}/top-up", "Inventory.Transfer"),
        ("POST", "api/van-trips/{id:guid}/settle", "Inventory.Transfer"),
        ("POST", "api/van-trips/{id:guid}/settle-preview", "Inventory.Transfer"),
        ("POST", "api/van-trips/{id:guid}/cancel", "Inventory.Transfer"),

        // A job order and its measurement card: a POS-sold service, so sales-side rights.
        ("GET", "api/jobs", "Sales.List"),
        ("GET", "api/jobs/clients", "Sales.List"),
        ("GET", "api/jobs/heads", "Sales.List"),
        ("GET", "api/jobs/{id:guid}", "Sales.List"),
        ("POST", "api/jobs", "Sales.Create"),
        ("PUT", "api/jobs/{id:guid}", "Sales.Create"),
        // Paying a worker for a job is money out.
        ("POST", "api/jobs/{id:guid}/disbursements", "Payment.Create"),
        ("POST", "api/jobs/{id:guid}/disbursements/{disbursementId:guid}/cancel", "Payment.Cancel"),
        ("POST", "api/jobs/{id:guid}/bill", "Sales.Create"),
        ("POST", "api/jobs/{id:guid}/close", "Sales.Create"),
        ("POST", "api/jobs/{id:guid}/reopen", "Sales.Create"),
        ("POST", "api/jobs/{id:guid}/cancel", "Sales.Cancel"),

        // Storage lots: goods held for a depositor. Sales-side like the job orders above —
        // receiving and releasing are counter acts.
        ("GET", "api/storage/lots", "Sales.List"),
        ("GET", "api/storage/lots/{id:guid}", "Sales.List"),
        ("GET", "api/storage/lots/{id:guid}/release-preview", "Sales.List"),
        ("GET", "api/storage/farmers/{partyId:guid}", "Sales.List"),
        ("POST", "api/storage/lots", "Sales.Create"),
        ("POST", "api/storage/lots/{id:guid}/release", "Sales.Create"),
        ("POST", "api/storage/lots/{id:guid}/advance", "Sales.Create"),
        ("POST", "api/storage/lots/{id:guid}/cancel", "Sales.Cancel"),

        // The inter-branch transfer.
        ("GET", "api/inventory/transfers", "Inventory.View"),
        ("POST", "api/inventory/transfers", "Inventory.Transfer"),
        ("GET", "api/inventory/transfers/incoming-count", "Inventory.View"),
        ("GET", "api/inventory/transfers/{id:guid}", "Inventory.View"),
        ("POST", "api/inventory/transfers/{id:guid}/receive", "Inventory.Transfer"),
        ("POST", "api/inventory/transfers/{id:guid}/cancel", "Inventory.Transfer"),

        // Finished goods made from stock already on hand — a stock movement, so
        // Inventory.*.
        ("GET", "api/inventory/production", "Inventory.View"),
        ("GET", "api/inventory/production/recipe", "Inventory.View"),
        ("GET", "api/inventory/production/{id:guid}", "Inventory.View"),
        ("POST", "api/inventory/production", "Inventory.Adjust"),
        ("POST", "api/inventory/production/{id:guid}/cancel", "Inventory.Adjust"),

        // The workshop/service layer — providers, consumables, commissions, appointments.
        ("GET", "api/services/providers", "Service.View"),
        ("GET", "api/services/providers/{id:guid}", "Service.View"),
        ("GET", "api/services/providers/{id:guid}/referrer-rules", "Service.View"),
        ("PUT", "api/services/providers/{id:guid}/referrer-rules", "Service.Manage"),
        ("POST", "api/services/providers", "Service.Manage"),
        ("PUT", "api/services/providers/{id:guid}", "Service.Manage"),
        ("DELETE", "api/services/providers/{id:guid}", "Service.Manage"),
        ("GET", "api/services/items/{productId:guid}/consumables", "Service.View"),
        ("PUT", "api/services/items/{productId:guid}/consumables", "Service.Manage"),
        ("GET", "api/services/commission-balances", "Service.View"),
        ("POST", "api/services/commission-payouts", "Service.Manage"),
        ("GET", "api/services/appointments", "Service.View"),
        ("GET", "api/services/appointments/{id:guid}", "Service.View"),
        ("POST", "api/services/appointments", "Service.Manage"),
        ("PUT", "api/services/appointments/{id:guid}", "Service.Manage"),
        ("PUT", "api/services/appointments/{id:guid}/status", "Service.Manage"),
        ("POST", "api/services/appointments/{id:guid}/checkout", "Service.Manage"),
        ("GET", "api/services/orders", "Service.View"),

        // Appointments — the receptionist's queue, resource management, booking.
        ("GET", "api/services/appointments/queue", "Service.View"),
        ("PUT", "api/services/appointments/{id:guid}/lines", "Service.Manage"),
        ("POST", "api/services/appointments/{id:guid}/advance", "Service.Manage"),
        ("PUT", "api/services/appointments/{id:guid}/order", "Service.Manage"),
        ("POST", "api/services/appointments/{id:guid}/diagnostic-only", "Service.Manage"),

        ("GET", "api/booking/resources", "Booking.View"),
        ("POST", "api/booking/resources", "Booking.Manage"),
        ("PUT", "api/booking/resources/{id:guid}", "Booking.Manage"),
        ("DELETE", "api/booking/resources/{id:guid}", "Booking.Manage"),
        ("GET", "api/booking/bookings", "Booking.View"),
        ("POST", "api/booking/bookings", "Booking.Manage"),
        ("PUT", "api/booking/bookings/{id:guid}", "Booking.Manage"),
        ("PUT", "api/booking/bookings/{id:guid}/status", "Booking.Manage"),
        ("POST", "api/booking/bookings/{id:guid}/checkout", "Booking.Manage"),
        ("POST", "api/booking/bookings/series", "Booking.Manage"),
        ("POST", "api/booking/bookings/{id:guid}/series/cancel", "Booking.Manage"),
        ("GET", "api/booking/resources/{id:guid}/departures", "Booking.View"),
        ("GET", "api/agent/transactions", "Agent.View"),
        ("GET", "api/agent/transactions/{id:guid}", "Agent.View"),
        ("GET", "api/agent/summary", "Agent.View"),
        ("GET", "api/agent/settings", "Agent.View"),
        ("POST", "api/agent/transactions", "Agent.Manage"),
        ("POST", "api/agent/dsr", "Agent.Manage"),
        ("POST", "api/agent/transactions/{id:guid}/cancel", "Agent.Manage"),
        ("POST", "api/agent/transactions/{id:guid}/correct", "Agent.Manage"),
        // Commission rates: Agent.Settings, apart from the tellers' Agent.Manage.
        ("PUT", "api/agent/settings", "Agent.Settings"),

        // Recurring sales templates.
        ("GET", "api/recurring", "Recurring.View"),
        ("GET", "api/recurring/due-count", "Recurring.View"),
        // The membership candidates and their count — rides Recurring.View like the list.
        ("GET", "api/recurring/members-due", "Recurring.View"),
        ("GET", "api/recurring/members-due/count", "Recurring.View"),
        ("POST", "api/recurring/{id:guid}/remind", "Notification.Send"),
        ("POST", "api/recurring", "Recurring.Manage"),
        ("PUT", "api/recurring/{id:guid}", "Recurring.Manage"),
        // Bills each member's opening invoice.
        ("POST", "api/recurring/{id:guid}/back-bill", "Recurring.Manage"),
        // Data import: read-only preview, then the commit.
        ("POST", "api/recurring/import/preview", "Recurring.Manage"),
        ("POST", "api/recurring/import", "Recurring.Manage"),
        ("PUT", "api/recurring/{id:guid}/status", "Recurring.Manage"),
        ("DELETE", "api/recurring/{id:guid}", "Recurring.Manage"),
        ("POST", "api/recurring/run", "Recurring.Manage"),

        // The item-barcode register. Reads stay with Product.List and the writes ride the
        // item's own Product.Update.
        ("GET", "api/barcodes/map", "Product.List"),
        ("GET", "api/barcodes/resolve", "Product.List"),
        ("GET", "api/barcodes/products", "Product.List"),
        ("POST", "api/barcodes", "Product.Update"),
        ("DELETE", "api/barcodes/{id:guid}", "Product.Update"),
        ("POST", "api/barcodes/generate-missing", "Product.Update"),

        // HR & Payroll: Hr.View reads it all, Hr.Manage writes the employee register,
        // Hr.Attendance takes the day's register and records leave, Hr.Leave decides leave,
        // Hr.Payroll runs/posts/pays.
        ("GET", "api/hr/employees", "Hr.View"),
        ("GET", "api/hr/employees/summary", "Hr.View"),
        ("GET", "api/hr/employees/{id:guid}", "Hr.View"),
        ("GET", "api/hr/employees/{id:guid}/dossier", "Hr.View"),
        ("POST", "api/hr/employees", "Hr.Manage"),
        ("PUT", "api/hr/employees/{id:guid}", "Hr.Manage"),
        ("GET", "api/hr/settings", "Hr.View"),
        ("PUT", "api/hr/settings", "Hr.Manage"),
        ("GET", "api/hr/attendance", "Hr.View"),
        ("GET", "api/hr/attendance/summary", "Hr.View"),
        ("GET", "api/hr/attendance/today", "Hr.View"),
        ("POST", "api/hr/attendance", "Hr.Attendance"),
        ("POST", "api/hr/attendance/bulk", "Hr.Attendance"),
        ("GET", "api/hr/leave", "Hr.View"),
        ("GET", "api/hr/leave/balances", "Hr.View"),
        ("POST", "api/hr/leave", "Hr.Attendance"),
        ("POST", "api/hr/leave/{id:guid}/decide", "Hr.Leave"),
        ("POST", "api/hr/leave/{id:guid}/cancel", "Hr.Leave"),
        ("GET", "api/hr/sales-targets", "Hr.View"),
        ("POST", "api/hr/sales-targets", "Hr.Manage"),
        ("DELETE", "api/hr/sales-targets/{id:guid}", "Hr.Manage"),
        // The monthly payroll lifecycle: run, post, pay.
        ("GET", "api/hr/payroll", "Hr.View"),
        ("GET", "api/hr/payroll/{id:guid}", "Hr.View"),
        ("POST", "api/hr/payroll/run", "Hr.Payroll"),
        ("POST", "api/hr/payroll/{id:guid}/post", "Hr.Payroll"),
        ("POST", "api/hr/payroll/{id:guid}/pay", "Hr.Payroll"),
        ("GET", "api/hr/payroll/deductions", "Hr.View"),
        ("POST", "api/hr/payroll/deductions/settle", "Hr.Payroll"),
        // Hand-entered payslip lines.
        ("POST", "api/hr/payroll/{id:guid}/payslips/{payslipId:guid}/lines", "Hr.Payroll"),
        ("DELETE", "api/hr/payroll/{id:guid}/payslips/{payslipId:guid}/lines/{lineId:guid}", "Hr.Payroll"),

        // Notifications: templates, sends and logs.
        ("GET", "api/notifications/templates", "Notification.View"),
        ("POST", "api/notifications/templates", "Notification.Manage"),
        ("PUT", "api/notifications/templates/{id:guid}", "Notification.Manage"),
        ("POST", "api/notifications/templates/defaults", "Notification.Manage"),
        ("POST", "api/notifications/send", "Notification.Send"),
        ("GET", "api/notifications/logs", "Notification.View"),
        ("GET", "api/notifications/logs/summary", "Notification.View"),
        ("GET", "api/notifications/parties/{partyId:guid}/messages", "Notification.View"),
        // Opens the customer's own WhatsApp chat with the rendered message.
        ("POST", "api/notifications/parties/{partyId:guid}/handoff", "Party.Read"),
        ("POST", "api/notifications/parties/{partyId:guid}/email", "Notification.Send"),
        ("GET", "api/notifications/campaigns", "Notification.View"),
        ("POST", "api/notifications/campaigns", "Notification.Campaign"),
        ("POST", "api/notifications/campaigns/{id:guid}/dispatch", "Notification.Campaign"),
        // The pay-due reminder.
        ("GET", "api/notifications/due-reminder", "Notification.View"),
        // The test shot on that page's preview button needs the same permission the page asks for.
        ("POST", "api/notifications/due-reminder/preview", "Notification.View"),
        ("PUT", "api/notifications/due-reminder", "Notification.Campaign"),
        // The event SMS: one toggle per event.
        ("GET", "api/notifications/instant-sms", "Notification.View"),
        ("GET", "api/notifications/instant-sms/recent", "Notification.View"),
        ("PUT", "api/notifications/instant-sms", "Notification.Campaign"),

        // SMS credits: a tenant's own balance and top-ups, under Sms.*.
        ("GET", "api/sms/balance", "Sms.View"),
        ("GET", "api/sms/statement", "Sms.View"),
        ("GET", "api/sms/quote", "Sms.View"),
        // The buy form's sum, priced before anything is written.
        ("POST", "api/sms/measure", "Sms.View"),
        ("GET", "api/sms/topups", "Sms.View"),
        ("POST", "api/sms/topups", "Sms.Buy"),
        ("POST", "api/sms/relay", "Notification.Send"),

        // Payment reminders: read with Notification.View, written with Notification.Manage.
        ("GET", "api/reminders", "Notification.View"),
        ("GET", "api/reminders/party/{partyId:guid}", "Notification.View"),
        ("POST", "api/reminders", "Notification.Manage"),
        ("DELETE", "api/reminders/{id:guid}", "Notification.Manage"),

        // Settlement reads ride Payment.List.
        ("GET", "api/payments/open-documents", "Payment.List"),
        ("GET", "api/payments", "Payment.List"),
        ("GET", "api/payments/summary", "Payment.List"),
        ("GET", "api/payments/cheques", "Payment.List"),
        ("GET", "api/payments/cheques/due", "Payment.List"),
        ("POST", "api/payments/settle-foreign-rounding", "Payment.Create"),
        ("POST", "api/payments/{id:guid}/cheque/clear", "Payment.Cancel"),
        ("POST", "api/payments/{id:guid}/cheque/bounce", "Payment.Cheque.Bounce"),
        ("POST", "api/payments/{id:guid}/cheque/bounce-charge/undo", "Payment.Cheque.Bounce"),

        ("GET", "api/payments/accounts", "Payment.List"),
        // Every screen that takes or pays money reads this list.
        ("GET", "api/payments/accounts", "Payment.Create"),
        ("GET", "api/payments/accounts", "Sales.Create"),
        ("GET", "api/payments/accounts", "Purchase.Create"),
        ("GET", "api/payments/accounts", "Expense.Create"),
        ("GET", "api/payments/accounts", "Hr.Payroll"),
        ("POST", "api/payments/accounts", "Payment.List"),

        // Cash match: count the drawer and reconcile it against the recording.
        ("GET", "api/payments/accounts/{accountId:guid}/counts", "Payment.List"),
        ("POST", "api/payments/accounts/{accountId:guid}/counts", "Payment.Create"),
        ("GET", "api/payments/accounts/{accountId:guid}/day", "Cash.Reconcile"),
        ("GET", "api/payments/accounts/{accountId:guid}/day", "Payment.List"),
        // Read-only activity list for the reconcile screen.
        ("GET", "api/payments/accounts/{accountId:guid}/day/transactions", "Cash.Reconcile"),
        ("GET", "api/payments/accounts/{accountId:guid}/day/transactions", "Payment.List"),
        ("GET", "api/payments/accounts/{accountId:guid}/matches", "Cash.Reconcile"),
        ("GET", "api/payments/accounts/{accountId:guid}/matches", "Payment.List"),
        ("GET", "api/payments/accounts/{accountId:guid}/matches/{matchId:guid}", "Cash.Reconcile"),
        ("GET", "api/payments/accounts/{accountId:guid}/matches/{matchId:guid}", "Payment.List"),
        ("POST", "api/payments/accounts/{accountId:guid}/matches", "Cash.Reconcile"),
        // Every cash-like account's unreconciled money — the reconcile page's picker. Read-only.
        ("GET", "api/payments/cash-match", "Cash.Reconcile"),
        ("GET", "api/payments/cash-match", "Payment.List"),

        // Account maintenance: edit and soft-delete an existing account.
        ("PUT", "api/payments/accounts/{id:guid}", "Payment.List"),
        ("DELETE", "api/payments/accounts/{id:guid}", "Payment.List"),
        ("POST", "api/payments", "Payment.Create"),
        // A payment can be cancelled in full, or corrected.
        ("POST", "api/payments/{id:guid}/cancel", "Payment.Cancel"),
        ("POST", "api/payments/{id:guid}/correct", "Payment.Cancel"),
        ("POST", "api/payments/{id:guid}/correct-money", "Payment.Cancel"),

        // Cashbook: the non-party money rows. Expense.List to read, Expense.Create to create,
        // Expense.Cancel to unwind one.
        ("GET", "api/cashbook/entries", "Expense.List"),
        ("GET", "api/cashbook/entries/summary", "Expense.List"),
        ("GET", "api/cashbook/entries/{id:guid}", "Expense.List"),
        ("GET", "api/cashbook/categories", "Expense.List"),
        ("POST", "api/cashbook/entries", "Expense.Create"),
        ("POST", "api/cashbook/entries/{id:guid}/cancel", "Expense.Cancel"),
        ("POST", "api/cashbook/entries/{id:guid}/correct", "Expense.Cancel"),
        ("POST", "api/cashbook/categories", "Expense.Create"),
        ("PUT", "api/cashbook/categories/{id:guid}", "Expense.Create"),
        ("DELETE", "api/cashbook/categories/{id:guid}", "Expense.Create"),

        // Recurring money rows.
        ("GET", "api/cashbook/recurring", "Expense.List"),
        ("POST", "api/cashbook/recurring", "Expense.Create"),
        ("PUT", "api/cashbook/recurring/{id:guid}", "Expense.Create"),
        ("DELETE", "api/cashbook/recurring/{id:guid}", "Expense.Create"),
        ("POST", "api/cashbook/recurring/{id:guid}/record", "Expense.Create"),
        ("POST", "api/cashbook/recurring/{id:guid}/skip", "Expense.Create"),

        // Parameters registry — Parameter.Manage gates the editor routes.
        ("POST", "api/parameters", "Parameter.Manage"),
        ("PUT", "api/parameters/{id:guid}", "Parameter.Manage"),
        ("DELETE", "api/parameters/{id:guid}", "Parameter.Manage"),
        ("PUT", "api/settings", "Settings.Manage"),
        ("PUT", "api/settings/print", "Settings.Manage"),
        // The online store's switches and the storefront products' visibility.
        ("GET", "api/store/settings", "Settings.View"),
        ("PUT", "api/store/settings", "Settings.Manage"),
        ("GET", "api/store/products", "Settings.View"),
        ("PUT", "api/store/products/visibility", "Settings.Manage"),
        // Store orders enter through the Sales tab.
        ("GET", "api/store/orders", "Sales.List"),
        ("GET", "api/store/orders/new-count", "Sales.List"),
        ("POST", "api/store/orders/{id:guid}/status", "Sales.Quote"),
        ("POST", "api/store/orders/{id:guid}/quotation", "Sales.Quote"),
        ("POST", "api/store/orders/{id:guid}/status", "Sales.Create"),
        ("GET", "api/store/orders/{id:guid}", "Sales.List"),
        ("PUT", "api/store/orders/{id:guid}", "Sales.Create"),
        ("PUT", "api/store/orders/{id:guid}", "Sales.Quote"),
        ("POST", "api/store/orders/{id:guid}/deliver", "Sales.Create"),

        // The storefront invoice link reads as the invoice itself.
        ("GET", "api/store/invoice-link/{invoiceId:guid}", "Sales.Read"),

        ("PUT", "api/settings/navigation", "Settings.Manage"),

        // Medicine catalog selector: rides Product.Create.
        ("GET", "api/catalog/medicines", "Product.Create"),
        ("GET", "api/catalog/medicines/{id:guid}", "Product.Create"),

        // Media: uploading and reading need Media.Upload; deleting needs Media.Delete.
        ("POST", "api/media/images", "Media.Upload"),
        ("POST", "api/media/files", "Media.Upload"),
        ("GET", "api/media/{id:guid}", "Media.Upload"),
        ("DELETE", "api/media/{id:guid}", "Media.Delete"),
        ("GET", "api/members", "Member.View"),

        // Team learning board — manager-only, like everything on the Team workspace.
        ("GET", "api/learning/team", "Member.View"),

        // The activity feed and its CSV export.
        ("GET", "api/activity", "Audit.View"),
        ("GET", "api/activity/export", "Audit.View"),

        // The approval inbox: who may decide another staff member's held action.
        ("GET", "api/approvals", "Approval.Decide"),
        ("GET", "api/approvals/pending-count", "Approval.Decide"),
        ("PUT", "api/approvals/policy", "Approval.Decide"),
        ("POST", "api/approvals/{id:guid}/approve", "Approval.Decide"),
        ("POST", "api/approvals/{id:guid}/reject", "Approval.Decide"),
        ("POST", "api/members", "Member.Manage"),
        ("PUT", "api/members/{id:guid}", "Member.Manage"),
        ("DELETE", "api/members/{id:guid}", "Member.Manage"),
        // The plan and billing-period choice: whoever may pay may choose the period.
        ("POST", "api/subscription/select-plan", "Billing.Subscribe"),

        // Subscription payments and lifetime licences.
        ("POST", "api/subscription/payments", "Billing.Subscribe"),
        ("GET", "api/subscription/lifetime", "Billing.Subscribe"),
        ("POST", "api/subscription/lifetime/cloud-sync", "Billing.Subscribe"),

        // Manual payment verification: portal operators only.
        ("GET", "api/admin/billing/payments/pending", "Billing.VerifyPayments"),
        // Recent decisions, both ways.
        ("GET", "api/admin/billing/payments/reviewed", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/payments/{id:guid}/verify", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/payments/{id:guid}/reject", "Billing.VerifyPayments"),

        // Subscription plan management — its own platform-admin permission.
        ("GET", "api/admin/billing/plans", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/plans", "Billing.ManagePlans"),
        ("PUT", "api/admin/billing/plans/{id:guid}", "Billing.ManagePlans"),
        // Desktop licences and their agreements use the same permission.
        ("GET", "api/admin/billing/desktop-licenses", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/desktop-licenses", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/desktop-licenses/{id:guid}", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/desktop-licenses/agreement-settings", "Billing.ManagePlans"),
        ("PUT", "api/admin/billing/desktop-licenses/agreement-settings", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/desktop-licenses/{id:guid}/agreement", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/desktop-licenses/{id:guid}/agreement/email", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/desktop-licenses/sync", "Billing.ManagePlans"),
        ("PUT", "api/admin/billing/desktop-licenses/{id:guid}", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/desktop-licenses/{id:guid}/activations/{activationId:guid}/deactivate", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/desktop-licenses/{id:guid}/revoke", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/desktop-licenses/{id:guid}/reinstate", "Billing.ManagePlans"),
        // Desktop payment verification reuses Billing.VerifyPayments; hardware sales, stock,
        // orders and warranties sit under Billing.ManagePlans / Billing.VerifyPayments.
        ("GET", "api/admin/billing/desktop-payments", "Billing.VerifyPayments"),
        ("GET", "api/admin/billing/desktop-payments/summary", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/desktop-payments/{id:guid}/verify", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/desktop-payments/{id:guid}/reject", "Billing.VerifyPayments"),
        // Undo a wrong verified verdict.
        ("POST", "api/admin/billing/desktop-payments/{id:guid}/refund", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/desktop-payments/licenses/{licenseId:guid}", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/hardware/products", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/hardware/products", "Billing.ManagePlans"),
        ("PUT", "api/admin/billing/hardware/products/{id:guid}", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/hardware/products/{id:guid}/stock", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/hardware/products/{id:guid}/receive", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/hardware/products/{id:guid}/movements", "Billing.ManagePlans"),
        // The desktop-hardware profit.
        ("GET", "api/admin/billing/hardware/profit", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/hardware/bundles", "Billing.ManagePlans"),
        ("POST", "api/admin/billing/hardware/bundles", "Billing.ManagePlans"),
        ("PUT", "api/admin/billing/hardware/bundles/{id:guid}", "Billing.ManagePlans"),
        // Which plans a hardware bundle may be made to satisfy.
        ("GET", "api/admin/billing/hardware/plan-options", "Billing.ManagePlans"),
        // A product photo upload.
        ("POST", "api/admin/billing/hardware/image", "Billing.ManagePlans"),
        ("GET", "api/admin/billing/hardware/orders", "Billing.VerifyPayments"),
        ("GET", "api/admin/billing/hardware/orders/summary", "Billing.VerifyPayments"),
        ("GET", "api/admin/billing/hardware/orders/{id:guid}", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/hardware/orders/{id:guid}/confirm", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/hardware/orders/{id:guid}/ship", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/hardware/orders/{id:guid}/deliver", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/hardware/orders/{id:guid}/cancel", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/hardware/orders/{id:guid}/reject", "Billing.VerifyPayments"),
        ("PUT", "api/admin/billing/hardware/orders/{id:guid}/shipping-cost", "Billing.VerifyPayments"),
        ("GET", "api/admin/billing/hardware/warranties", "Billing.VerifyPayments"),
        ("PUT", "api/admin/billing/hardware/warranties/{id:guid}/serial", "Billing.VerifyPayments"),
        ("POST", "api/admin/billing/hardware/warranties/{id:guid}/claims", "Billing.VerifyPayments"),
        ("PUT", "api/admin/billing/hardware/claims/{id:guid}", "Billing.VerifyPayments"),
        // Hardware settings: an operator-only permission.
        ("GET", "api/admin/billing/hardware/settings", "Billing.ManageSettings"),
        ("PUT", "api/admin/billing/hardware/settings", "Billing.ManageSettings"),

        // Payment settings, payment methods and the payment image: Billing.ManageSettings.
        ("GET", "api/admin/billing/payment-settings", "Billing.ManageSettings"),
        ("PUT", "api/admin/billing/payment-settings", "Billing.ManageSettings"),
        ("GET", "api/admin/billing/payment-methods", "Billing.ManageSettings"),
        ("PUT", "api/admin/billing/payment-methods", "Billing.ManageSettings"),
        ("POST", "api/admin/billing/payment-settings/image", "Billing.ManageSettings"),
        ("GET", "api/subscription/coupon-preview", "Billing.Subscribe"),

        // Per-account access overrides: read with Member.View, written with Member.Manage.
        ("GET", "api/members/access-catalog", "Member.View"),
        ("GET", "api/members/{id:guid}/access", "Member.View"),
        ("PUT", "api/members/{id:guid}/access", "Member.Manage"),

        // The team workspace's policies, gated like the per-account editor.
        ("GET", "api/team/policies", "Member.Manage"),
        ("POST", "api/team/policies", "Member.Manage"),
        ("PUT", "api/team/policies/{id:guid}", "Member.Manage"),
        ("DELETE", "api/team/policies/{id:guid}", "Member.Manage"),

        // Admin CRUD for the coupon catalogue itself — separate from the redemption-side
        // `Sales.Coupons` permission.
        ("GET", "api/admin/billing/coupons", "Billing.ManageCoupons"),
        ("POST", "api/admin/billing/coupons", "Billing.ManageCoupons"),
        ("PUT", "api/admin/billing/coupons/{id:guid}", "Billing.ManageCoupons"),
        ("GET", "api/admin/billing/coupons/{id:guid}/redemptions", "Billing.ManageCoupons"),

        // SMS credits, the operator's control surface: Platform.ManageSms.
        ("GET", "api/admin/sms/status",  "Platform.ManageSms"),
        ("GET", "api/admin/sms/log",          "Platform.ManageSms"),
        // The sending queue, its runs.
        ("GET", "api/admin/sms/queue", "Platform.ManageSms"),
        ("PUT", "api/admin/sms/settings",     "Platform.ManageSms"),
        ("POST", "api/admin/sms/test",            "Platform.ManageSms"),
        ("GET", "api/admin/sms/topups",          "Platform.ManageSms"),
        ("POST", "api/admin/sms/topups/{id:guid}/verify", "Platform.ManageSms"),
        ("POST", "api/admin/sms/topups/{id:guid}/reject", "Platform.ManageSms"),
        ("GET", "api/admin/sms/accounts/{ownerUserId:guid}",        "Platform.ManageSms"),
        ("POST", "api/admin/sms/accounts/adjust", "Platform.ManageSms"),
        ("POST", "api/admin/sms/topups/manual",     "Platform.ManageSms"),
        ("GET", "api/admin/sms/summary", "Platform.ManageSms"),
        ("GET", "api/admin/sms/accounts/search", "Platform.ManageSms"),

        // Platform directory
        ("GET", "api/admin/platform/users", "Aegis.User.List"),
        // Bulk actions on the user list: any of the platform roles.
        ("POST", "api/admin/platform/users/unverified", "Platform.ViewOverview"),
        ("POST", "api/admin/platform/users/unverified", "Platform.Impersonate"),
        ("POST", "api/admin/platform/users/unverified", "Platform.PurgeData"),
        ("POST", "api/admin/platform/users/unverified", "Aegis.User.List"),
        ("POST", "api/admin/platform/users/plans", "Platform.ViewOverview"),
        ("POST", "api/admin/platform/users/plans", "Platform.Impersonate"),
        ("POST", "api/admin/platform/users/plans", "Platform.PurgeData"),
        ("POST", "api/admin/platform/users/plans", "Aegis.User.List"),

        // Aegis audit log — a portal-operator concern, not a tenant one.
        ("GET", "api/admin/audit", "Aegis.Audit.Read"),
        ("GET", "api/admin/audit/retention", "Aegis.Audit.Read"),
        ("GET", "api/admin/platform/overview", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/messaging", "Platform.ViewOverview"), // WhatsApp/email send volume (all / by method / by plan / monthly trend)
        ("GET", "api/admin/platform/messaging/day",  "Platform.ViewOverview"), // the same day, sent vs outcome, for one method
        ("GET", "api/admin/platform/health", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/revenue", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/growth", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/retention", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/trend", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/channels", "Platform.ViewOverview"), // acquisition funnel by traffic source
        ("GET", "api/admin/platform/income", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/costs", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/costs/summary", "Platform.ViewOverview"),
        ("POST", "api/admin/platform/costs", "Billing.ManageSettings"),
        ("PUT", "api/admin/platform/costs/{id:guid}", "Billing.ManageSettings"),
        ("DELETE", "api/admin/platform/costs/{id:guid}", "Billing.ManageSettings"),
        ("GET", "api/admin/platform/businesses", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/businesses/summary", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/subscriptions", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/subscriptions/{ownerId:guid}", "Platform.ViewOverview"),
        ("POST", "api/admin/platform/subscriptions/{ownerId:guid}/suspend", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/subscriptions/{ownerId:guid}/resume", "Platform.ManageSubscriptions"),
        ("GET", "api/admin/platform/subscriptions/{ownerId:guid}/migration-preview", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/subscriptions/{ownerId:guid}/change-plan", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/subscriptions/{ownerId:guid}/grant", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/subscriptions/{ownerId:guid}/add-free-months", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/users/{userId:guid}/verify-email", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/announcements", "Platform.ManageSubscriptions"),
        ("GET", "api/admin/platform/announcements", "Platform.ManageSubscriptions"),
        ("GET", "api/admin/platform/accounts/{userId:guid}", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/accounts/{userId:guid}", "Platform.Impersonate"),
        ("GET", "api/admin/platform/accounts/{userId:guid}", "Platform.PurgeData"),

        // Customer outreach: Platform.SendEmail, never a tenant grant.
        ("GET", "api/admin/platform/outreach", "Platform.SendEmail"),
        ("GET", "api/admin/platform/outreach/templates", "Platform.SendEmail"),
        ("GET", "api/admin/platform/outreach/recipients", "Platform.SendEmail"),
        ("POST", "api/admin/platform/outreach/preview", "Platform.SendEmail"),
        ("POST", "api/admin/platform/outreach/send", "Platform.SendEmail"),
        ("GET", "api/admin/platform/outreach/log", "Platform.SendEmail"),
        ("GET", "api/admin/platform/outreach/welcome", "Platform.SendEmail"),
        ("GET", "api/admin/platform/outreach/automation", "Platform.SendEmail"),
        ("PUT", "api/admin/platform/outreach/automation", "Platform.SendEmail"),
        // The campaign cockpit: create/cancel/review campaigns and their WhatsApp sends.
        ("GET", "api/admin/platform/campaigns/setup", "Platform.SendEmail"),
        ("POST", "api/admin/platform/campaigns/preview", "Platform.SendEmail"),
        ("POST", "api/admin/platform/campaigns/audience", "Platform.SendEmail"),
        ("POST", "api/admin/platform/campaigns", "Platform.SendEmail"),
        ("GET", "api/admin/platform/campaigns", "Platform.SendEmail"),
        ("GET", "api/admin/platform/campaigns/{id:guid}", "Platform.SendEmail"),
        ("GET", "api/admin/platform/campaigns/{id:guid}/recipients", "Platform.SendEmail"),
        ("POST", "api/admin/platform/campaigns/{id:guid}/cancel", "Platform.SendEmail"),
        ("GET", "api/admin/platform/campaigns/{id:guid}/whatsapp", "Platform.SendEmail"),
        ("POST", "api/admin/platform/campaigns/{id:guid}/whatsapp/{recipientId:guid}/sent", "Platform.SendEmail"),

        // Platform content: reviews and videos.
        ("GET", "api/admin/platform/reviews", "Platform.ManageContent"),
        ("POST", "api/admin/platform/reviews", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/reviews/{id:guid}", "Platform.ManageContent"),
        ("DELETE", "api/admin/platform/reviews/{id:guid}", "Platform.ManageContent"),
        ("POST", "api/admin/platform/reviews/image", "Platform.ManageContent"),
        ("GET", "api/admin/platform/videos", "Platform.ManageContent"),
        ("POST", "api/admin/platform/videos", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/videos/{id:guid}", "Platform.ManageContent"),
        ("DELETE", "api/admin/platform/videos/{id:guid}", "Platform.ManageContent"),
        ("POST", "api/admin/platform/videos/upload", "Platform.ManageContent"),

        // Blog: platform-owned.
        ("GET", "api/admin/platform/blog", "Platform.ManageContent"),
        ("GET", "api/admin/platform/blog/{id:guid}", "Platform.ManageContent"),
        ("POST", "api/admin/platform/blog", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/blog/{id:guid}", "Platform.ManageContent"),
        ("DELETE", "api/admin/platform/blog/{id:guid}", "Platform.ManageContent"),
        ("POST", "api/admin/platform/blog/image", "Platform.ManageContent"),
        ("GET", "api/admin/platform/site-contact", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/site-contact", "Platform.ManageContent"),
        // The demo templates.
        ("GET", "api/admin/demo", "Platform.ManageContent"),
        ("PUT", "api/admin/demo/templates/{trade}", "Platform.ManageContent"),
        ("DELETE", "api/admin/demo/templates/{trade}", "Platform.ManageContent"),
        ("GET", "api/admin/platform/audit-retention", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/audit-retention", "Platform.ManageContent"),
        ("GET", "api/admin/platform/signup-policy", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/signup-policy", "Platform.ManageContent"),
        ("GET", "api/admin/platform/desktop-releases", "Platform.ManageContent"),
        ("POST", "api/admin/platform/desktop-releases", "Platform.ManageContent"),
        ("POST", "api/admin/platform/desktop-releases/upload", "Platform.ManageContent"),
        ("PUT", "api/admin/platform/desktop-releases/{id:guid}", "Platform.ManageContent"),
        ("DELETE", "api/admin/platform/desktop-releases/{id:guid}", "Platform.ManageContent"),

        // Error visibility — ViewOverview reads, ManageContent clears.
        ("GET", "api/admin/platform/errors", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/errors/summary", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/errors/{id:guid}", "Platform.ViewOverview"),
        ("POST", "api/admin/platform/errors/clear", "Platform.ManageContent"),

        // IP bans: an operational right, Platform.ManageSubscriptions.
        ("GET", "api/admin/platform/ip-bans", "Platform.ManageSubscriptions"),
        ("POST", "api/admin/platform/ip-bans", "Platform.ManageSubscriptions"),
        ("DELETE", "api/admin/platform/ip-bans/{id:guid}", "Platform.ManageSubscriptions"),

        // Product funnel analytics, never a tenant grant.
        ("GET", "api/admin/platform/funnel", "Platform.ViewOverview"),

        // Unfinished checkouts.
        ("GET", "api/admin/platform/checkouts", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/checkouts/stats", "Platform.ViewOverview"),
        ("PUT", "api/admin/platform/checkouts/{id:guid}", "Platform.SendEmail"),

        // Website leads: form submissions from the public sales pages.
        ("GET", "api/admin/platform/leads", "Platform.ViewOverview"),
        ("GET", "api/admin/platform/leads/stats", "Platform.ViewOverview"),
        ("PUT", "api/admin/platform/leads/{id:guid}", "Platform.SendEmail"),
        ("DELETE", "api/admin/platform/leads/{id:guid}", "Platform.SendEmail"),
        ("POST", "api/admin/platform/leads/{id:guid}/contact", "Platform.SendEmail"),
        ("POST", "api/admin/platform/leads/campaign", "Platform.ManageSms"),
        // Tracking config — its own permission, never a tenant grant.
        ("GET", "api/admin/platform/tracking", "Platform.ManageTracking"),
        ("PUT", "api/admin/platform/tracking", "Platform.ManageTracking"),
        ("GET", "api/admin/platform/tracking/report", "Platform.ManageTracking"),
        ("GET", "api/admin/platform/tracking/acquisition", "Platform.ManageTracking"),
        ("POST", "api/admin/platform/tracking/events/{id:guid}/retry", "Platform.ManageTracking"),
        ("POST", "api/admin/platform/tracking/send-missed", "Platform.ManageTracking"),
        ("GET", "api/admin/platform/tracking/campaigns", "Platform.ManageTracking"),
        ("POST", "api/admin/platform/tracking/campaigns/sync-meta", "Platform.ManageTracking"),
        ("POST", "api/admin/platform/tracking/campaigns/spend", "Platform.ManageTracking"),

        // Support sessions: Platform.Impersonate (account and business lookups also PurgeData).
        ("POST", "api/admin/platform/support/sessions", "Platform.Impersonate"),
        ("POST", "api/admin/platform/support/sessions/{id:guid}/renew", "Platform.Impersonate"),
        ("POST", "api/admin/platform/support/sessions/{id:guid}/end", "Platform.Impersonate"),
        ("GET", "api/admin/platform/support/sessions", "Platform.Impersonate"),
        ("GET", "api/admin/platform/support/businesses/{businessId:guid}/accounts", "Platform.Impersonate"),
        ("GET", "api/admin/platform/support/accounts", "Platform.Impersonate"), // any of the operator's accounts, not just this business's
        ("GET", "api/admin/platform/support/accounts", "Platform.PurgeData"),     // same lookup, operator's own accounts, not a single businesses's
        ("GET", "api/admin/platform/businesses", "Platform.Impersonate"), // the chooser's "pick a business first" picker list
        ("GET", "api/admin/platform/businesses", "Platform.PurgeData"),   // same lookup, purge.html's target picker

        // Data purge: Platform.PurgeData.
        ("POST", "api/admin/platform/data/businesses/{businessId:guid}/purge", "Platform.PurgeData"),
        ("POST", "api/admin/platform/data/accounts/{userId:guid}/purge", "Platform.PurgeData"),
        ("GET", "api/admin/platform/data/purge-queue", "Platform.PurgeData"),
        ("GET", "api/subscription/upgrade-preview", "Billing.Subscribe"),

        // Affiliate program: the portal user's own affiliate account, under Affiliate.Portal.
        ("GET", "api/affiliate/me", "Affiliate.Portal"),
        ("POST", "api/affiliate/join", "Affiliate.Portal"),
        ("PUT", "api/affiliate/payout-account", "Affiliate.Portal"),
        ("POST", "api/affiliate/codes", "Affiliate.Portal"),
        ("PUT", "api/affiliate/codes/{couponId:guid}", "Affiliate.Portal"),
        ("GET", "api/affiliate/referrals", "Affiliate.Portal"),
        ("GET", "api/affiliate/commissions", "Affiliate.Portal"),
        ("GET", "api/affiliate/payouts", "Affiliate.Portal"),
        ("POST", "api/affiliate/payouts", "Affiliate.Portal"),
        ("GET", "api/affiliate/trend", "Affiliate.Portal"),

        // Operator affiliate console: Affiliate.Manage.
        ("GET", "api/admin/affiliates", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/settings", "Affiliate.Manage"),
        ("PUT", "api/admin/affiliates/settings", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/overview", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/referrals", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/commissions", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/payouts", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/payouts/{id:guid}/approve", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/payouts/{id:guid}/paid", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/payouts/{id:guid}/reject", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/{id:guid}", "Affiliate.Manage"),
        ("PUT", "api/admin/affiliates/{id:guid}", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/{id:guid}/status", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/{id:guid}/codes", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/{id:guid}/codes", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/{id:guid}/attribute", "Affiliate.Manage"),
        ("POST", "api/admin/affiliates/{id:guid}/payouts", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/access", "Affiliate.Manage"),
        ("PUT", "api/admin/affiliates/access", "Affiliate.Manage"),
        ("GET", "api/admin/affiliates/customers", "Affiliate.Manage"),

        // Chart of accounts, capital and assets: Accounting.* permissions.
        ("GET", "api/accounting/accounts", "Accounting.ViewAccounts"),
        // The same GL-account pick-list for report readers.
        ("GET", "api/accounting/accounts", "Reports.View"),
        ("POST", "api/accounting/accounts", "Accounting.ManageAccounts"),
        ("PUT", "api/accounting/accounts/{id:guid}", "Accounting.ManageAccounts"),
        ("DELETE", "api/accounting/accounts/{id:guid}", "Accounting.ManageAccounts"),
        ("GET", "api/accounting/vat", "Reports.View"),
        ("GET", "api/accounting/vat/{year:int}/{month:int}", "Reports.View"),
        ("POST", "api/accounting/vat/payments", "Accounting.PostJournal"),
        ("POST", "api/accounting/vat/payments/{id:guid}/cancel", "Accounting.PostJournal"),
        ("PUT", "api/accounting/books-lock", "Accounting.ManageAccounts"),
        ("GET", "api/capital/summary", "Accounting.ViewAccounts"),
        ("GET", "api/capital/owner-equity", "Accounting.ViewAccounts"),
        ("POST", "api/capital/owner-equity", "Accounting.ManageAccounts"),
        ("GET", "api/capital/loans", "Accounting.ViewAccounts"),
        ("POST", "api/capital/loans", "Accounting.ManageAccounts"),
        ("GET", "api/capital/loans/{id:guid}/schedule", "Accounting.ViewAccounts"),
        ("GET", "api/capital/loans/{id:guid}/repayments", "Accounting.ViewAccounts"),
        ("POST", "api/capital/loans/{id:guid}/repay", "Accounting.ManageAccounts"),
        // Record a scheduled instalment as paid.
        ("POST", "api/capital/loans/{id:guid}/pay-installment", "Accounting.ManageAccounts"),
        ("GET", "api/assets/summary", "Accounting.ViewAccounts"),
        ("GET", "api/assets", "Accounting.ViewAccounts"),
        ("POST", "api/assets", "Accounting.ManageAccounts"),
        ("POST", "api/assets/depreciation/run", "Accounting.ManageAccounts"),
        ("POST", "api/assets/{id:guid}/dispose", "Accounting.ManageAccounts"),
        ("PUT", "api/assets/{id:guid}", "Accounting.ManageAccounts"),
        ("POST", "api/assets/{id:guid}/cancel", "Accounting.ManageAccounts"),
        ("PUT", "api/capital/owner-equity/{id:guid}", "Accounting.ManageAccounts"),
        ("POST", "api/capital/owner-equity/{id:guid}/cancel", "Accounting.ManageAccounts"),
        ("PUT", "api/capital/loans/{id:guid}", "Accounting.ManageAccounts"),
        ("POST", "api/capital/loans/{id:guid}/cancel", "Accounting.ManageAccounts"),
        // Reports ride Reports.View; some also open to the screen's own readers.
        ("GET", "api/reports/trial-balance", "Reports.View"),
        ("GET", "api/reports/profit-and-loss", "Reports.View"),
        ("GET", "api/reports/daybook", "Reports.View"),
        ("GET", "api/reports/commission", "Reports.View"),
        ("GET", "api/reports/referral-commission", "Reports.View"),
        ("GET", "api/reports/payroll", "Reports.View"),
        ("GET", "api/reports/loyalty", "Reports.View"),
        ("GET", "api/reports/warranty", "Reports.View"),
        ("GET", "api/reports/assets", "Reports.View"),
        ("GET", "api/reports/liabilities", "Reports.View"),
        ("GET", "api/reports/stock-summary", "Reports.View"),
        ("GET", "api/reports/stock-summary", "Inventory.View"),
        ("GET", "api/reports/stock-summary", "Sales.Create"),
        ("GET", "api/reports/stock-locations", "Reports.View"),
        ("GET", "api/reports/stock-locations", "Inventory.View"),
        ("GET", "api/reports/stock-locations", "Sales.Create"),
        ("GET", "api/reports/stock-movements", "Inventory.View"),
        ("GET", "api/reports/stock-movements/feed", "Inventory.View"),
        ("GET", "api/reports/ageing", "Reports.View"),

        // The flat, filterable sales/purchase lists.
        ("GET", "api/reports/sales", "Reports.View"),
        ("GET", "api/reports/purchases", "Reports.View"),
        ("GET", "api/reports/sales-returns", "Reports.View"),
        ("GET", "api/reports/purchase-returns", "Reports.View"),
        ("GET", "api/reports/tax-sales", "Reports.View"),
        ("GET", "api/reports/tax-purchases", "Reports.View"),
        ("GET", "api/reports/transactions", "Reports.View"),
        ("GET", "api/reports/discount", "Reports.View"),
        ("GET", "api/reports/product-performance", "Reports.View"),
        ("GET", "api/reports/category-performance", "Reports.View"),
        ("GET", "api/reports/slow-stock", "Reports.View"),
        ("GET", "api/reports/stock-by-location", "Reports.View"),
        ("GET", "api/reports/stock-by-location", "Inventory.View"),
        ("GET", "api/reports/peak-hours", "Reports.View"),
        // Profit target: read with Reports.View, set by Settings.Manage.
        ("GET", "api/profit-plan/{month}", "Reports.View"),
        ("PUT", "api/profit-plan/{month}", "Settings.Manage"),
        ("DELETE", "api/profit-plan/{month}", "Settings.Manage"),
        ("GET", "api/reports/branch-performance", "Reports.View"),
        ("GET", "api/reports/counter-shifts", "Reports.View"),
        ("GET", "api/reports/online-store", "Reports.View"),
        ("GET", "api/reports/emi", "Reports.View"),
        ("GET", "api/reports/product-analysis", "Reports.View"),
        ("GET", "api/reports/sales-forecast", "Reports.View"),
        ("GET", "api/reports/top-parties", "Reports.View"),
        ("GET", "api/reports/party-balances", "Reports.View"),
        ("GET", "api/reports/party-summary", "Reports.View"),

        ("GET", "api/reports/expense-categories", "Reports.View"),
        ("GET", "api/reports/income-categories", "Reports.View"),
        ("GET", "api/reports/cash-in-hand", "Reports.View"),
        ("GET", "api/reports/cash-in-hand", "Accounting.ViewAccounts"),
        ("GET", "api/reports/bank-statement", "Reports.View"),
        ("GET", "api/reports/bank-statement", "Accounting.ViewAccounts"),
        ("GET", "api/reports/income-expense", "Reports.View"),
        ("GET", "api/reports/income-expense", "Expense.List"),
        ("GET", "api/reports/item-list", "Reports.View"),
        ("GET", "api/reports/item-list", "Product.List"),
        ("GET", "api/reports/expiry", "Reports.View"),
        ("GET", "api/reports/lots", "Reports.View"),

        ("GET", "api/reports/expiry", "Inventory.View"),
        ("GET", "api/reports/balance-sheet", "Reports.View"),
        ("GET", "api/reports/general-ledger", "Reports.View"),
        ("GET", "api/reports/vat-return", "Reports.View"),
        ("GET", "api/reports/cash-flow", "Reports.View"),

        // A party's statement: report readers, or whoever may read the party.
        ("GET", "api/reports/party-statement", "Reports.View"),
        ("GET", "api/reports/party-statement", "Party.Read"),

        // Operator removal of an affiliate code.
        ("DELETE", "api/admin/affiliates/codes/{couponId:guid}", "Affiliate.Manage"),

        // Operator release of a departed affiliate's user.
        ("POST", "api/admin/affiliates/release-user/{userId:guid}", "Affiliate.Manage"),

        // Wiping one business's data: Platform.PurgeData, like the purge endpoints above.
        ("GET", "api/admin/platform/data/businesses/{businessId:guid}/data-wipe/preview", "Platform.PurgeData"),
        ("POST", "api/admin/platform/data/businesses/{businessId:guid}/data-wipe", "Platform.PurgeData"),

        // A single payment's full posting set: Payment.List, or the sales/purchase read keys.
        ("GET", "api/payments/{id:guid}", "Payment.List"),
        ("GET", "api/payments/{id:guid}", "Sales.Read"),
        ("GET", "api/payments/{id:guid}", "Purchase.Read"),
        ("POST", "api/payments/accounts/adjust", "Payment.List"),
        ("POST", "api/payments/accounts/transfer", "Payment.List"),
        ("PUT", "api/purchases/{id:guid}", "Purchase.Cancel"),

        // A single purchase return.
        ("GET", "api/purchases/returns/{id:guid}", "Purchase.Read"),
        // ...and its sales mirror.
        ("GET", "api/sales/returns/{id:guid}", "Sales.Read"),

        // Pay rates and logged work: Hr.View reads, Hr.Payroll writes.
        ("GET", "api/hr/pay", "Hr.View"),
        ("GET", "api/hr/pay/summary", "Hr.View"),
        ("POST", "api/hr/pay", "Hr.Payroll"),
        ("DELETE", "api/hr/pay/{id:guid}", "Hr.Payroll"),
        ("GET", "api/hr/work", "Hr.View"),
        ("POST", "api/hr/work", "Hr.Payroll"),
        // Correct the recorded classes/hours of a logged session.
        ("PUT", "api/hr/work/{id:guid}", "Hr.Payroll"),
        ("DELETE", "api/hr/work/{id:guid}", "Hr.Payroll"),

        // The drill-down of one reference: visible to whoever reads sales or purchases.
        ("GET", "api/reports/related", "Sales.Read"),
        ("GET", "api/reports/related", "Purchase.Read"),
        // Service provider statement, alongside every other provider read.
        ("GET", "api/services/providers/{id:guid}/statement", "Service.View"),
        // Store order charges: Sales.Create, or Sales.Quote.
        ("POST", "api/store/orders/{id:guid}/charges", "Sales.Create"),
        ("POST", "api/store/orders/{id:guid}/charges", "Sales.Quote"),

        // One-shot "use every recommended unit" run — Catalog.Manage like the other unit writes.
        ("POST", "api/catalog/units/sync-recommended", "Catalog.Manage"),

        // F-Commerce book span.
        ("GET", "api/f-commerce/book-span", "FCommerce.View"),
    ];

    /// <summary>method → template → permission</summary>
    private static readonly (string Method, string Template, string Permission)[] RetiredRouteRules = [
        ("GET", "api/dashboard/summary", "Reports.View"),

        // Agent settings moved from Agent.Manage to Agent.Settings.
        ("PUT", "api/agent/settings", "Agent.Manage"),

        // Settings and parameters reads.
        ("GET", "api/settings", "Settings.View"),
        ("GET", "api/settings/print", "Settings.View"),
        ("GET", "api/parameters", "Parameter.View"),
        ("GET", "api/parameters/types", "Parameter.View"),

        // Lookup table reads.
        ("GET", "api/catalog/categories", "Catalog.View"),
        ("GET", "api/catalog/brands", "Catalog.View"),
        ("GET", "api/catalog/units", "Catalog.View"),
        ("GET", "api/catalog/taxes", "Catalog.View"),
        ("GET", "api/catalog/warehouses", "Catalog.View"),

        // Cash account maintenance moved from Payment.Create to Payment.List.
        ("POST", "api/payments/accounts", "Payment.Create"),
        ("PUT", "api/payments/accounts/{id:guid}", "Payment.Create"),
        ("DELETE", "api/payments/accounts/{id:guid}", "Payment.Create"),
        ("POST", "api/payments/accounts/adjust", "Payment.Create"),
        ("POST", "api/payments/accounts/transfer", "Payment.Create"),

        // A template without the `:guid` constraint.
        ("POST", "api/agent/transactions/{id}/cancel", "Agent.Manage"),
    ];

    /// <summary>
    /// Example: ("post", "api/Sales/Returns") becomes "POST api/sales/returns".
    /// AttachRouteRulesAsync uses this form for both catalogued rows and rule tuples, and RuledKeys
    /// builds the same form.
    /// </summary>
    internal static string RouteKey(string method, string template)
        => method.ToUpperInvariant() + " " + template.ToLowerInvariant();
}
