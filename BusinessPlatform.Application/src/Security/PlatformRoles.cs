/*
 * Builds the default role bundles a business is given, each RoleSpec pairing a stored role name
 * and a display label with a description and an array of PlatformPermissions strings. Owner and
 * Partner are built by appending extras to the shared EverythingOperational array. Every other
 * role spells out its own list, so a permission added to EverythingOperational reaches only those
 * two. The arrays are built once during type initialization and exposed through All, with one
 * entry for each of the twelve name constants. No bundle holds a permission matching
 * PlatformPermissions.OperatorPermissionPrefixes and no role is named SuperAdmin, so these roles
 * never make IsOperatorAccount true.
 */
using System.Collections.Generic;
using System.Linq;

namespace BusinessPlatform.Application.Security;

/// <summary>The default system roles every business starts with. Exact permission bundles, so a
/// new permission is never granted silently — it belongs in each role's list as a decision.</summary>
public static class PlatformRoles
{
    /// <summary>
    /// Owner gets EverythingOperational plus Cost.View, Member.View, Member.Manage, Audit.View,
    /// Approval.Decide, Billing.Subscribe, Sms.Buy and Affiliate.Portal. Together that is every
    /// entry of PlatformPermissions.All except the fourteen matching an operator prefix: the nine
    /// Platform values, the four Billing values other than Subscribe, and Affiliate.Manage. None of
    /// the extras is already in EverythingOperational, so Concat adds no duplicates.
    /// </summary>
    public const string Owner = "Owner";
    /// <summary>
    /// Manager's list is written out rather than derived from EverythingOperational, so it does not
    /// pick up permissions added there. Compared with that base, it lacks Product.Delete,
    /// Party.Delete, all three Accounting values, Hr.Manage, Hr.Payroll and Branch.Manage, and it
    /// adds Cost.View. It has no Member, Audit or Approval permission.
    /// </summary>
    public const string Manager = "Manager";
    /// <summary>
    /// Accountant holds every Accounting, Payment and Expense value. On sales, purchases, parties
    /// and products it has only List and Read. It also gets FCommerce.View, Reports.View,
    /// Cost.View, Parameter.View, Media.Upload and Branch.View, but not Cash.Reconcile.
    /// </summary>
    public const string Accountant = "Accountant";
    /// <summary>
    /// Cashier can create sales, returns, quotes and payments, reconcile cash and operate a
    /// counter, and holds Booking.Manage and Agent.Manage. It has no Sales.Cancel, Payment.List,
    /// Cost.View or Reports.View.
    /// </summary>
    public const string Cashier = "Cashier";
    /// <summary>
    /// Jeweller's bundle is Cashier's product, party, sales, payment, media and counter permissions
    /// plus Jewellery.OldGold. It leaves out Jewellery.Rate, Jewellery.Making, Cash.Reconcile, and
    /// every Service, Booking and Agent permission.
    /// </summary>
    public const string Jeweller = "Jeweller";
    /// <summary>
    /// StoreKeeper covers products (without Delete), the catalogue, purchases except Purchase.LC,
    /// all three Inventory values, Warranty.Replace, both Parameter and both Media permissions, and
    /// Cost.View. It has no Sales or Payment permission.
    /// </summary>
    public const string StoreKeeper = "StoreKeeper";
    /// <summary>
    /// The stored name is "HR", so an ordinal comparison against "Hr" does not match it. The bundle
    /// is all five Hr permissions, Notification.View, Notification.Send, Reports.View and
    /// Media.Upload.
    /// </summary>
    public const string Hr = "HR";
    /// <summary>
    /// Viewer holds only List, Read and View-style values plus Audit.View and Cost.View. No entry
    /// in its bundle creates, changes or deletes anything.
    /// </summary>
    public const string Viewer = "Viewer";
    /// <summary>
    /// Supervisor takes Cashier's set without Cash.Reconcile and adds Party.Update, Sales.Cancel,
    /// Sales.Coupons, Payment.List, Expense.List, Inventory.View, Notification.View and
    /// Counter.Manage. Like Cashier, it has no Cost.View or Reports.View.
    /// </summary>
    public const string Supervisor = "Supervisor";
    /// <summary>
    /// Affiliate's bundle is the single Affiliate.Portal permission, which does not match the
    /// "Affiliate.Manage" operator prefix.
    /// </summary>
    public const string Affiliate = "Affiliate";
    /// <summary>
    /// Partner shares Owner's base and its five management extras. The whole difference between the
    /// two bundles is that Partner lacks Billing.Subscribe, Sms.Buy and Affiliate.Portal.
    /// </summary>
    public const string Partner = "Partner";

