namespace BusinessPlatform.Application.Planning;

/// <summary>
/// A branch the user can plan for, with whether they have explicitly set its
/// monthly target. Lets the UI guide the user to set each one rather than plan
/// them a company-wide default.
/// </summary>
public sealed record PlanBranchDto(Guid Id, string Name, bool HasExplicitTarget);

/// <summary>
/// The distilled picture a plan page needs.
/// </summary>
public sealed record ProfitPlanDto(
    string Month,                 // YYYY-MM the plan is for
    DateOnly Today,               // the running, in-progress day
    string State,                 // "empty" | "draft" | "active" | "recalculated" | "closed" | "missed"
    Guid? BranchId,
    string BranchName,
    IReadOnlyList<PlanBranchDto> Branches,   // the branches the user can plan for
    ProfitTargetDto Target,
    PlanCalendarDto Calendar,
    PlanBasisDto Basis,
    PlanRequirementDto Requirement,
    PlanActualDto Actual,
    PlanProgressDto Progress,
    PlanProjectionDto Projection,
    IReadOnlyList<PlanDayDto> Days,
    IReadOnlyList<PlanWeekDto> Weeks,
    IReadOnlyList<PlanSuggestionDto> Suggestions,
    IReadOnlyList<PlanMonthHistoryDto> History);

/// <summary>
/// Target figures for one month. Money amounts carry no conversion of their own, so every amount
/// here shares the same unit as TargetRevenue.
/// </summary>
public sealed record ProfitTargetDto(
    decimal TargetRevenue,            // minor units
    decimal MonthStartCash,           // cash at START of month
    decimal MinimumClosingCash,       // buffer that must remain at month END
    decimal NonCashProfitExpected,    // profit expected from settling stock etc.
    decimal RequiredNetProfit,        // target − start cash − month-end cash + non-cash
    decimal MonthlyCashFixedCost,     // projected monthly fixed cost (drives tip 7)
    decimal TotalWorkableStock,       // non-obsolete stock at outcome price
    string? Note);

/// <summary>
/// Day counts for the plan month. ElapsedDays plus RemainingDays should equal TotalDays, and the
/// two percent fields compare elapsed against the calendar-day total and the working-day total
/// respectively.
/// </summary>
public sealed record PlanCalendarDto(
    DateOnly MonthStart,
    DateOnly MonthEnd,
    int TotalDays,
    int ElapsedDays,
    int RemainingDays,
    int ElapsedWorkDays,
    int RemainingWorkDays,
    string TodayType,                  // "haydayi" | "planli" | "tatil" | "hafta-sonu"
    IReadOnlyList<int> HolidayDates,
    decimal MonthProgressPercent,      // share of calendar days used
    decimal WorkDayProgressPercent);   // share of working days used

/// <summary>
/// The pricing that sizes the target. For example, revenue of 100000 at an objective price of 250
/// gives an ObjectiveQuantity of 400. A positive PriceGap means the actual price sits above the
/// objective.
/// </summary>
public sealed record PlanBasisDto(
    decimal ObjectivePrice,            // market level the revenue rests on (per-product objective)
    string ObjectivePriceSource,       // "increase" | "decrease" | "single-price"
    decimal ActualPrice,               // the price the user is actually achieving right now
    decimal PriceGap,                  // actualPrice − objectivePrice
    int ObjectiveQuantity,             // revenue / objective price
    decimal GrossMargin,               // the margin fraction the target is sized on
    decimal CashFromSalesPerUnit,      // perUnitProfit + depreciation
    decimal RevenueAchieved);

/// <summary>
/// What the rest of the month still has to earn. For example, a fixed cost of 30000 plus a closing
/// buffer of 10000 minus start cash of 15000 leaves 25000 of cash needed from remaining sales.
/// </summary>
public sealed record PlanRequirementDto(
    decimal FixedCost,                        // projected rent + payroll (→ cash)
    decimal CashNeededFromRemainingSales,     // fixedCost + minClosingCash − startCash
    decimal ProfitNeededFromRemainingSales);  // net profit still needed within budget

/// <summary>
/// Results recorded so far in the month, used as the "actual" side of every progress and projection
/// figure.
/// </summary>
public sealed record PlanActualDto(
    decimal RevenueSoFar,
    decimal ProfitSoFar,
    decimal CashFromSales,
    decimal QuantityActual);

/// <summary>
/// RevenuePercentGap compares the actual share with the share expected by now, so a negative value
/// means revenue is behind the calendar.
/// </summary>
public sealed record PlanProgressDto(
    decimal RevenuePercentActual,
    decimal RevenuePercentExpected,
    decimal RevenuePercentGap,
    decimal QuantityPercentActual,
    decimal ProfitPercentActual);

/// <summary>
/// The month-end outlook built from the days still remaining. NeededPerRemainingDay spreads the
/// outstanding requirement across those days.
/// </summary>
public sealed record PlanProjectionDto(
    decimal ProjectedRemainingSales,
    decimal CashFromRemainingSales,
    decimal TotalCashBudget,
    decimal ProjectedClosingCash,
    decimal ProfitNeededFromRemainingSales,
    decimal NeededPerRemainingDay,
    decimal RequiredRevenueFromRemainingDays);

/// <summary>
/// One calendar day of the plan. Date and ExpectedRevenue depend on Status, so readers must check
/// Status before using either.
/// </summary>
public sealed record PlanDayDto(
    int DayOfMonth,                   // calendar day of the month (1-31)
    DateOnly? Date,                   // present for current/future only
    string Type,                      // "haydayi" | "planli" | "tatil" | "hafta-sonu"
    string Status,                    // "closed" | "current" | "future"
    decimal? ExpectedRevenue,         // closed: the day's plan; null for current/future
    decimal ActualRevenue,
    decimal ProfitSoFar,
    decimal WorkDayProgressPercent,   // share of the month's working days elapsed
    decimal RevenueProgressPercent,   // share of expected revenue reached
    decimal Difference);              // actual − expected

/// <summary>
/// Weekly roll-up of the daily figures.
/// </summary>
public sealed record PlanWeekDto(
    int WeekNumber,
    string Label,
    decimal ExpectedRevenue,
    decimal ActualRevenue,
    decimal ProfitSoFar,
    decimal Progress);                // expected revenue as a share of the month target

/// <summary>
/// A suggested revenue figure for one working day. At most one of Increase and Decrease is expected
/// to be non-zero for a given day.
/// </summary>
public sealed record PlanSuggestionDto(
    DateOnly Date,                    // the working day the suggestion applies to
    string Type,                      // "haydayi" | "planli"
    decimal NormalRevenue,            // the scaled plan before any adjustment
    decimal SuggestedRevenue,         // normal + increase (+) or minus decrease (−)
    decimal Increase,                 // extra on a quiet remaining day; 0 if none
    decimal Decrease);                // relief on a busy remaining day; 0 if none

/// <summary>
/// A past month's outcome, shown alongside the current plan.
/// </summary>
public sealed record PlanMonthHistoryDto(
    string Month,                     // YYYY-MM
    decimal TargetRevenue,
    decimal ActualRevenue,
    decimal ActualProfit,
    decimal CashBuffer,
    string Result);                   // "ok" | "failed" | "in-progress"
