/*
 * Defines the platform's permission vocabulary as string constants in nested static classes, each
 * value being the class name, a dot and an action. Two read-only tables are built from these
 * constants. All pairs every constant declared here exactly once with a UI group label, in display
 * order. OperatorPermissionPrefixes is the list IsOperatorAccount scans. IsOperatorAccount takes a
 * login's role names and permission strings and answers true for the SuperAdmin role, or when any
 * permission begins with one of those prefixes. PlatformRoles builds its bundles from these
 * constants, not from literals.
 */
using System.Collections.Generic;

namespace BusinessPlatform.Application.Security;

/// <summary>
/// Permission strings used across the platform. <see cref="All"/>
/// pairs each permission with its UI group.
/// </summary>
public static class PlatformPermissions
{
    /// <summary>
    /// All's group label is chosen per entry and need not match the class name; Cost.View, for
    /// example, is grouped as "catalog" next to these two.
    /// </summary>
    public static class Catalog { public const string View = "Catalog.View"; public const string Manage = "Catalog.Manage"; }
    public static class Product { public const string List = "Product.List"; public const string Read = "Product.Read"; public const string Create = "Product.Create"; public const string Update = "Product.Update"; public const string Delete = "Product.Delete"; }
    public static class Party { public const string List = "Party.List"; public const string Read = "Party.Read"; public const string Create = "Party.Create"; public const string Update = "Party.Update"; public const string Delete = "Party.Delete"; }
    /// <summary>
    /// Warranty, Jewellery and FCommerce values are all grouped under "sales" in All, so they are
    /// displayed alongside these eight rather than under their own class names.
    /// </summary>
    public static class Sales { public const string List = "Sales.List"; public const string Read = "Sales.Read"; public const string Create = "Sales.Create"; public const string Cancel = "Sales.Cancel"; public const string Return = "Sales.Return"; public const string Quote = "Sales.Quote"; public const string Coupons = "Sales.Coupons"; public const string CreditOverride = "Sales.CreditOverride"; }
    public static class Warranty { public const string Claim = "Warranty.Claim"; public const string Replace = "Warranty.Replace"; }
    public static class Jewellery { public const string Rate = "Jewellery.Rate"; public const string Making = "Jewellery.Making"; public const string OldGold = "Jewellery.OldGold"; }
    public static class Purchase { public const string List = "Purchase.List"; public const string Read = "Purchase.Read"; public const string Create = "Purchase.Create"; public const string Cancel = "Purchase.Cancel"; public const string Return = "Purchase.Return"; public const string LC = "Purchase.LC"; }
    public static class FCommerce { public const string View = "FCommerce.View"; public const string Import = "FCommerce.Import"; }
    /// <summary>
    /// ChequeBounce is the only value here with three dot-separated segments,
    /// "Payment.Cheque.Bounce", so splitting it on '.' yields three parts rather than a group and
    /// an action.
    /// </summary>
    public static class Payment { public const string List = "Payment.List"; public const string Create = "Payment.Create"; public const string Cancel = "Payment.Cancel"; public const string ChequeBounce = "Payment.Cheque.Bounce"; }
    /// <summary>
    /// Cash.Reconcile has no group of its own in All; it is listed under "payments".
    /// </summary>
    public static class Cash { public const string Reconcile = "Cash.Reconcile"; }
    public static class Expense { public const string List = "Expense.List"; public const string Create = "Expense.Create"; public const string Cancel = "Expense.Cancel"; }
    public static class Accounting { public const string ViewAccounts = "Accounting.ViewAccounts"; public const string PostJournal = "Accounting.PostJournal"; public const string ManageAccounts = "Accounting.ManageAccounts"; }
    public static class Inventory { public const string View = "Inventory.View"; public const string Adjust = "Inventory.Adjust"; public const string Transfer = "Inventory.Transfer"; }
    public static class Hr { public const string View = "Hr.View"; public const string Manage = "Hr.Manage"; public const string Payroll = "Hr.Payroll"; public const string Attendance = "Hr.Attendance"; public const string Leave = "Hr.Leave"; }
    public static class Service { public const string View = "Service.View"; public const string Manage = "Service.Manage"; }
    public static class Booking { public const string View = "Booking.View"; public const string Manage = "Booking.Manage"; }
    public static class Agent { public const string View = "Agent.View"; public const string Manage = "Agent.Manage"; public const string Settings = "Agent.Settings"; }
    public static class Recurring { public const string View = "Recurring.View"; public const string Manage = "Recurring.Manage"; }
    public static class Notification { public const string View = "Notification.View"; public const string Send = "Notification.Send"; public const string Manage = "Notification.Manage"; public const string Campaign = "Notification.Campaign"; }
    /// <summary>
    /// Both Sms values sit in the "notifications" group in All; among the default roles in
    /// PlatformRoles only Owner is given Sms.Buy.
    /// </summary>
    public static class Sms { public const string View = "Sms.View"; public const string Buy = "Sms.Buy"; }
    /// <summary>
    /// Member, Audit and Approval values share the "team" group in All.
    /// </summary>
    public static class Member { public const string View = "Member.View"; public const string Manage = "Member.Manage"; }
    public static class Audit { public const string View = "Audit.View"; }
    public static class Approval { public const string Decide = "Approval.Decide"; }
    /// <summary>
    /// Cost.View is grouped as "catalog" in All rather than having a group of its own.
    /// </summary>
    public static class Cost { public const string View = "Cost.View"; }
    /// <summary>
    /// Every Billing value except Subscribe begins with the operator prefix "Billing.Manage" or
    /// "Billing.Verify". Holding ManagePlans, VerifyPayments, ManageSettings or ManageCoupons
    /// therefore makes IsOperatorAccount return true, while holding Subscribe does not.
    /// </summary>
    public static class Billing
    {
        public const string Subscribe = "Billing.Subscribe";
        public const string ManagePlans = "Billing.ManagePlans";
        public const string VerifyPayments = "Billing.VerifyPayments";
        public const string ManageSettings = "Billing.ManageSettings";
        public const string ManageCoupons = "Billing.ManageCoupons";
    }
    /// <summary>
    /// Every value in this class begins with "Platform.", which is one of the operator prefixes.
    /// Holding any of them, even ViewOverview, makes IsOperatorAccount return true.
    /// </summary>
    public static class Platform
    {
        public const string ViewOverview = "Platform.ViewOverview";
        public const string ManageSubscriptions = "Platform.ManageSubscriptions";
        /// <summary>
        /// Compared as whole strings, Impersonate and ImpersonateWrite are different grants. Used
        /// as an ordinal StartsWith prefix, however, "Platform.Impersonate" also matches
        /// "Platform.ImpersonateWrite".
        /// </summary>
        public const string Impersonate = "Platform.Impersonate";
        /// <summary>Impersonate WITH writes permitted (support); read-only is the safe default.</summary>
        public const string ImpersonateWrite = "Platform.ImpersonateWrite";
        /// <summary>The destructive data-retention purge — superadmin-only.</summary>
        public const string PurgeData = "Platform.PurgeData";
        /// <summary>Manage the platform-owned master SMS account (rate, balance, credits) across tenants.</summary>
        public const string ManageSms = "Platform.ManageSms";
        /// <summary>Send a custom / broadcast / marketing email to tenants (superadmin-only).</summary>
        public const string SendEmail = "Platform.SendEmail";
        /// <summary>Manage the platform's own public content (frontend, quotation &amp; contact inbox).</summary>
        public const string ManageContent = "Platform.ManageContent";
        public const string ManageTracking = "Platform.ManageTracking";
    }
    /// <summary>
    /// Only Manage matches the operator prefix "Affiliate.Manage". Portal does not, so the
    /// Affiliate and Owner roles, which hold Portal, do not become operators through it.
    /// </summary>
    public static class Affiliate { public const string Portal = "Affiliate.Portal"; public const string Manage = "Affiliate.Manage"; }
    public static class Reports { public const string View = "Reports.View"; }
    public static class Parameter { public const string View = "Parameter.View"; public const string Manage = "Parameter.Manage"; }
    public static class Settings { public const string View = "Settings.View"; public const string Manage = "Settings.Manage"; }
    public static class Media { public const string Upload = "Media.Upload"; public const string Delete = "Media.Delete"; }
    public static class Branch { public const string View = "Branch.View"; public const string Manage = "Branch.Manage"; }
    /// <summary>A till / register inside a branch.</summary>
    public static class Counter { public const string Operate = "Counter.Operate"; public const string Manage = "Counter.Manage"; }

