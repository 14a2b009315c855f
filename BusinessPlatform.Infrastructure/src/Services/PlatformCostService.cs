/*
 * Records, edits and sums up platform costs held in the EF Core context, and sets them against
 * income from the insights service. Create and update both run input through Validate before any
 * row is written. The summary takes its month window from the income series so costs and income
 * line up month by month. It groups costs by month and category in the query, then regroups that
 * small result in memory.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

internal sealed class PlatformCostService : IPlatformCostService
{
    private const decimal MaxAmount = 100_000_000m;
    private readonly AppDbContext _db;
    private readonly IPlatformInsightsService _insights;

    public PlatformCostService(AppDbContext db, IPlatformInsightsService insights)
    {
        _db = db;
        _insights = insights;
    }

    /// <summary>
    /// Both dates are inclusive. Rows come newest first, with creation time breaking ties on the
    /// same date, and at most 2000 are returned.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCostDto>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => await _db.PlatformCosts.AsNoTracking()
            .Where(c => c.Date >= from && c.Date <= to)
            .OrderByDescending(c => c.Date).ThenByDescending(c => c.CreatedAtUtc)
            .Select(c => new PlatformCostDto(c.Id, c.Date, c.Category, c.Description, c.Amount))
            .Take(2000).ToListAsync(ct);

    public async Task<PlatformCostSummaryDto> SummaryAsync(int months, CancellationToken ct)
    {
        // Out-of-range month counts fall back to 12 rather than failing, so both 0 and 40 become
        // 12.
        if (months is < 1 or > 36)
        {
            months = 12;
        }

        var income = await _insights.GetIncomeAsync(months, ct);
        // The window starts at the first income month when the series has entries. Otherwise it
        // counts back months-1 from today at UTC+6, so months=12 in March starts in April of the
        // year before.
        var first = income.Series.Count > 0
            ? new DateOnly(income.Series[0].Year, income.Series[0].Month, 1)
            : DateOnly.FromDateTime(DateTime.UtcNow.AddHours(6)).AddMonths(-(months - 1));
        // Snaps the fallback date to the first of its month so the range covers whole months.
        first = new DateOnly(first.Year, first.Month, 1);
        // Exclusive end: a first month of 2024-04-01 with 12 series entries gives 2025-04-01.
        var after = first.AddMonths(income.Series.Count > 0 ? income.Series.Count : months);

        var rows = await _db.PlatformCosts.AsNoTracking()
            .Where(c => c.Date >= first && c.Date < after)
            .GroupBy(c => new { c.Date.Year, c.Date.Month, c.Category })
            .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Category, Amount = g.Sum(c => c.Amount) })
            .ToListAsync(ct);

        // Builds one entry per income month, so a month with no costs gets a total of 0.
        var series = income.Series
            .Select(m => new PlatformCostMonthDto(
                m.Year, m.Month,
                rows.Where(r => r.Year == m.Year && r.Month == m.Month).Sum(r => r.Amount)))
            .ToList();

        var categories = rows
            .GroupBy(r => r.Category)
            .Select(g => new PlatformCostCategoryDto(g.Key, g.Sum(r => r.Amount)))
            .OrderByDescending(x => x.Amount)
            .ToList();

        // With an empty income series the month list is empty, but this total still covers the
        // fallback window.
        var totalCost = rows.Sum(r => r.Amount);
        return new PlatformCostSummaryDto(
            months,
            totalCost,
            income.Window.Net,
            income.Window.Net - totalCost,
            series,
            categories);
    }

    private static Result<PlatformCostInput> Validate(PlatformCostInput input)
    {
        var description = input.Description?.Trim() ?? "";
        // A null or whitespace-only description trims to empty and is rejected.
        if (description.Length is 0 or > 200)
        {
            return Error.Validation("Say what the cost was for (up to 200 characters).");
        }

        if (input.Amount <= 0m || input.Amount > MaxAmount)
        {
            return Error.Validation("Enter an amount above zero.");
        }

        // decimal.Round turns 12.345 into 12.34, which differs from the input, so it fails; 12.34
        // passes.
        if (decimal.Round(input.Amount, 2) != input.Amount)
        {
            return Error.Validation("Use at most two decimals (paisa).");
        }

        // Rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(input.Category))
        {
            return Error.Validation("Choose a category.");
        }

        // Returns a copy with the trimmed description, so the cleaned text is what gets stored.
        return Result.Success(input with { Description = description });
    }

    public async Task<Result<PlatformCostDto>> CreateAsync(PlatformCostInput input, CancellationToken ct)
    {
        var ok = Validate(input);
        if (ok.IsFailure)
        {
            return ok.Error!;
        }

        var input_ = ok.Value!;
        var row = new PlatformCost { Date = input_.Date, Category = input_.Category, Description = input_.Description, Amount = input_.Amount };
        _db.PlatformCosts.Add(row);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new PlatformCostDto(row.Id, row.Date, row.Category, row.Description, row.Amount));
    }

    public async Task<Result<PlatformCostDto>> UpdateAsync(Guid id, PlatformCostInput input, CancellationToken ct)
    {
        // Validation runs before the lookup, so invalid input for a missing id reports the
        // validation error.
        var ok = Validate(input);
        if (ok.IsFailure)
        {
            return ok.Error!;
        }

        // The row is tracked, so the assignments below are written by SaveChangesAsync.
        var row = await _db.PlatformCosts.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (row is null)
        {
            return Error.NotFound("Cost not found.");
        }

        var v = ok.Value!;
        row.Date = v.Date;
        row.Category = v.Category;
        row.Description = v.Description;
        row.Amount = v.Amount;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new PlatformCostDto(row.Id, row.Date, row.Category, row.Description, row.Amount));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var row = await _db.PlatformCosts.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (row is null)
        {
            return Result.Failure(Error.NotFound("Cost not found."));
        }

        _db.PlatformCosts.Remove(row);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }
}
