namespace BusinessPlatform.Domain.Enums;

// Category of a user-targeted notice. Drives in-app/push rendering and
// (later) the business's notification preferences.
public enum UserNoticeType
{
    /// <summary>
    /// Each type has an explicit number, so new types go at the end with the next free value.
    /// </summary>
    System = 0,
    InvoiceOverdue = 1,   // receivable past due
    BillOverdue = 2,      // payable past due
    LowStock = 3,
    StockExpiry = 4,
    RecurringDue = 5,
    LoanDue = 6,
    AppointmentToday = 7,
    CustomReminder = 8,
    Announcement = 9,
    StoreOrder = 10,      // E-commerce: a storefront order taken (ref_type/ref_id → /api/app/sales/{t})
    EmiDue = 11,          // Sales → EMI: an instalment falling due
    /// <summary>
    /// ApprovalRequest goes to the approver, while ApprovalDecided (13) goes back to whoever asked.
    /// </summary>
    ApprovalRequest = 12, // approval workflow: someone needs this approver's sign-off
    ApprovalDecided = 13, // approval workflow: your request was approved/rejected/escalated
    CreditOverride = 14,  // approval workflow: a sale went ahead despite a customer credit-limit/credit-days breach
    StockShortfall = 15,  // approval workflow: a repacked/assembly component didn't have enough stock (override)
    /// <summary>
    /// This pairs with OfflineSaleAdjusted (17), which reports how the deferred below-cost decision
    /// was resolved.
    /// </summary>
    BelowCostOffline = 16, // approval workflow: an offline sale was saved below cost (override; reconciled later)
    OfflineSaleAdjusted = 17, // approval workflow: the deferred below-cost decision was resolved — sale adjusted or later revised (ref_type 'offline_sale' → /api/app/offline-sales/{t})
    DayEndSummary = 18,   // reports: the once-a-day business digest (sales / purchases / payables / receivables)
    ExpenseDue = 19,      // expense planning: a planned (next due) or recurring expense falling due
    SubscriptionRenewal = 20, // subscription: the plan is due for renewal
    SubscriptionGrace = 21,   // subscription: the plan lapsed and runs in its grace days
}
