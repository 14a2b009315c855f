namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Turns an EMI plan into its instalment schedule.
/// </summary>
public static class EmiSchedule
{
    /// <summary>
    /// Splits the financed balance across equal monthly instalments,
    /// marks each paid, due or overdue, and summarises what it found.
    /// </summary>
    /// <param name="outstanding">
    /// What is still owed on the plan — drives which instalments count as paid.
    /// </param>
    public static EmiDto Build(
        int months,
        decimal markupPercent,
        decimal markup,
        decimal downPayment,
        decimal grandTotal,
        decimal outstanding,
        DateOnly firstDue,
        DateOnly today)
    {
        // Zero or negative month counts become a single instalment, so the division below never
        // divides by zero.
        months = Math.Max(1, months);
        var financed = Math.Max(0m, grandTotal - downPayment);
        // Outstanding is kept within 0..financed, so an overpayment or a figure above the plan
        // cannot make the paid share negative or larger than the schedule.
        outstanding = Math.Clamp(outstanding, 0m, financed);
        // Amount already collected; it is spent on instalments in order, oldest first.
        var remaining = financed - outstanding;

        // Example: 1000 over 3 months gives 333.33 each, and the last instalment becomes 333.34.
        var each = Math.Round(financed / months, 2, MidpointRounding.AwayFromZero);

        var schedule = new List<EmiInstalmentDto>(months);
        decimal assigned = 0m;
        int overdueCount = 0;
        decimal overdueAmount = 0m;
        DateOnly? nextDueDate = null;
        decimal nextDueAmount = 0m;

        for (var no = 1; no <= months; no++)
        {
            // Last instalment absorbs the rounding remainder.
            var amount = no == months ? financed - assigned : each;
            assigned += amount;

            var paid = Math.Clamp(remaining, 0m, amount);
            remaining -= paid;

            var dueDate = firstDue.AddMonths(no - 1);
            var left = amount - paid;

            EmiInstalmentStatus status;
            // A leftover of half a paisa or less counts as settled, absorbing rounding dust.
            if (left <= 0.005m) status = EmiInstalmentStatus.Paid;
            else if (dueDate < today) status = EmiInstalmentStatus.Overdue;
            else if (paid > 0.005m) status = EmiInstalmentStatus.PartPaid;
            else status = EmiInstalmentStatus.Upcoming;

            if (status == EmiInstalmentStatus.Overdue)
            {
                overdueAmount += left;
                overdueCount += 1;
            }
            else if (left > 0.005m && nextDueDate is null)
            {
                nextDueDate = dueDate;
                nextDueAmount = left;
            }

            schedule.Add(new EmiInstalmentDto(no, dueDate, amount, paid, status));
        }

        return new EmiDto(months, markupPercent, markup, downPayment, financed,
            outstanding, overdueAmount, overdueCount,
            nextDueDate, nextDueAmount, schedule);
    }
}
