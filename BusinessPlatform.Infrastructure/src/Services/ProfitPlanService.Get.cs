/*
 * Builds the whole profit plan for one month, for one branch or the whole business, from per-day
 * ledger totals. It resolves the branch scope, checks the month against the business clock's
 * today, loads any saved target, and reads one ledger span that covers both a history window and
 * the month itself. Margin, fixed costs and other income come from that history, scaled to the
 * month's length, unless the target's own figures take precedence. The required sales are then
 * spread over open days by weekday weights and compared with actual sales to give progress, a
 * run-rate projection, and day and week rows. The local functions at the end read the month's
 * calendar, profile and window length, so they are only called after those values are set.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Domain.Planning;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Profit target planner: every figure on the page is computed from per-day ledger totals.
/// </summary>
public sealed partial class ProfitPlanService : IProfitPlanService
{
    public async Task<Result<ProfitPlanDto>> GetAsync(DateOnly month, Guid? branchId, CancellationToken ct)
    {
        // A failed branch scope returns its error before any data is read.
        var scoped = await ScopeAsync(branchId, ct);
        if (scoped.IsFailure) return scoped.Error!;
        var (scopedBranch, branchTimeZone) = scoped.Value;

        // Today comes from the business clock, and it decides whether the month is past, current
        // or future.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        var monthError = CheckMonth(month, today);
        if (monthError is { } error) return error;

        // For a 30-day month, last is the 30th: the first of the next month minus one day.
        var first = new DateOnly(month.Year, month.Month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        var currentMonth = new DateOnly(today.Year, today.Month, 1);
        var state = first < currentMonth ? "past" : first > currentMonth ? "future" : "current";

        var target = await _db.ProfitTargets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Month == first && t.BranchId == scopedBranch, ct);

        var weeklyOffNow = await BusinessCalendar.WeeklyOffAsync(_db, ct);
        // A past month uses the weekly-off days pinned on its target when there are any; every
        // other case uses the current setting.
        var weeklyOff = state == "past" && target?.WeeklyOff is { } weeklyPinned
            ? ParseWeekdays(weeklyPinned) : weeklyOffNow;
        // Closed days are day-of-month numbers, which IsOpen compares with d.Day.
        var closed = ParseDays(target?.ClosedDays, last.Day);

        // ── The window: the longest run of complete months there are. ──
        var cap     = state == "past" ? first : currentMonth;
        // History is capped at three complete months before cap, which is the month's own start
        // for past months and the current month's start otherwise.
        var threeBack = cap.AddMonths(-3);
        var lastComplete = state == "current" ? today.AddDays(-1) : cap.AddDays(-1);   // inclusive end for history
        // With lastComplete inclusive, 83 days back gives an 84-day run; if today is the 10th of
        // the current month, the run ends on the 9th.
        var cap3    = lastComplete.AddDays(-83);                // trailing 84 days
        // The ledger start is the earliest of three months back, six months before the month, and
        // the 84-day run, so one read serves the history, the profile and the month.
        var from    = Min(Min(threeBack, first.AddMonths(-6)), cap3);
        var to      = state == "future" ? today : last;
        // The read is capped at today, so future days are never queried.
        var ledger = await LedgerByDayAsync(from, Min(to, today), scopedBranch, ct);

        // Dated closures from the history start up to cap feed IsOpenForward and the weekday
        // profile.
        var pastClosed = await ClosedDatesAsync(from, cap, scopedBranch, ct);

        // The earliest day with sales or any expense; DefaultIfEmpty makes this default(DateOnly)
        // when nothing is recorded.
        var firstRecorded = ledger
            .Where(r => r.Sales != 0 || r.FixedExpenses != 0 || r.VariableExpenses != 0)
            .Select(r => r.Date).DefaultIfEmpty().Min();

        // A partial first month is skipped: a first record on the 15th, two months before cap,
        // starts the history at the following month, giving one traded month.
        var startMonth = firstRecorded == default ? cap
            : firstRecorded <= threeBack ? threeBack
            : firstRecorded.Day == 1 ? new DateOnly(firstRecorded.Year, firstRecorded.Month, 1)
            : new DateOnly(firstRecorded.Year, firstRecorded.Month, 1).AddMonths(1);

        // Whole months from startMonth to cap, so the value falls between 0 and 3.
        var tradedMonths = startMonth < cap ? (cap.Year - startMonth.Year) * 12 + cap.Month - startMonth.Month : 0;
        // With no complete month, the window falls back to the partial run from the first record
        // up to today, or up to cap for a past month; windowTo is exclusive.
        var windowFrom = tradedMonths > 0 ? startMonth
            : (firstRecorded == default ? cap : firstRecorded);
        var windowTo   = tradedMonths > 0 ? cap
            : state == "past" ? cap : today;
        var window = ledger.Where(r => r.Date >= windowFrom && r.Date < windowTo).ToList();
        // windowDays drives Monthly; a zero-day window makes every monthly figure zero.
        var windowDays = Math.Max(0, windowTo.DayNumber - windowFrom.DayNumber);

        var actualSales = window.Sum(r => r.Sales);
        var actualProfit = window.Sum(r => r.Sales - r.Cogs);
        var actualVariableFromBooks = window.Sum(r => r.VariableExpenses);

        var withheld = await CostGapAsync(windowFrom, windowTo, scopedBranch, ct);

        // The variable cost combines COGS, the filled cost gap and variable expenses from the
        // books.
        var variableMargin = ProfitPlanMath.Margin(actualSales, actualSales - actualProfit + withheld.FilledCost + actualVariableFromBooks);
        // Rounds the fraction to two percentage decimals: 0.123456 becomes 12.35, then 0.1235.
        var marginPercent = variableMargin == null ? (decimal?)null
            : Math.Round(variableMargin.Value * 100, 2, MidpointRounding.AwayFromZero) / 100;

        // "partial" marks a margin taken from an incomplete month only.
        var marginSource = window.Count == 0 || actualSales == 0 ? "none"
            : tradedMonths > 0 ? "books" : "partial";

        // Scales window totals to this month's length: 9,000 over 90 window days in a 31-day month
        // gives 3,100.
        var fixedMonthly       = Monthly(window.Sum(r => r.FixedExpenses));
        var otherIncomeMonthly = Monthly(window.Sum(r => r.OtherIncome));

        // The month's own ledger rows.
        var monthRows = ledger.Where(r => r.Date >= first && r.Date <= last).ToList();
        var monthSales       = monthRows.Sum(r => r.Sales);
        var monthCogs        = monthRows.Sum(r => r.Cogs);
        var monthOtherIncome = monthRows.Sum(r => r.OtherIncome);
        var monthFixed       = monthRows.Sum(r => r.FixedExpenses);
        var monthVariable    = monthRows.Sum(r => r.VariableExpenses);
        var monthExpenses    = monthFixed + monthVariable;
        var monthGrossMargin = ProfitPlanMath.Margin(monthSales, monthCogs);

        // A future month has no cost gap, and a current month is checked through today, using an
        // exclusive end one day later.
        var monthGap = state == "future"
            ? CostGap.None
            : await CostGapAsync(first, Min(last, today).AddDays(1), scopedBranch, ct);
        // The month's margin counts variable expenses but not fixed ones; the projection uses it
        // below.
        var monthMargin = ProfitPlanMath.Margin(monthSales, monthCogs + monthGap.FilledCost + monthVariable);

        var recurring = await RecurringAsync(first, scopedBranch, ct);
        // Recurring amounts not yet posted still count against current and future months, but
        // never against past ones.
        var pendingRecurring = state == "past" ? 0m
            : recurring.Where(r => !r.Posted).Sum(r => r.Amount);

        // The margin the plan works to: the owner's own figure first, then the books'.
        decimal marginRate;
        string marginFrom;
        // The owner's figure always wins, and the books' margin is used only when the source is
        // not "none".
        if (target?.MarginPercent is { } ownerMargin)
        {
            // The owner's figure is stored as a percentage, so 30 becomes 0.30.
            marginRate = ownerMargin / 100m;
            marginFrom = "owner";
        }
        else if (marginPercent is { } booksMargin && marginSource != "none")
        {
            marginRate = booksMargin;
            marginFrom = marginSource;
        }
        else
        {
            marginRate = 0m;
            marginFrom = "none";
        }

        // Fixed costs already booked this month, plus pending recurring amounts, form a floor that
        // the expense figure never drops below.
        var fixedFloor = (state == "future" ? 0m : monthFixed) + pendingRecurring;
        var booksFixed = Math.Max(fixedMonthly, fixedFloor);

        decimal expenses;
        string expenseFrom;
        if (target?.ExpenseEstimate is { } ownerExpenses)
        {
            // An owner's estimate below the floor is raised to it.
            expenses = Math.Max(ownerExpenses, fixedFloor);
            expenseFrom = "owner";
        }
        else if (window.Count > 0)
        {
            expenses = booksFixed;
            expenseFrom = tradedMonths > 0 ? "books" : "partial";
        }
        else
        {
            // With no history, the only expense known is the floor itself.
            expenses = fixedFloor;
            expenseFrom = fixedFloor > 0 ? "partial" : "none";
        }

        // A past month uses its actual other income; otherwise the greater of the monthly average
        // and what is already booked is used.
        var otherIncome = state == "past" ? monthOtherIncome : Math.Max(otherIncomeMonthly, monthOtherIncome);

        // Despite its name, windowDates holds every day of the target month, from the 1st to last.
        var windowDates = Enumerable.Range(0, last.Day).Select(i => first.AddDays(i)).ToList();
        var openDays = windowDates.Count(IsOpen);
        // In the current month, only open days strictly before today count as gone.
        var openDaysGone = state == "past" ? openDays
            : state == "future" ? 0
            : windowDates.Count(d => d < today && IsOpen(d));
        var todayOpen = state == "current" && IsOpen(today);
        var openDaysLeft = openDays - openDaysGone;
        var calendar = new PlanCalendarDto(last.Day, weeklyOff, closed.Order().ToList(),
            openDays, openDaysGone, openDaysLeft, todayOpen);

        var targetProfit = target?.TargetProfit ?? 0m;
        // The checks run in order, so the first matching reason is the one reported.
        var blocked = target is null ? "noTarget"
            : openDays == 0 ? "noOpenDays"
            : marginFrom == "none" ? "noMargin"
            : marginRate <= 0 ? "lossMargin"
            : null;
        // A blocked plan requires zero sales; break-even is still computed whenever the margin is
        // positive.
        var requiredSales = blocked == null ? ProfitPlanMath.RequiredSales(targetProfit, expenses, otherIncome, marginRate) : 0m;
        var breakEven = marginRate > 0 ? ProfitPlanMath.RequiredSales(0m, expenses, otherIncome, marginRate) : 0m;
        var requirement = new PlanRequirementDto(
            requiredSales,
            Math.Round(requiredSales * marginRate, 0, MidpointRounding.AwayFromZero),
            breakEven,
            openDays > 0 ? Math.Round(requiredSales / openDays, 0, MidpointRounding.AwayFromZero) : 0m,
            blocked);

        // ToDictionary requires one ledger row per date; a duplicate date would throw here.
        var salesByDate = ledger.ToDictionary(r => r.Date, r => r.Sales);
        var firstSale = ledger.Where(r => r.Sales != 0).Select(r => r.Date).DefaultIfEmpty().Min();
        // The weekday profile covers the 84-day run, or starts from the first sale if that is
        // later, and uses today's weekly-off days and dated closures; it is null if nothing was
        // ever sold.
        var profile = firstSale == default ? null
            : ProfitPlanMath.Profile(salesByDate, Max(cap3, firstSale), lastComplete,
                weeklyOffNow, pastClosed);

        // The flat day's yardstick ‒ what ordinary days actually take ‒ counted over the whole window.
        var tradingDays = 0;
        // Counts the window's trading days from the first sale onward. Days before the month use
        // IsOpenForward, and days inside it use the month's own calendar.
        for (var d = windowFrom; d < windowTo; d = d.AddDays(1))
            if (d >= (firstSale == default ? windowTo : firstSale)
                && (d < first ? IsOpenForward(d) : IsOpen(d)))
                tradingDays++;
        // flatUsual is the average sale per trading day, and Usual scales it by weekday weight.
        var flatUsual   = tradingDays > 0 ? actualSales / tradingDays : 0;

        // Allocate splits the required sales by weight, and closed days weigh zero.
        var dayTargets = ProfitPlanMath.Allocate(requiredSales, windowDates.Select(Weight).ToList());

        var todaySales = state == "current" ? salesByDate.GetValueOrDefault(today) : 0m;
        var salesBeforeToday = monthSales - todaySales;
        var oneOff = monthRows.Sum(r => r.OneOff);
        // Net profit includes one-off amounts, which the expense figures leave out.
        var netProfit = monthSales - monthCogs + monthOtherIncome - monthExpenses + oneOff;

        var actual = new PlanActualDto(
            monthSales,
            monthSales - monthCogs,
            monthOtherIncome,
            monthExpenses,
            netProfit,
            todaySales,
            salesBeforeToday,
            monthGrossMargin is { } gm ? Math.Round(gm * 100, 2, MidpointRounding.AwayFromZero) : null,
            Math.Round(monthGap.FilledCost, 0, MidpointRounding.AwayFromZero));

        // The target to date sums the day targets strictly before today.
        var targetToDate = state == "past" ? requiredSales
            : state == "future" ? 0m
            : windowDates.Select((d, i) => d < today ? dayTargets[i] : 0m).Sum();
        // The remaining open days include today when today is open.
        var daysLeft = windowDates.Where(d => d >= today && IsOpen(d)).ToList();
        // When today is open, today's sales are left out, because today keeps its own share of the
        // remainder; when it is closed, everything sold is counted.
        var countedSales = state == "past" ? monthSales
            : state == "current" ? (todayOpen ? salesBeforeToday : monthSales)
            : 0m;
        var stillNeeded = Math.Max(0m, requiredSales - countedSales);
        var leftTargets = ProfitPlanMath.Allocate(stillNeeded, daysLeft.Select(Weight).ToList());
        // leftTargets[0] is today's target only when today is the first remaining open day.
        var todayTarget = todayOpen && daysLeft.Count > 0 && daysLeft[0] == today ? leftTargets[0] : 0m;

        // Pace is reported only for the current month, after at least one open day and with an
        // unblocked plan; the per-day figure still needed is rounded up.
        var progress = new PlanProgressDto(
            requiredSales > 0 && state != "future"
                ? Math.Round(monthSales / requiredSales * 100, 1, MidpointRounding.AwayFromZero) : (decimal?)null,
            targetProfit > 0 && state != "future"
                ? Math.Round(netProfit / targetProfit * 100, 1, MidpointRounding.AwayFromZero) : (decimal?)null,
            targetToDate,
            state == "current" && openDaysGone > 0 && blocked == null ? ProfitPlanMath.Pace(salesBeforeToday, targetToDate) : null,
            daysLeft.Count > 0 ? Math.Ceiling(stillNeeded / daysLeft.Count) : 0m,
            todayTarget,
            Math.Max(0m, requiredSales - monthSales));

        // Projection: the usual day, scaled by how the month has run so far against it.
        var usualToDate = state == "current"
            ? windowDates.Where(d => d < today && IsOpen(d)).Sum(Usual) : 0m;
        // The run rate is clamped: 12,000 sold against a usual 10,000 gives 1.2, while 20,000
        // against 10,000 is capped at 1.6.
        var runRate = usualToDate > 0 ? Math.Clamp(salesBeforeToday / usualToDate, 0.6m, 1.6m) : 1m;
        var projectionBasis = profile != null ? "weekday" : flatUsual > 0 ? "average" : "none";
        var projected = new Dictionary<DateOnly, decimal>();
        // Only remaining open days get a projection, and a past month gets none.
        if (projectionBasis != "none" && state != "past")
        {
            foreach (var d in daysLeft)
                projected[d] = Math.Round(Usual(d) * runRate, 0, MidpointRounding.AwayFromZero);
        }
        // Today's projection never falls below what today has already sold.
        if (projected.TryGetValue(today, out var todayProjected))
            projected[today] = Math.Max(todayProjected, todaySales);

        var projectedSales = state == "past" ? monthSales : countedSales + projected.Values.Sum();
        // The month's own margin replaces the plan margin once there are sales, unless the owner
        // set the margin.
        var projectionMargin = monthMargin is { } mm && monthSales > 0 && marginFrom != "owner" ? mm : marginRate;
        var projectedProfit = state == "past" ? netProfit
            : Math.Round(projectedSales * projectionMargin + otherIncome - expenses, 0, MidpointRounding.AwayFromZero);
        var projection = new PlanProjectionDto(
            Math.Round(projectedSales, 0, MidpointRounding.AwayFromZero),
            projectedProfit,
            targetProfit > 0 ? Math.Round(projectedProfit / targetProfit * 100, 1, MidpointRounding.AwayFromZero) : (decimal?)null,
            Math.Round(runRate, 3, MidpointRounding.AwayFromZero),
            state == "past" ? "actual" : projectionBasis);

        var days = new List<PlanDayDto>(windowDates.Count);
        decimal cumulativeTarget = 0m, cumulativeActual = 0m;
        for (var i = 0; i < windowDates.Count; i++)
        {
            var date = windowDates[i];
            cumulativeTarget += dayTargets[i];
            // Days up to and including today are known; their cumulative actual runs alongside the
            // cumulative target.
            var known = state == "past" || state == "current" && date <= today;
            decimal? dayActual = known ? salesByDate.GetValueOrDefault(date) : null;
            if (dayActual is { } sold) cumulativeActual += sold;
            decimal? dayProjected = projected.TryGetValue(date, out var value) ? value : null;
            days.Add(new PlanDayDto(date, IsOpen(date), dayTargets[i], dayActual, dayProjected,
                cumulativeTarget, known ? cumulativeActual : null));
        }

        // Weeks are consecutive seven-day chunks from the 1st, not calendar weeks, so the last
        // chunk may be shorter.
        var weeks = days.Chunk(7).Select(Week).ToList();

        var history = await HistoryAsync(first, currentMonth, ledger, scopedBranch, ct);

        var suggestions = state == "past"
            ? new List<PlanSuggestionDto>()
            : await SuggestionsAsync(today, ct);

        var expenseRows = await ExpenseLinesAsync(windowFrom, windowTo, first, last, scopedBranch, Monthly, recurring, ct);

        // A branch list is built only for the whole-business view.
        var branches = scopedBranch == null
            ? await BranchesAsync(first, Min(last, today), ct)
            : [];

        var basis = new PlanBasisDto(
            windowFrom,
            windowTo.AddDays(-1),
            tradedMonths,
            actualSales,
            actualProfit,
            marginPercent is { } mp ? Math.Round(mp * 100, 2, MidpointRounding.AwayFromZero) : null,
            Math.Round(marginRate * 100, 2, MidpointRounding.AwayFromZero),
            marginFrom,
            fixedMonthly,
            expenses,
            expenseFrom,
            otherIncome,
            profile == null ? "even" : "weekday",
            booksFixed,
            fixedFloor,
            actualSales > 0 ? Math.Round(actualVariableFromBooks / actualSales * 100, 2, MidpointRounding.AwayFromZero) : 0m,
            Monthly(actualSales),
            Monthly(actualProfit - withheld.FilledCost - actualVariableFromBooks
                + window.Sum(r => r.OtherIncome) - window.Sum(r => r.FixedExpenses)),
            actualSales - actualProfit + withheld.FilledCost,
            withheld.ToDto(),
            expenseRows,
            recurring,
            pendingRecurring);

        return Result.Success(new ProfitPlanDto(
            MonthKey(first), today, state, scopedBranch, branchTimeZone, branches,
            target is null ? null : ToDto(target), calendar,
            basis, requirement, actual, progress, projection, days, weeks, suggestions, history));

        // Uses the month's weekly-off days and its day-of-month closures.
        bool IsOpen(DateOnly d) =>
            !weeklyOff.Contains(d.DayOfWeek) && !closed.Contains(d.Day);

        // Uses today's weekly-off setting and actual closure dates, for days before the month.
        bool IsOpenForward(DateOnly d) =>
            !weeklyOffNow.Contains(d.DayOfWeek) && !pastClosed.Contains(d);

        decimal Monthly(decimal amount) =>
            windowDays > 0 ? Math.Round(amount / windowDays * last.Day, 0, MidpointRounding.AwayFromZero) : 0m;

        // The profile weight is indexed by DayOfWeek, with Sunday as 0; without a profile, each
        // open day weighs 1.
        decimal Weight(DateOnly d) =>
            !IsOpen(d) ? 0m : profile is null ? 1m : profile.Weight[(int)d.DayOfWeek];

        decimal Usual(DateOnly d) => Weight(d) * flatUsual;

        // Weeks are numbered from 1, and the last flag marks a week as complete once its final day
        // is before today.
        PlanWeekDto Week(PlanDayDto[] week, int index) => new(
            index + 1,
            week[0].Date,
            week[^1].Date,
            week.Count(d => d.Open),
            week.Sum(d => d.Target),
            week.Sum(d => d.Actual ?? 0m),
            week[^1].Date < today);
    }
}
