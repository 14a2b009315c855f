using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>The signed-in user's permission envelope over the business dashboard. It
/// decides which figures are computed for the caller; page gating only hides.</summary>
/// <remarks>Every flag is a projection of the user's effective permissions. A user who
/// holds none of the resource permissions sees the zero-data state.</remarks>
public sealed record DashboardScope(
    bool Sales,
    bool Purchases,
    bool Payments,
    bool Expenses,
    bool Parties,
    bool Cash,
    bool Profit,
    bool Inventory,
    bool MyBook)
{
    /// <summary>Every business figure is visible. MyBook is off: the personal
    /// complement view is not part of the full scope.</summary>
    public static readonly DashboardScope Full = new(
        Sales: true, Purchases: true, Payments: true, Expenses: true,
        Parties: true, Cash: true, Profit: true, Inventory: true, MyBook: false);

    /// <summary>Receivables are visible whenever party data is visible.</summary>
    public bool Receivables => Parties;

    /// <summary>Payables need both party data and purchases.</summary>
    public bool Payables => Parties && Purchases;

    /// <summary>StockValue needs inventory and profit (reports and cost) visibility;
    /// without Profit no valuation figure surfaces on Inventory.</summary>
    public bool StockValue => Inventory && Profit;

    /// <summary>Part of the report-cache key — the scoping fingerprint of the
    /// permission set. It changes when and only when one of the flags changes.</summary>
    public string Token =>
        ((Sales ? 1 : 0) | (Purchases ? 2 : 0) | (Payments ? 4 : 0) | (Expenses ? 8 : 0) |
         (Parties ? 16 : 0) | (Cash ? 32 : 0) | (Profit ? 64 : 0) | (Inventory ? 128 : 0) |
         (MyBook ? 256 : 0)).ToString("x3");

    /// <summary>Builds a scope from a user's effective resource permissions. Cash
    /// follows Accounting.ViewAccounts; Profit needs Reports.View and Cost.View;
    /// MyBook is Sales.Create WITHOUT Accounting.ViewAccounts.</summary>
    public static DashboardScope From(IReadOnlySet<string> permissions)
    {
        // Read once and used twice: Cash is exactly this permission, and MyBook is granted only
        // when it is absent, so a user with Accounting.ViewAccounts never gets the personal view
        // even if they hold Sales.Create.
        var accounts = permissions.Contains("Accounting.ViewAccounts");
        // An empty permission set yields all flags false, so the Token is "000" and every derived
        // flag (Receivables, Payables, StockValue) is false too. Profit needs both Reports.View
        // and Cost.View; either one alone leaves it false. For example, Sales.List plus Party.List
        // gives Sales and Parties, so the Token is 1|16 = 17, written as "011".
        return new DashboardScope(
            Sales: permissions.Contains("Sales.List"),
            Purchases: permissions.Contains("Purchase.List"),
            Payments: permissions.Contains("Payment.List"),
            Expenses: permissions.Contains("Expense.List"),
            Parties: permissions.Contains("Party.List"),
            Cash: accounts,
            Profit: permissions.Contains("Reports.View") && permissions.Contains("Cost.View"),
            Inventory: permissions.Contains("Inventory.View"),
            MyBook: permissions.Contains("Sales.Create") && !accounts);
    }
}

/// <summary>
/// One calendar-day bucket of the money-in / money-out strip. Projected marks a
/// forecast point rather than an actual.
/// </summary>
public sealed record CashflowPoint(DateOnly Date, decimal MoneyIn, decimal MoneyOut, bool Projected = false);

/// <summary>
/// The cash strip the home dashboard draws: the points of the range plus range
/// totals, with optional projected points and forecast details.
/// </summary>
public sealed record CashflowSeries(
    string Range,
    DateOnly From,
    DateOnly To,
    string Bucket,
    IReadOnlyList<CashflowPoint> Points,
    decimal TotalIn,
    decimal TotalOut,
    IReadOnlyList<CashflowPoint>? Projected = null,
    double ForecastAccuracy = 0d,
    string ForecastBasis = "insufficient");

/// <summary>One expense category's amount — the dashboard's compact category view.</summary>
public sealed record ExpenseSlice(string Category, decimal Amount);