    /// <summary>Role name meaning "full control of everything".</summary>
    public const string SuperAdminRole = "SuperAdmin";

    /// <summary>Whether this login opens the operator admin surface — an owner account
    /// managing platform-wide concerns (tenants, support, goodwill, billing verification).
    /// Shop owners and their staff are never operators; an operator assigned a "client"
    /// role is still recognised by their capability prefixes.</summary>
    public static bool IsOperatorAccount(
        System.Collections.Generic.IEnumerable<string> roles,
        System.Collections.Generic.IEnumerable<string> permissions)
    {
        // Roles are checked first and compared case-insensitively, so a role spelled "superadmin"
        // returns true at once without enumerating permissions. If both sequences are empty, the
        // result is false.
        if (System.Linq.Enumerable.Any(roles, r =>
                string.Equals(r, SuperAdminRole, System.StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        // Prefixes are matched from the start of the string and case-sensitively, and one matching
        // permission is enough. "Platform.ViewOverview" and "Billing.ManagePlans" match.
        // "platform.viewoverview", "Billing.Subscribe" and "Affiliate.Portal" do not.
        return System.Linq.Enumerable.Any(permissions, p =>
            System.Linq.Enumerable.Any(OperatorPermissionPrefixes, prefix =>
                p.StartsWith(prefix, System.StringComparison.Ordinal)));
    }

    /// <summary>
    /// These are prefixes rather than whole permissions. A new constant added under Platform, or a
    /// Billing value beginning with Manage or Verify, is therefore treated as operator-level
    /// without changing this list.
    /// </summary>
    public static readonly IReadOnlyList<string> OperatorPermissionPrefixes =
        new[] { "Aegis.", "Platform.", "Billing.Manage", "Billing.Verify", "Affiliate.Manage" };

    /// <summary>All permissions with their group, in display order.</summary>
    public static readonly IReadOnlyList<(string Permission, string Group)> All = new[]
    {
        (Catalog.View, "catalog"), (Catalog.Manage, "catalog"),
        (Product.List, "catalog"), (Product.Read, "catalog"), (Product.Create, "catalog"), (Product.Update, "catalog"), (Product.Delete, "catalog"),
        (Party.List, "parties"), (Party.Read, "parties"), (Party.Create, "parties"), (Party.Update, "parties"), (Party.Delete, "parties"),
        (Sales.List, "sales"), (Sales.Read, "sales"), (Sales.Create, "sales"), (Sales.Cancel, "sales"), (Sales.Return, "sales"), (Sales.Quote, "sales"), (Sales.Coupons, "sales"), (Sales.CreditOverride, "sales"), (Warranty.Claim, "sales"), (Warranty.Replace, "sales"), (Jewellery.Rate, "sales"), (Jewellery.Making, "sales"), (Jewellery.OldGold, "sales"),
        (Purchase.List, "purchases"), (Purchase.Read, "purchases"), (Purchase.Create, "purchases"), (Purchase.Cancel, "purchases"), (Purchase.Return, "purchases"), (Purchase.LC, "purchases"),
        (FCommerce.View, "sales"), (FCommerce.Import, "sales"),
        (Payment.List, "payments"), (Payment.Create, "payments"), (Payment.Cancel, "payments"), (Payment.ChequeBounce, "payments"), (Cash.Reconcile, "payments"),
        (Expense.List, "expenses"), (Expense.Create, "expenses"), (Expense.Cancel, "expenses"),
        (Accounting.ViewAccounts, "accounting"), (Accounting.PostJournal, "accounting"), (Accounting.ManageAccounts, "accounting"),
        (Inventory.View, "inventory"), (Inventory.Adjust, "inventory"), (Inventory.Transfer, "inventory"),
        (Hr.View, "hr"), (Hr.Manage, "hr"), (Hr.Payroll, "hr"), (Hr.Attendance, "hr"), (Hr.Leave, "hr"),
        (Service.View, "services"), (Service.Manage, "services"),
        (Booking.View, "booking"), (Booking.Manage, "booking"),
        (Agent.View, "agent"), (Agent.Manage, "agent"), (Agent.Settings, "agent"),
        (Recurring.View, "recurring"), (Recurring.Manage, "recurring"),
        (Notification.View, "notifications"), (Notification.Send, "notifications"), (Notification.Manage, "notifications"), (Notification.Campaign, "notifications"),
        (Sms.View, "notifications"), (Sms.Buy, "notifications"),
        (Member.View, "team"), (Member.Manage, "team"), (Audit.View, "team"), (Approval.Decide, "team"),
        (Cost.View, "catalog"),
        (Billing.Subscribe, "billing"), (Billing.ManagePlans, "billing"), (Billing.VerifyPayments, "billing"), (Billing.ManageSettings, "billing"), (Billing.ManageCoupons, "billing"),
        (Platform.ViewOverview, "platform"), (Platform.ManageSubscriptions, "platform"),
        (Platform.Impersonate, "platform"), (Platform.ImpersonateWrite, "platform"), (Platform.PurgeData, "platform"), (Platform.ManageSms, "platform"),
        (Platform.SendEmail, "platform"), (Platform.ManageContent, "platform"), (Platform.ManageTracking, "platform"),
        (Affiliate.Portal, "affiliate"), (Affiliate.Manage, "affiliate"),
        (Reports.View, "reports"),
        (Parameter.View, "settings"), (Parameter.Manage, "settings"),
        (Settings.View, "settings"), (Settings.Manage, "settings"),
        (Branch.View, "branches"), (Branch.Manage, "branches"),
        (Counter.Operate, "counters"), (Counter.Manage, "counters"),
        (Media.Upload, "media"), (Media.Delete, "media"),
    };
}
