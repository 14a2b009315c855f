using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Planning;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class HrModelConfig
{
    /// <summary>
    /// Table names are set explicitly, so renaming an entity class leaves its table as is.
    /// </summary>
    public static void Configure(ModelBuilder b)
    {
        // Employee rows are looked up by business together with branch, active flag or code.
        b.Entity<Employee>(e =>
        {
            e.ToTable("employees");
            e.Property(x => x.Code).HasMaxLength(32);
            // Codes stay unique only among rows not soft-deleted, so a deleted employee's code can
            // be reused by a new row in the same business.
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter("\"IsDeleted\" = false");
            e.HasIndex(x => new { x.BusinessId, x.IsActive });
            // Lookup by Aegis identity. Filtered NOT NULL so the many unlinked rows stay out of
            // the index.
            e.HasIndex(x => x.AegisUserId).HasFilter("\"AegisUserId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.BranchId });
        });
        b.Entity<SalaryComponent>(e =>
        {
            e.ToTable("salary_components");
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId });
        });

        b.Entity<ProfitTarget>(e =>
        {
            e.ToTable("profit_targets");
            // One global row per month (BranchId IS NULL) and one per branch per month — two
            // partial unique indexes.
            e.HasIndex(x => new { x.BusinessId, x.Month }).IsUnique()
                .HasFilter("\"BranchId\" IS NULL");
            e.HasIndex(x => new { x.BusinessId, x.Month, x.BranchId }).IsUnique()
                .HasFilter("\"BranchId\" IS NOT NULL");
            // Precision 7, scale 4 keeps four decimals and up to 999.9999, e.g. 12.5% stored as
            // 12.5000.
            e.Property(x => x.MarginPercent).HasPrecision(7, 4);
            e.Property(x => x.ClosedDays).HasMaxLength(100);
            e.Property(x => x.WeeklyOff).HasMaxLength(20);
            e.Property(x => x.Note).HasMaxLength(500);
        });

        b.Entity<SalesTarget>(e =>
        {
            e.ToTable("sales_targets");
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId, x.Period, x.StartDate }).IsUnique();
            // Range matching: currently-active rows for a date range in one pass.
            e.HasIndex(x => new { x.BusinessId, x.StartDate, x.EndDate });
            e.Property(x => x.CommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.Note).HasMaxLength(256);
        });

        // VAN trips — one cash settlement unit per delivery van.
        b.Entity<VanTrip>(e =>
        {
            e.ToTable("van_trips");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // At most one Open trip per driver per business — settle it before starting the next.
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId }).IsUnique()
                .HasFilter("\"Status\" = 0");
            e.HasIndex(x => new { x.BusinessId, x.Date });
            // These money columns share one precision; a new amount column on VanTrip needs adding
            // to this list or it keeps the provider default.
            foreach (var d in new[] { nameof(VanTrip.SalesTotal), nameof(VanTrip.CashInHand),
                nameof(VanTrip.CashDeposited), nameof(VanTrip.CommissionAmount), nameof(VanTrip.CashShort) })
            {
                e.Property(d).HasPrecision(18, 4);
            }
            e.Property(x => x.CommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.Note).HasMaxLength(512);
            // Xmin concurrency: concurrent updates must not clobber each other and lose a deposit.
            e.Property<uint>("xmin").IsRowVersion();
        });

        // ── HR salary foundation: pay adjustments ──
        b.Entity<EmployeePayAdjustment>(e =>
        {
            e.ToTable("employee_pay_adjustments");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Note).HasMaxLength(512);
            e.Property(x => x.Amount).HasPrecision(18, 4);
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId, x.Date });
            // Partial index over adjustments not yet taken into a payslip, keeping the scan for
            // pending items small as absorbed rows pile up.
            e.HasIndex(x => new { x.BusinessId, x.Date }).HasDatabaseName("ix_employee_pay_adjustments_unabsorbed")
                .HasFilter("\"PayslipId\" IS NULL");
            // Once a payslip is voided, this finds the rows it absorbed so they can be released.
            e.HasIndex(x => x.PayslipId).HasFilter("\"PayslipId\" IS NOT NULL");
            // IsEarning/SignedAmount are derived — not columns.
            e.Ignore(x => x.IsEarning);
            e.Ignore(x => x.SignedAmount);
        });

        b.Entity<WorkEntry>(e =>
        {
            e.ToTable("work_entries");
            e.Property(x => x.Quantity).HasPrecision(18, 4);
            e.Property(x => x.Note).HasMaxLength(256);
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId, x.Date });
            // Same pending-only pattern as pay adjustments: rows with no PayslipId are the ones a
            // payroll run can still claim.
            e.HasIndex(x => new { x.BusinessId, x.Date }).HasDatabaseName("ix_work_entries_unclaimed")
                .HasFilter("\"PayslipId\" IS NULL");
            e.HasIndex(x => x.PayslipId).HasFilter("\"PayslipId\" IS NOT NULL");
            // Xmin concurrency: a concurrent pair must not grab the same entries twice.
            e.Property<uint>("xmin").IsRowVersion();
        });

        b.Entity<PayrollRun>(e =>
        {
            e.ToTable("payroll_runs");
            e.Property(x => x.Number).HasMaxLength(40);
            // At most one payroll run per business per calendar month; a second run for the same
            // period fails on insert.
            e.HasIndex(x => new { x.BusinessId, x.PeriodYear, x.PeriodMonth }).IsUnique();
            e.UseXminConcurrency(); // double-approve race
        });

        b.Entity<Payslip>(e =>
        {
            e.ToTable("payslips");
            e.HasIndex(x => new { x.BusinessId, x.PayrollRunId });
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId });
            e.UseXminConcurrency(); // PaySlip vs Void race
        });

        b.Entity<PayslipLine>(e =>
        {
            e.ToTable("payslip_lines");
            e.HasIndex(x => new { x.BusinessId, x.PayslipId });
        });

        // ── HR: attendance ──
        b.Entity<Attendance>(e =>
        {
            e.ToTable("attendances");
            // One day per employee.
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId, x.Date }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Date });
            e.Property(x => x.Note).HasMaxLength(256);
        });

        // ── HR: leave requests ──
        b.Entity<LeaveRequest>(e =>
        {
            e.ToTable("leave_requests");
            e.HasIndex(x => new { x.BusinessId, x.EmployeeId, x.FromDate });
            e.HasIndex(x => new { x.BusinessId, x.Status });
            // Two decimals so half days fit, e.g. 1.5; at most 9999.99.
            e.Property(x => x.Days).HasPrecision(6, 2);
            e.Property(x => x.Reason).HasMaxLength(512);
            e.Property(x => x.DecisionNote).HasMaxLength(512);
        });
    }
}