    /// <summary>
    /// SalesRep's bundle is List and Read on products and parties, Party.Create, Sales List, Read,
    /// Create and Return, Payment.Create, Media.Upload and Counter.Operate. Its display label
    /// differs from this stored name.
    /// </summary>
    public const string SalesRep = "SalesRep";

    /// <summary>
    /// Name is the stored role name, one of the constants above, and Display is the label shown for
    /// it; for Owner, Manager, Accountant and Jeweller the two are the same. Permissions is a plain
    /// array, so record equality compares it by reference: two specs listing equal permissions in
    /// different arrays are not equal.
    /// </summary>
    public sealed record RoleSpec(string Name, string Display, string Description, string[] Permissions);

    /// <summary>
    /// Holds every permission in PlatformPermissions.All except Sms.Buy, the Member, Audit,
    /// Approval and Cost values, and all Billing, Platform and Affiliate values. It must stay
    /// declared above All. Static field initializers run in textual order, so if this field came
    /// later it would still be null when All is built, and the Concat calls that read it would
    /// throw ArgumentNullException.
    /// </summary>
    private static readonly string[] EverythingOperational =
    {
        PlatformPermissions.Catalog.View, PlatformPermissions.Catalog.Manage,
        PlatformPermissions.Product.List, PlatformPermissions.Product.Read, PlatformPermissions.Product.Create, PlatformPermissions.Product.Update, PlatformPermissions.Product.Delete,
        PlatformPermissions.Party.List, PlatformPermissions.Party.Read, PlatformPermissions.Party.Create, PlatformPermissions.Party.Update, PlatformPermissions.Party.Delete,
        PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read, PlatformPermissions.Sales.Create, PlatformPermissions.Warranty.Claim, PlatformPermissions.Jewellery.Rate, PlatformPermissions.Jewellery.Making, PlatformPermissions.Jewellery.OldGold, PlatformPermissions.Sales.Cancel, PlatformPermissions.Sales.Return, PlatformPermissions.Sales.Quote, PlatformPermissions.Sales.Coupons, PlatformPermissions.Sales.CreditOverride, PlatformPermissions.FCommerce.View, PlatformPermissions.FCommerce.Import,
        PlatformPermissions.Purchase.List, PlatformPermissions.Purchase.Read, PlatformPermissions.Purchase.Create, PlatformPermissions.Purchase.Cancel, PlatformPermissions.Purchase.Return, PlatformPermissions.Purchase.LC,
        PlatformPermissions.Payment.List, PlatformPermissions.Payment.Create, PlatformPermissions.Payment.Cancel, PlatformPermissions.Payment.ChequeBounce, PlatformPermissions.Cash.Reconcile,
        PlatformPermissions.Expense.List, PlatformPermissions.Expense.Create, PlatformPermissions.Expense.Cancel,
        PlatformPermissions.Accounting.ViewAccounts, PlatformPermissions.Accounting.PostJournal, PlatformPermissions.Accounting.ManageAccounts,
        PlatformPermissions.Inventory.View, PlatformPermissions.Inventory.Adjust, PlatformPermissions.Inventory.Transfer, PlatformPermissions.Warranty.Replace,
        PlatformPermissions.Hr.View, PlatformPermissions.Hr.Manage, PlatformPermissions.Hr.Payroll, PlatformPermissions.Hr.Attendance, PlatformPermissions.Hr.Leave,
        PlatformPermissions.Service.View, PlatformPermissions.Service.Manage,
        PlatformPermissions.Booking.View, PlatformPermissions.Booking.Manage,
        PlatformPermissions.Agent.View, PlatformPermissions.Agent.Manage, PlatformPermissions.Agent.Settings,
        PlatformPermissions.Recurring.View, PlatformPermissions.Recurring.Manage,
        PlatformPermissions.Notification.View, PlatformPermissions.Notification.Send, PlatformPermissions.Notification.Manage, PlatformPermissions.Notification.Campaign,
        PlatformPermissions.Sms.View,
        PlatformPermissions.Reports.View,
        PlatformPermissions.Parameter.View, PlatformPermissions.Parameter.Manage,
        PlatformPermissions.Settings.View, PlatformPermissions.Settings.Manage,
        PlatformPermissions.Media.Upload, PlatformPermissions.Media.Delete,
        PlatformPermissions.Branch.View, PlatformPermissions.Branch.Manage,
        PlatformPermissions.Counter.Operate, PlatformPermissions.Counter.Manage,
    };

