/*
 * Checks ReportService's ledger statements on a PostgreSQL database made per test instance.
 * InitializeAsync creates it from the model and seeds six accounts, a till linked to the cash
 * account, and six two-line journal entries; DisposeAsync drops it. Five entries are posted and
 * one 999 draft is not, so every expected total comes from the posted five. The cash account ends
 * at 1000 + 500 − 200 − 300 + 400 = 1400.
 */
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Tests.Services.ReportsAndDashboard;

/// <summary>
/// The statements the reports page reads from the ledger — trial balance, profit and loss,
/// balance sheet and cash flow — over one small set of posted entries, on a PostgreSQL database
/// of its own (server from BP_TEST_PG).
/// </summary>
public class LedgerStatementsTests : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    private static readonly Guid Biz = Guid.NewGuid(), User = Guid.NewGuid();
    private static readonly DateOnly D1 = new(2025, 3, 1), D2 = new(2025, 3, 10), D3 = new(2025, 3, 20);
    private readonly string _name = "bp_reports_" + Guid.NewGuid().ToString("N");

    private AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString).Options,
        new FixedTenantContext(Biz, User));

    public async Task InitializeAsync()
    {
        await Admin($"CREATE DATABASE \"{_name}\"");
        await using var db = Db();
        await db.Database.EnsureCreatedAsync();
        // Name is set to the code.
        Account Acc(string code, AccountType type, NormalBalance side, ControlAccountType control = ControlAccountType.None) =>
            new() { BusinessId = Biz, Code = code, Name = code, Type = type, NormalBalance = side, ControlType = control, IsActive = true };
        var cash = Acc("1000", AccountType.Asset, NormalBalance.Debit, ControlAccountType.CashAndBank);
        var equipment = Acc("1500", AccountType.Asset, NormalBalance.Debit, ControlAccountType.FixedAsset);
        var loan = Acc("2500", AccountType.Liability, NormalBalance.Credit, ControlAccountType.LoanPayable);
        var capital = Acc("3000", AccountType.Equity, NormalBalance.Credit, ControlAccountType.OwnerCapital);
        var sales = Acc("4000", AccountType.Income, NormalBalance.Credit, ControlAccountType.Sales);
        var rent = Acc("5000", AccountType.Expense, NormalBalance.Debit);
        db.Accounts.AddRange(cash, equipment, loan, capital, sales, rent);
        // The till links the cash financial account to ledger account 1000.
        db.FinancialAccounts.Add(new FinancialAccount { BusinessId = Biz, Name = "Till", Type = FinancialAccountType.Cash, LedgerAccountId = cash.Id, IsActive = true });
        var n = 0;
        void Post(DateOnly date, Account debit, Account credit, decimal amount, bool posted = true)
        {
            var entry = new JournalEntry { BusinessId = Biz, Number = $"JE-{++n}", Date = date, IsPosted = posted };
            entry.Lines.Add(new JournalLine { BusinessId = Biz, JournalEntry = entry, AccountId = debit.Id, Debit = amount, LineNo = 1 });
            entry.Lines.Add(new JournalLine { BusinessId = Biz, JournalEntry = entry, AccountId = credit.Id, Credit = amount, LineNo = 2 });
            db.JournalEntries.Add(entry);
        }
        Post(D1, cash, capital, 1000m);      // owner puts money in
        Post(D2, cash, sales, 500m);         // a cash sale
        Post(D2, rent, cash, 200m);          // rent paid
        Post(D3, equipment, cash, 300m);     // equipment bought
        Post(D3, cash, loan, 400m);          // a loan received
        Post(D3, cash, sales, 999m, posted: false); // a draft never counts
        await db.SaveChangesAsync();
    }

    public async Task DisposeAsync() => await Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");

    [Fact]
    public async Task Statements_agree_with_the_posted_ledger()
    {
        await using var db = Db();
        var reports = new ReportService(db, null!, null!);

        var tb = await reports.TrialBalanceAsync(D3, default);
        // Debit balances are cash 1400 + equipment 300 + rent 200 = 1900. Credit balances are
        // capital 1000 + sales 500 + loan 400 = 1900.
        Assert.Equal(1900m, tb.TotalDebit);
        Assert.Equal(tb.TotalDebit, tb.TotalCredit);

        var pl = await reports.ProfitAndLossAsync(D1, D3, default);
        // Sales 500 less rent 200 gives 300, with the 999 draft left out.
        Assert.Equal((500m, 200m, 300m), (pl.TotalIncome, pl.TotalExpense, pl.NetProfit));

        var bs = await reports.BalanceSheetAsync(D3, default);
        // Assets are cash 1400 + equipment 300 = 1700. The 300 profit is retained, so equity is
        // 1000 + 300 = 1300, and 400 + 1300 = 1700.
        Assert.Equal((1700m, 400m, 300m, 1300m), (bs.TotalAssets, bs.TotalLiabilities, bs.RetainedEarnings, bs.TotalEquity));
        Assert.True(bs.IsBalanced);

        var assets = await reports.AssetsLiabilitiesAsync(true, D3, default);
        Assert.Equal(1700m, assets.Total);
        // The total of 1700 matches the assets above, split into two groups.
        Assert.Equal(2, assets.Groups.Count);
    }

    /// <summary>
    /// From day 1, operating is 500 − 200, investing is −300 for equipment, and financing is 1000
    /// capital + 400 loan. From day 10 the capital entry falls before the window, so the opening is
    /// 1000 and financing is 400. Both cases close at 1400.
    /// </summary>
    [Theory]
    [InlineData(1, 300, -300, 1400, 0, 1400)]     // the whole month
    [InlineData(10, 300, -300, 400, 1000, 1400)]  // the owner's money is already in the opening
    public async Task Cash_flow_sorts_each_cash_move_by_what_it_paid_for(int fromDay, int operating, int investing, int financing, int opening, int closing)
    {
        await using var db = Db();
        var flow = await new ReportService(db, null!, null!).CashFlowAsync(new DateOnly(2025, 3, fromDay), D3, default);
        Assert.Equal(((decimal)operating, (decimal)investing, (decimal)financing), (flow.Operating, flow.Investing, flow.Financing));
        Assert.Equal(((decimal)opening, (decimal)closing), (flow.OpeningCash, flow.ClosingCash));
        // Net change is the sum of the three sections, and in both cases opening + net change =
        // closing.
        Assert.Equal(flow.Operating + flow.Investing + flow.Financing, flow.NetChange);
    }

    /// <summary>
    /// Runs on the postgres database. Database names are quoted in this class's CREATE and DROP
    /// statements.
    /// </summary>
    private static async Task Admin(string sql)
    {
        await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ConnectionString);
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }
}
