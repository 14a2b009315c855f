/*
 * Computes plan-change pricing for a subscription. Prices come from BillingCycles, and the unused
 * credit of the current term is prorated by whole remaining days. BuildPreview combines these into
 * a ProrationPreviewDto. UnusedCredit and DaysRemaining apply the same status and period-end
 * guards, so an inactive, open-ended or expired subscription yields zero in both. No state is
 * kept; each method reads only its arguments.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;

namespace BusinessPlatform.Application.Subscriptions;

public static class ProrationCalculator
{
    public static decimal PlanPrice(Plan plan, BillingCycle cycle) => BillingCycles.PriceOf(plan, cycle);

    // 주기 버킷의 명목 날짜 근사(일).
    public static int PeriodDays(BillingCycle cycle) => BillingCycles.NominalDays(cycle);

    public static decimal UnusedCredit(
        Subscription sub, Plan currentPlan, DateTimeOffset now)
    {
        if (sub.Status != SubscriptionStatus.Active) return 0m;
        if (sub.CurrentPeriodEndUtc is null || sub.CurrentPeriodEndUtc <= now) return 0m;

        // 정가가 0 이하인 플랜은 환급 없음.
        var fullPrice = PlanPrice(currentPlan, sub.BillingCycle);
        if (fullPrice <= 0m) return 0m;

        // 만료가 더 멀리 있어도 현재 플랜의 정가 범위만 환급한다.
        var coveredMonths = BillingCycles.CoveredMonths(sub.BillingCycle, sub.PeriodBonusMonths);
        // Caps the refundable base at list price, deriving it from MRR times covered months. For
        // example, MRR 9.99 over 12 months gives 119.88, and against a list price of 120 the 0.12
        // gap is within 0.01×12, so the base snaps back to 120.
        var comparableRemaining = Math.Min(fullPrice, sub.MrrAmount * coveredMonths);
        // 반올림 오차 흡수(≤ 0.01×N/월).
        if (fullPrice - comparableRemaining <=
            0.01m * coveredMonths)
            comparableRemaining = fullPrice;
        if (comparableRemaining <= 0m) return 0m;

        // 잔여 일수 내림.
        var daysRemaining = Math.Floor((decimal)(sub.CurrentPeriodEndUtc.Value - now).TotalDays);
        if (daysRemaining <= 0m) return 0m;

        var daysTotal = BillingCycles.CoveredDays(sub.BillingCycle, sub.PeriodBonusMonths);
        // Prorates linearly by remaining whole days. For example, a base of 120 over 360 covered
        // days with 90 left gives 30.00, which is then capped at the base and rounded half away
        // from zero to cents.
        var credit = comparableRemaining / daysTotal * daysRemaining;
        return Math.Round(Math.Min(credit, comparableRemaining), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>현재 기간 종료가 표준 1주기 종료 + 1일을 넘으면 True.</summary>
    public static bool HoldsMoreThanOneTerm(Subscription sub)
    {
        if (sub.CurrentPeriodStartUtc is null || sub.CurrentPeriodEndUtc is null) return false;
        var standard = BillingCycles.PeriodEnd(
            sub.CurrentPeriodStartUtc.Value, sub.BillingCycle, sub.PeriodBonusMonths);
        // standard + 1일까지는 1주기 분량으로 간주.
        return sub.CurrentPeriodEndUtc.Value > standard.AddDays(1);
    }

    /// <summary>
    /// Upgrade/Change 보상 금액 — 같은 플랜이면 0, 다른 플랜이면 현재 플랜의 미사용 잔액.
    /// </summary>
    public static decimal CreditForChange(
        Subscription sub, Plan currentPlan, Plan newPlan, DateTimeOffset now)
        => currentPlan.Id == newPlan.Id ? 0m : UnusedCredit(sub, currentPlan, now);

    public static int DaysRemaining(Subscription sub, DateTimeOffset now)
    {
        if (sub.Status != SubscriptionStatus.Active) return 0;
        if (sub.CurrentPeriodEndUtc is null || sub.CurrentPeriodEndUtc <= now) return 0;
        return (int)Math.Floor((sub.CurrentPeriodEndUtc.Value - now).TotalDays);
    }

    public static ProrationPreviewDto BuildPreview(
        Subscription sub, Plan currentPlan, Plan newPlan,
        BillingCycle newCycle, DateTimeOffset now)
    {
        var current = PlanPrice(currentPlan, sub.BillingCycle);
        var @new = PlanPrice(newPlan, newCycle);
        // Credit never exceeds the new price, so the charge below is never negative and any
        // surplus credit is not carried into the preview.
        var credit = Math.Min(CreditForChange(sub, currentPlan, newPlan, now), @new);
        var charge = Math.Max(0m, @new - credit);
        // IsSamePlan needs both the plan and the cycle unchanged, while the credit above is zero
        // whenever only the plan id matches, even if the cycle changes.
        bool isChange = currentPlan.Id == newPlan.Id && sub.BillingCycle == newCycle;

        return new ProrationPreviewDto(
            currentPlan.Id, currentPlan.Name, sub.BillingCycle, current,
            sub.CurrentPeriodEndUtc, DaysRemaining(sub, now),
            newPlan.Id, newPlan.Name, newCycle, @new, credit, charge,
            newPlan.CurrencyCode,
            IsUpgrade: @new > current,
            IsSamePlan: isChange);
    }
}
