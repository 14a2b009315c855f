/*
 * Turns a party's signed opening balance into one balanced two-line journal through the journal
 * service, resolving the control accounts it needs and returning the service's posting result.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Books a party's opening balance as a single journal — debit (customer) / credit (supplier)
/// the party's control account, balanced against Opening Balance Equity.
/// Positive ⇒ receivable; negative ⇒ payable.
/// </summary>
internal static class PartyOpeningJournal
{
    public static async Task<Result> PostAsync(
        IJournalService journal, Party party, DateOnly date, CancellationToken ct)
    {
        // Magnitudes of 0.005 or less count as zero, so no journal is posted and success is
        // returned; for example, -0.004 is skipped.
        var amount = Math.Abs(party.OpeningBalance);
        if (amount <= 0.005m) return Result.Success();

        var equity = await journal.ResolveControlAccountAsync(ControlAccountType.OpeningBalanceEquity, ct);
        var memo = "Opening balance — " + party.Name;

        List<JournalLineInput> lines;
        // Past the threshold the balance is nonzero, so its sign alone picks the side: -250 gives
        // a debit to equity of 250 and a credit to payable of 250.
        if (party.OpeningBalance > 0)   // receivable
        {
            var ar = await journal.ResolveControlAccountAsync(ControlAccountType.AccountsReceivable, ct);
            // Only the control-account line carries the party's id; the equity line stays
            // unlinked.
            lines = new List<JournalLineInput>
            {
                new(ar, amount, 0, party.Id, "Opening receivable"),
                new(equity, 0, amount, null, "Opening balance"),
            };
        }
        else                            // payable
        {
            var ap = await journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, ct);
            lines = new List<JournalLineInput>
            {
                new(equity, amount, 0, null, "Opening balance"),
                new(ap, 0, amount, party.Id, "Opening payable"),
            };
        }
        // Whatever the posting returns, failure included, passes straight back to the caller.
        return await journal.PostAsync(date, JournalSource.Opening, null, party.Id, memo, lines, ct);
    }
}
