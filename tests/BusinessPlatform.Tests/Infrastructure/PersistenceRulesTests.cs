/*
 * Checks the business database's rules on the real EF Core model with the Npgsql provider and a
 * connection string that is never opened; ToQueryString and model metadata need no server. Query
 * filters are checked by their keys, tenant and branch ids by their presence in the generated SQL,
 * and the save and commit interceptors by calling their hooks directly with hand-built event data.
 * The last tests exercise the context's before-commit queue and the cash floor check.
 */
using System.Data.Common;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Persistence.Interceptors;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BusinessPlatform.Tests.Infrastructure;

/// <summary>
/// The rules the business database rests on, checked on the real model (Npgsql provider, no
/// server): per-tenant and soft-delete query filters, the save interceptors and the unit of
/// work's before-commit steps.
/// </summary>
public class PersistenceRulesTests
{
    /// <summary>
    /// These ids are shared by every test in the class.
    /// </summary>
    private static readonly Guid BizA = Guid.NewGuid(), BizB = Guid.NewGuid(), User = Guid.NewGuid();

    /// <summary>
    /// The FixedTenantContext supplies the business and user ids that the filters and stamps use.
    /// </summary>
    private static AppDbContext Db(Guid business, Guid user = default) => new(
        new DbContextOptionsBuilder<AppDbContext>().UseNpgsql("Host=127.0.0.1;Database=none").Options,
        new FixedTenantContext(business, user));

    /// <summary>
    /// Event data whose only real part is the context; the definition is null and the message
    /// formatter returns an empty string.
    /// </summary>
    private static DbContextEventData Saving(DbContext db) => new(null!, (_, _) => "", db);

    /// <summary>
    /// Only the text after the last WHERE is kept, because the SELECT list names every column,
    /// IsDeleted included.
    /// </summary>
    private static string Where(IQueryable q) => q.ToQueryString().Split("WHERE").Last();

    [Fact]
    public void Filters_follow_the_entity_kind()
    {
        using var db = Db(BizA);
        // Filter keys are sorted, so the comparisons below do not depend on the order the filters
        // were declared in.
        string[] Names<T>() => db.Model.FindEntityType(typeof(T))!.GetDeclaredQueryFilters()
            .Select(f => f.Key!).Order().ToArray();

        // Party has both a soft-delete and a tenant filter, Payment only the tenant one, Plan
        // none, and Employee includes the branch filter.
        Assert.Equal([AppDbContext.SoftDeleteFilter, AppDbContext.TenantFilter], Names<Party>());
        Assert.Equal([AppDbContext.TenantFilter], Names<Payment>());
        Assert.Empty(Names<BusinessPlatform.Domain.Subscriptions.Plan>());
        Assert.Contains(AppDbContext.HrBranchFilter, Names<Employee>());
    }

    [Fact]
    public void Each_context_reads_its_own_tenant_and_the_document_sets_keep_it()
    {
        using var a = Db(BizA);
        using var b = Db(BizB);

        // The rendered SQL carries this context's business id and never the other one.
        var sqlA = a.Parties.ToQueryString();
        Assert.Contains(BizA.ToString(), sqlA);
        Assert.DoesNotContain(BizB.ToString(), sqlA);
        Assert.Contains("IsDeleted", Where(a.Parties));
        Assert.Contains(BizB.ToString(), b.Parties.ToQueryString());

        // Numbering sees deleted rows but never another business's.
        Assert.Contains(BizA.ToString(), a.PartiesForDocuments.ToQueryString());
        // The set used for documents keeps the tenant filter and drops soft delete.
        Assert.DoesNotContain("IsDeleted", Where(a.PartiesForDocuments));
    }

    [Fact]
    public void Branch_scope_narrows_employees_but_not_the_document_lookup()
    {
        using var db = Db(BizA);
        var branch = Guid.NewGuid();
        // While no branch scope is set, no branch id appears.
        Assert.DoesNotContain(branch.ToString(), db.Employees.ToQueryString());

        // The scope is set on the context after it was made, and later queries pick it up.
        db.HrBranchScope = branch;
        Assert.Contains(branch.ToString(), db.Employees.ToQueryString());
        var docs = db.EmployeesForDocuments.ToQueryString();
        Assert.DoesNotContain(branch.ToString(), docs);
        Assert.Contains(BizA.ToString(), docs);
        Assert.DoesNotContain("IsDeleted", Where(db.EmployeesForDocuments));
    }

    /// <summary>
    /// Runs the factory on every call and removes nothing.
    /// </summary>
    private sealed class NoCache : ICacheService
    {
        public Task<T?> GetOrSetAsync<T>(string key, TimeSpan ttl, Func<CancellationToken, Task<T>> factory, CancellationToken ct = default)
            => factory(ct)!;
        public Task RemoveAsync(string key, CancellationToken ct = default) => Task.CompletedTask;
    }

