/*
 * Calls four static rules directly, with no database: the due date of a recurring expense in a
 * month, the key that marks one month of one expense, whether a stock transfer travels between
 * branches, and the split of an advance into monthly shares under a cap.
 */
using BusinessPlatform.Infrastructure.Services;
using Xunit;

namespace BusinessPlatform.Tests.Services;

/// <summary>The due day of a recurring expense, the road rule of a stock transfer, and the
/// split of an advance over the months it pays for.</summary>
public class ScheduleAndSplitRulesTests
{
    /// <summary>
    /// DueDate takes the month's first day and the wanted day. A day past the month's end becomes
    /// its last day, so 31 in April gives 30, and 30 in February gives 28, or 29 in 2028.
    /// </summary>
    [Theory]
    [InlineData(2026, 4, 31, 30)]   // 31 clamps to the month's last day
    [InlineData(2026, 2, 30, 28)]
    [InlineData(2028, 2, 30, 29)]   // leap year
    [InlineData(2026, 3, 5, 5)]
    public void Recurring_expense_due_day_is_clamped_to_the_month(int year, int month, int day, int expected) =>
        Assert.Equal(new DateOnly(year, month, expected), RecurringExpenseService.DueDate(new DateOnly(year, month, 1), day));

    [Fact]
    public void Recurring_expense_month_key_is_stable_per_month_only()
    {
        var id = Guid.NewGuid();
        // The 1st and the 20th of March give the same key, and the 1st of April gives a different
        // one.
        Assert.Equal(RecurringExpenseService.MonthKey(id, new DateOnly(2026, 3, 1)), RecurringExpenseService.MonthKey(id, new DateOnly(2026, 3, 20)));
        Assert.NotEqual(RecurringExpenseService.MonthKey(id, new DateOnly(2026, 3, 1)), RecurringExpenseService.MonthKey(id, new DateOnly(2026, 4, 1)));
    }

    [Fact]
    public void Only_a_transfer_between_two_different_branches_goes_on_the_road()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        Assert.True(StockTransferService.GoesOnTheRoad(a, b));
        Assert.False(StockTransferService.GoesOnTheRoad(a, a));
        // A missing source branch keeps the transfer off the road.
        Assert.False(StockTransferService.GoesOnTheRoad(null, b));
    }

    [Theory]
    [InlineData(100.0, 3, 50.0, new[] { 33.33, 33.33, 33.34 })]
    [InlineData(90.0, 3, 30.0, new[] { 30.0, 30.0, 30.0 })]
    public void Advance_splits_into_capped_shares_that_sum_to_the_amount(double amount, int count, double cap, double[] expected)
    {
        // 100 over three months gives 33.33, 33.33 and 33.34. The leftover cent sits on the last
        // share, so the shares add back to 100.
        var shares = SeriesAdvance.Split((decimal)amount, count, (decimal)cap);
        Assert.NotNull(shares);
        Assert.Equal(expected.Select(e => (decimal)e), shares!);
        Assert.Equal((decimal)amount, shares!.Sum());
    }

    /// <summary>
    /// Three months capped at 30 hold only 90, short of 100. Zero months or a zero amount are
    /// refused too, each as null.
    /// </summary>
    [Theory]
    [InlineData(100.0, 3, 30.0)]   // more than every month's cap together
    [InlineData(100.0, 0, 50.0)]
    [InlineData(0.0, 3, 50.0)]
    public void Advance_that_cannot_be_split_is_refused(double amount, int count, double cap) =>
        Assert.Null(SeriesAdvance.Split((decimal)amount, count, (decimal)cap));
}