    /// <summary>The default system roles every tenant starts with.</summary>
    public static readonly IReadOnlyList<RoleSpec> All = new[]
    {
        new RoleSpec(Owner, Owner, "Full operational access across every module, plus team, billing and the affiliate programme.",
            EverythingOperational.Concat(new[]
        {
            // team, approvals, costs — the management layer on top of operations
            PlatformPermissions.Cost.View, PlatformPermissions.Member.View, PlatformPermissions.Member.Manage, PlatformPermissions.Audit.View, PlatformPermissions.Approval.Decide,
            // billing is an owner-only concern (subscription, SMS credit)
            PlatformPermissions.Billing.Subscribe, PlatformPermissions.Sms.Buy,
            // the affiliate programme is the owner's (portal-only exposure)
            PlatformPermissions.Affiliate.Portal,
        }).ToArray()),
        new RoleSpec(Partner, "Partner / Admin", "Full control of the business like the owner, including team and approvals. Billing stays with the account owner.",
            EverythingOperational.Concat(new[]
        {
            PlatformPermissions.Cost.View, PlatformPermissions.Member.View, PlatformPermissions.Member.Manage, PlatformPermissions.Audit.View, PlatformPermissions.Approval.Decide,
        }).ToArray()),
        new RoleSpec(Manager, Manager, "All operational modules and reports.", new[]
        {
            PlatformPermissions.Catalog.View, PlatformPermissions.Catalog.Manage,
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read, PlatformPermissions.Product.Create, PlatformPermissions.Product.Update,
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read, PlatformPermissions.Party.Create, PlatformPermissions.Party.Update,
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read, PlatformPermissions.Sales.Create, PlatformPermissions.Warranty.Claim, PlatformPermissions.Jewellery.Rate, PlatformPermissions.Jewellery.Making, PlatformPermissions.Jewellery.OldGold, PlatformPermissions.Sales.Cancel, PlatformPermissions.Sales.Return, PlatformPermissions.Sales.Quote, PlatformPermissions.Sales.Coupons, PlatformPermissions.Sales.CreditOverride, PlatformPermissions.FCommerce.View, PlatformPermissions.FCommerce.Import,
            PlatformPermissions.Purchase.List, PlatformPermissions.Purchase.Read, PlatformPermissions.Purchase.Create, PlatformPermissions.Purchase.Cancel, PlatformPermissions.Purchase.Return, PlatformPermissions.Purchase.LC,
            PlatformPermissions.Payment.List, PlatformPermissions.Payment.Create, PlatformPermissions.Payment.Cancel, PlatformPermissions.Payment.ChequeBounce, PlatformPermissions.Cash.Reconcile,
            PlatformPermissions.Expense.List, PlatformPermissions.Expense.Create, PlatformPermissions.Expense.Cancel,
            PlatformPermissions.Inventory.View, PlatformPermissions.Inventory.Adjust, PlatformPermissions.Inventory.Transfer, PlatformPermissions.Warranty.Replace,
            PlatformPermissions.Service.View, PlatformPermissions.Service.Manage,
            PlatformPermissions.Booking.View, PlatformPermissions.Booking.Manage,
            PlatformPermissions.Agent.View, PlatformPermissions.Agent.Manage, PlatformPermissions.Agent.Settings,
            PlatformPermissions.Recurring.View, PlatformPermissions.Recurring.Manage,
            PlatformPermissions.Notification.View, PlatformPermissions.Notification.Send, PlatformPermissions.Notification.Manage, PlatformPermissions.Notification.Campaign,
            PlatformPermissions.Sms.View,
            PlatformPermissions.Hr.View, PlatformPermissions.Hr.Attendance, PlatformPermissions.Hr.Leave,
            PlatformPermissions.Reports.View, PlatformPermissions.Cost.View,
            PlatformPermissions.Parameter.View, PlatformPermissions.Parameter.Manage,
            PlatformPermissions.Settings.View, PlatformPermissions.Settings.Manage,
            PlatformPermissions.Media.Upload, PlatformPermissions.Media.Delete,
            PlatformPermissions.Branch.View,
            PlatformPermissions.Counter.Operate, PlatformPermissions.Counter.Manage,
        }),
        new RoleSpec(Accountant, Accountant, "Full accounting and reports; read-only on operations.", new[]
        {
            PlatformPermissions.Accounting.ViewAccounts, PlatformPermissions.Accounting.PostJournal, PlatformPermissions.Accounting.ManageAccounts,
            PlatformPermissions.Payment.List, PlatformPermissions.Payment.Create, PlatformPermissions.Payment.Cancel, PlatformPermissions.Payment.ChequeBounce,
            PlatformPermissions.Expense.List, PlatformPermissions.Expense.Create, PlatformPermissions.Expense.Cancel,
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read,
            PlatformPermissions.Purchase.List, PlatformPermissions.Purchase.Read,
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read,
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read,
            PlatformPermissions.FCommerce.View,
            PlatformPermissions.Reports.View, PlatformPermissions.Cost.View,
            PlatformPermissions.Parameter.View, PlatformPermissions.Media.Upload, PlatformPermissions.Branch.View,
        }),
        new RoleSpec(Cashier, "Cashier / Salesperson", "POS sales and payment-in; no costs or reports.", new[]
        {
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read,
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read, PlatformPermissions.Party.Create,
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read, PlatformPermissions.Sales.Create, PlatformPermissions.Warranty.Claim, PlatformPermissions.Sales.Return, PlatformPermissions.Sales.Quote,
            PlatformPermissions.Payment.Create, PlatformPermissions.Cash.Reconcile,
            PlatformPermissions.Service.View, PlatformPermissions.Booking.View, PlatformPermissions.Booking.Manage, PlatformPermissions.Agent.View, PlatformPermissions.Agent.Manage,
            PlatformPermissions.Media.Upload,
            PlatformPermissions.Counter.Operate,
        }),
        new RoleSpec(Jeweller, Jeweller, "Gold counter: sells gold pieces and takes old gold from customers; no making-charge overrides, rates or reports.", new[]
        {
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read,
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read, PlatformPermissions.Party.Create,
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read, PlatformPermissions.Sales.Create, PlatformPermissions.Warranty.Claim, PlatformPermissions.Jewellery.OldGold, PlatformPermissions.Sales.Return, PlatformPermissions.Sales.Quote,
            PlatformPermissions.Payment.Create,
            PlatformPermissions.Media.Upload,
            PlatformPermissions.Counter.Operate,
        }),
        new RoleSpec(Supervisor, "Floor Supervisor", "Runs the counter and the floor: sales, returns, cancellations, cash drawers, stock on the shelf; no buying prices, profit or reports.", new[]
        {
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read,
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read, PlatformPermissions.Party.Create, PlatformPermissions.Party.Update,
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read, PlatformPermissions.Sales.Create, PlatformPermissions.Warranty.Claim, PlatformPermissions.Sales.Cancel, PlatformPermissions.Sales.Return, PlatformPermissions.Sales.Quote, PlatformPermissions.Sales.Coupons,
            PlatformPermissions.Payment.List, PlatformPermissions.Payment.Create,
            PlatformPermissions.Expense.List,
            PlatformPermissions.Inventory.View,
            PlatformPermissions.Service.View, PlatformPermissions.Booking.View, PlatformPermissions.Booking.Manage, PlatformPermissions.Agent.View, PlatformPermissions.Agent.Manage,
            PlatformPermissions.Notification.View,
            PlatformPermissions.Media.Upload,
            PlatformPermissions.Counter.Operate, PlatformPermissions.Counter.Manage,
        }),
        new RoleSpec(StoreKeeper, "Store Keeper", "Inventory, purchases (GRN) and product catalogue; no pricing/finance.", new[]
        {
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read, PlatformPermissions.Product.Create, PlatformPermissions.Product.Update,
            PlatformPermissions.Catalog.View, PlatformPermissions.Catalog.Manage,
            PlatformPermissions.Purchase.List, PlatformPermissions.Purchase.Read, PlatformPermissions.Purchase.Create, PlatformPermissions.Purchase.Cancel, PlatformPermissions.Purchase.Return,
            PlatformPermissions.Inventory.View, PlatformPermissions.Inventory.Adjust, PlatformPermissions.Inventory.Transfer, PlatformPermissions.Warranty.Replace,
            PlatformPermissions.Cost.View,
            PlatformPermissions.Parameter.View, PlatformPermissions.Parameter.Manage,
            PlatformPermissions.Media.Upload, PlatformPermissions.Media.Delete,
        }),
        new RoleSpec(Hr, "HR", "Employees, attendance and payroll; payslip notifications.", new[]
        {
            PlatformPermissions.Hr.View, PlatformPermissions.Hr.Manage, PlatformPermissions.Hr.Payroll, PlatformPermissions.Hr.Attendance, PlatformPermissions.Hr.Leave,
            PlatformPermissions.Notification.View, PlatformPermissions.Notification.Send,
            PlatformPermissions.Reports.View,
            PlatformPermissions.Media.Upload,
        }),
        new RoleSpec(Viewer, "Read-only / Auditor", "View reports and records; no edits.", new[]
        {
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read,
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read,
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read,
            PlatformPermissions.Purchase.List, PlatformPermissions.Purchase.Read,
            PlatformPermissions.Payment.List, PlatformPermissions.Expense.List,
            PlatformPermissions.Accounting.ViewAccounts,
            PlatformPermissions.Inventory.View, PlatformPermissions.Audit.View, PlatformPermissions.Cost.View, PlatformPermissions.FCommerce.View, PlatformPermissions.Reports.View, PlatformPermissions.Parameter.View,
        }),
        new RoleSpec(SalesRep, "SR / DSR (van sales)", "Sells and collects from their own van; sees only their van's bills, stock and cash.", new[]
        {
            PlatformPermissions.Product.List, PlatformPermissions.Product.Read,  // the van's loadout
            PlatformPermissions.Party.List, PlatformPermissions.Party.Read, PlatformPermissions.Party.Create, // own customers
            PlatformPermissions.Sales.List, PlatformPermissions.Sales.Read, PlatformPermissions.Sales.Create, PlatformPermissions.Sales.Return, PlatformPermissions.Payment.Create, // own bills + collections
            PlatformPermissions.Media.Upload,
            PlatformPermissions.Counter.Operate, // a van is a till
        }),
        new RoleSpec(Affiliate, "Affiliate partner", "The affiliate portal only — referral links, earnings and withdrawals.", new[]
        {
            PlatformPermissions.Affiliate.Portal,
        }),
    };
}