    [Fact]
    public void Saving_stamps_new_rows_and_turns_a_delete_of_a_soft_deletable_row_into_an_update()
    {
        using var db = Db(BizA, User);
        var tenant = new FixedTenantContext(BizA, User);
        // The tenant object fills two of the constructor's parameters.
        var stamps = new AuditableEntitySaveChangesInterceptor(tenant, tenant, new NoCache(), new BranchPostingState(), new AuditChangeSet());
        var added = new Party { Name = "New" };
        // This row keeps BizB, so the stamp fills the business id only where none is set.
        var foreign = new Party { Name = "Other", BusinessId = BizB };
        var gone = new Party { Name = "Old", BusinessId = BizA };
        db.Add(added);
        db.Add(foreign);
        // Attach and Remove leave the row Deleted; the interceptor turns it into a Modified row
        // with IsDeleted and a delete time.
        db.Attach(gone);
        db.Remove(gone);

        stamps.SavingChanges(Saving(db), default);

        Assert.Equal(BizA, added.BusinessId);
        Assert.Equal(BizB, foreign.BusinessId);
        Assert.Equal(User, added.CreatedByUserId);
        Assert.NotEqual(default, added.CreatedAtUtc);
        Assert.Equal(EntityState.Modified, db.Entry(gone).State);
        Assert.True(gone.IsDeleted);
        Assert.NotNull(gone.DeletedAtUtc);
    }

    [Fact]
    public void A_save_adding_more_rows_than_the_audit_budget_is_marked_truncated()
    {
        using var db = Db(BizA, User);
        var tenant = new FixedTenantContext(BizA, User);
        var changes = new AuditChangeSet();
        var stamps = new AuditableEntitySaveChangesInterceptor(tenant, tenant, new NoCache(), new BranchPostingState(), changes);
        // 61 added rows against a change list that stops at 60 and is marked truncated.
        for (var i = 0; i < 61; i++) db.Add(new Party { Name = "Imported " + i });

        stamps.SavingChanges(Saving(db), default);

        Assert.Equal(60, changes.Changes.Count);
        Assert.True(changes.Truncated);
    }

    [Fact]
    public void A_commit_is_refused_while_a_stock_settlement_is_unposted()
    {
        using var db = Db(BizA);
        var guard = new StockSettlementGuardInterceptor();
        // Commit event data whose context is db; the ids and time are arbitrary.
        var commit = new TransactionEventData(null!, (_, _) => "", null!, db, Guid.NewGuid(), Guid.NewGuid(), false, DateTimeOffset.UtcNow);

        // Nothing is pending, so the commit passes.
        guard.TransactionCommitting(null!, commit, default);
        db.PendingStockSettlements.Add(new PendingStockSettlement(new DateOnly(2026, 1, 1), 10m));
        // An unposted settlement makes the commit throw.
        Assert.Throws<InvalidOperationException>(() => guard.TransactionCommitting(null!, commit, default));

        // After the unit-of-work state is reset, the same commit passes again.
        db.ResetUnitOfWorkState();
        guard.TransactionCommitting(null!, commit, default);
    }

    [Fact]
    public async Task Before_commit_steps_run_once_per_key_and_a_failure_stops_the_commit()
    {
        using var db = Db(BizA);
        var runs = 0;
        Task<BusinessPlatform.Application.Common.Result> Count(CancellationToken _) { runs++; return Task.FromResult(BusinessPlatform.Application.Common.Result.Success()); }
        // "stock" is registered twice but runs once, "fails" stops the run, and "after" never
        // runs, so runs ends at 1 and the queue is left empty.
        db.OnBeforeCommit("stock", Count);
        db.OnBeforeCommit("stock", Count);
        db.OnBeforeCommit("fails", _ => Task.FromResult(BusinessPlatform.Application.Common.Result.Failure(BusinessPlatform.Application.Common.Error.Validation("no"))));
        db.OnBeforeCommit("after", Count);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => db.RunBeforeCommitAsync(default));
        Assert.Contains("fails", ex.Message);
        Assert.Equal(1, runs);
        Assert.False(db.HasBeforeCommit);
    }

    [Theory]
    [InlineData(-100, -50, false)] // an overdrawn till corrected upward
    [InlineData(100, -50, true)]   // the account exempt for this unit of work
    public void The_cash_floor_lets_upward_corrections_and_the_exempt_account_pass(decimal before, decimal after, bool exempt)
    {
        using var db = Db(BizA);
        var till = new FinancialAccount { Name = "Till", Type = FinancialAccountType.Cash, CurrentBalance = before, BusinessId = BizA };
        db.Attach(till);
        // The exemption is set before the balance changes.
        if (exempt) db.CashFloorExemptAccountId = till.Id;
        till.CurrentBalance = after;

        // Getting past this call means it did not throw, and the till stays Modified: -100 to -50
        // is a rise, and the exempt account may fall from 100 to -50.
        new CashFloorInterceptor(new HttpContextAccessor()).SavingChanges(Saving(db), default);
        Assert.Equal(EntityState.Modified, db.Entry(till).State);
    }
}
