/*
 * Backs purchase bills with four helpers: checking and totalling extra-cost lines against the
 * account that paid them, labelling a bill paid from several accounts, adding the journal lines
 * for returned empty containers, and turning a stored purchase into its DTO with looked-up names.
 * ResolveExtraCostsAsync cleans and counts the cost lines before any database lookup, and asks for
 * an account only when the cleaned total is above zero. ToDto reads the stored extra costs back
 * from JSON with ExtraCostJson and works out per-unit net and tax figures from the bill's own
 * lines.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService : IPurchaseService
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively; relaxed
    /// escaping leaves non-ASCII label text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions ExtraCostJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Validates the extra-cost lines against the account that paid them, and totals them.</summary>
    private async Task<Result<(List<PurchaseExtraCostInput> Cleaned, decimal Total, FinancialAccount? Account)>> ResolveExtraCostsAsync(
        IReadOnlyList<PurchaseExtraCostInput>? input, Guid? accountId, CancellationToken ct)
    {
        var rows = new List<PurchaseExtraCostInput>();
        // A null list is treated as empty, so a bill with no costs succeeds with a zero total and
        // no account.
        foreach (var c in input ?? [])
        {
            // A negative amount fails the whole request; it is checked before conversion so it
            // cannot be skipped as a zero line.
            if (c.Amount < 0)
            {
                return Error.Validation("A cost amount cannot be negative.");
            }
            // The converted amount is what gets stored and summed, and a line that converts to
            // zero or less is dropped without an error.
            var amt = Money.ToPoisha(c.Amount);
            if (amt <= 0)
            {
                continue;
            }
            // A blank label becomes "Cost", and other labels are trimmed and cut to 60 characters,
            // so a 75-character label keeps its first 60.
            var label = string.IsNullOrWhiteSpace(c.Label) ? "Cost" : c.Label.Trim();
            rows.Add(new PurchaseExtraCostInput(label.Length > 60 ? label[..60] : label, amt));
        }

        // The limit counts only kept lines, so 25 inputs of which 5 are zero still pass.
        if (rows.Count > 20)
        {
            return Error.Validation("Up to 20 costs can be added to one bill.");
        }

        var total = rows.Sum(r => r.Amount);
        // Returning here means the account id is neither required nor checked when nothing is
        // owed.
        if (total <= 0)
        {
            return Result.Success<(List<PurchaseExtraCostInput>, decimal, FinancialAccount?)>((rows, 0m, null));
        }

        if (accountId is not { } id)
        {
            return Error.Validation("Choose the account these costs were paid from.");
        }

        var account = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null)
        {
            return Error.Validation("The account for the costs was not found.");
        }
        if (!account.IsActive)
        {
            return Error.Validation($"{account.Name} is switched off, so it can't pay these costs.");
        }
        // A null branch result counts as a pass; only an explicit failure stops the costs.
        var branchCheck = await _branch.ForAccountAsync(account.Id, ct);
        if (branchCheck is not null && branchCheck.IsFailure)
        {
            return branchCheck.Error!;
        }

        return Result.Success<(List<PurchaseExtraCostInput>, decimal, FinancialAccount?)>((rows, total, account));
    }

    /// <summary>One label for a bill that was paid in more than one way.</summary>
    private static string? PaymentLabel(List<string> accounts)
    {
        // With three accounts the label is the first name followed by " +2", so list order decides
        // which account is shown.
        if (accounts is null || accounts.Count == 0)
        {
            return null;
        }
        return accounts.Count == 1 ? accounts[0] : $"{accounts[0]} +{accounts.Count - 1}";
    }

    /// <summary>Empty-bottle leg of the posting: the returned containers leave stock, and any difference between
    /// the container credit and that value is booked as an exchange gain or loss.</summary>
    private async Task AddContainerLegsAsync(List<JournalLineInput> journalLines, Guid inventoryAccount,
        decimal credit, decimal relief, CancellationToken ct)
    {
        // Amounts within half a hundredth are treated as rounding residue and produce no line.
        if (relief > 0.005m)
        {
            journalLines.Add(new JournalLineInput(inventoryAccount, 0m, relief, null, "Empty containers returned"));
        }

        // The variance goes to the Shrinkage control account; with credit 500 and relief 450, the
        // 50 goes in the same amount column as the inventory relief, and with credit 400 and
        // relief 450, 50 goes in the other column.
        var variance = credit - relief;
        if (Math.Abs(variance) <= 0.005m)
        {
            return;
        }
        var varianceAccount = await _journal.ResolveControlAccountAsync(ControlAccountType.Shrinkage, ct);
        journalLines.Add(variance > 0
            ? new JournalLineInput(varianceAccount, 0m, variance, null, "Container exchange gain")
            : new JournalLineInput(varianceAccount, -variance, 0m, null, "Container exchange loss"));
    }

    /// <summary>The container items, by product id, for the bottle money these bills hold.</summary>
    private async Task<Dictionary<Guid, string>?> ContainerNamesAsync(Dictionary<Guid, Guid> containerByProduct, CancellationToken ct)
    {
        // A null or empty map gives null, not an empty dictionary.
        if (containerByProduct is not { Count: > 0 })
        {
            return null;
        }
        // Query filters are bypassed here, so the business match is applied again by hand.
        var names = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && containerByProduct.Values.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Keys stay product ids and values become container item names; a product whose container
        // item is not found is left out.
        return containerByProduct.Where(kv => names.ContainsKey(kv.Value))
            .ToDictionary(kv => kv.Key, kv => names[kv.Value]);
    }

    // base value -> (net, tax) per base unit
    private static PurchaseDto ToDto(BusinessPlatform.Domain.Purchases.Purchase pur, string? partyName,
        IReadOnlyDictionary<Guid, string> productNames, string createdByName,
        IReadOnlyList<BusinessPlatform.Application.Sales.SalesPaymentDto>? payments = null,
        IReadOnlyDictionary<Guid, string>? unitSymbols = null,
        IReadOnlyDictionary<Guid, string>? containerNames = null,
        IReadOnlyDictionary<int, decimal>? returnedPerLine = null,
        IReadOnlyDictionary<Guid, string>? variantNames = null)
    {
        // Lines are grouped by product and variant; for two lines with base quantities 10 and 20
        // and net amounts 100 and 260, net per base unit is 360 / 30 = 12. A zero total quantity
        // gives (0, 0) instead of dividing by zero.
        var perBase = pur.Lines
            .GroupBy(l => new ReturnItem(l.ProductId, l.VariantId))
            .ToDictionary(g => g.Key, g =>
            {
                var tq = g.Sum(x => x.QtyBase);
                return tq <= 0m
                    ? (0m, 0m)
                    : (g.Sum(x => x.LineTotal - x.TaxAmount) / tq, g.Sum(x => x.TaxAmount) / tq);
            });

        // Turns a per-base-unit value back into a per-entered-unit one, counting free quantity:
        // base value 12, QtyBase 24, Qty 10 and FreeQty 2 give 12 × 24 / 12 = 24, rounded to six
        // places; zero entered quantity gives 0.
        static decimal PerEnteredUnit(BusinessPlatform.Domain.Purchases.PurchaseLine l, decimal baseValue) =>
            l.Qty + l.FreeQty > 0m ? Math.Round(baseValue * l.QtyBase / (l.Qty + l.FreeQty), 6) : 0m;

        // The subtotal is rebuilt from the lines as quantity times rate less line discount, so it
        // leaves out tax and free quantity.
        return new PurchaseDto(
            pur.Id,
            pur.Number,
            pur.PartyId,
            partyName,
            pur.WarehouseId,
            pur.Date,
            pur.PurchaseType,
            pur.Status,
            pur.SupplierInvoiceNo,
            pur.Lines.Sum(l => l.Qty * l.Rate - l.DiscountAmount),
            pur.TaxTotal,
            pur.GrandTotal,
            pur.PaidAmount,
            pur.Lines
                .OrderBy(l => l.LineNo)
                .Select(l => new PurchaseLineDto(
                    l.ProductId,
                    VariantLineNames.Compose(
                        productNames.GetValueOrDefault(l.ProductId, ""),
                        l.VariantId,
                        variantNames ?? new Dictionary<Guid, string>()),
                    l.UnitId,
                    l.BatchNo,
                    l.Qty,
                    l.QtyBase,
                    l.Rate,
                    l.LandedUnitCost,
                    l.TaxRate,
                    l.TaxAmount,
                    l.LineTotal,
                    l.FreeQty,
                    l.DiscountAmount,
                    unitSymbols?.GetValueOrDefault(l.UnitId, "") ?? "",
                    l.ContainerQty,
                    l.ContainerValue,
                    containerNames?.GetValueOrDefault(l.ProductId),
                    l.VariantId,
                    returnedPerLine?.GetValueOrDefault(l.LineNo) ?? 0m,
                    PerEnteredUnit(l, perBase[new ReturnItem(l.ProductId, l.VariantId)].Item1),
                    PerEnteredUnit(l, perBase[new ReturnItem(l.ProductId, l.VariantId)].Item2),
                    l.ExpiryDate,
                    null))
                .ToList(),
            pur.DiscountTotal,
            pur.FreightTotal,
            pur.ChargesLabel,
            pur.CreatedAtUtc,
            pur.CreatedByUserId,
            createdByName,
            payments,
            pur.ChangeAmount,
            pur.SettledOutstanding,
            pur.Notes,
            pur.ContainerCreditTotal,
            pur.ReturnedTotal,
            pur.ReturnSettled)
        {
            // ExtraCosts stays null when nothing was stored; otherwise the JSON is read with the
            // same options field this file declares.
            CreditApplied = pur.CreditApplied,
            ExtraCostTotal = pur.ExtraCostTotal,
            Currency = pur.Currency,
            ExchangeRate = pur.ExchangeRate,
            ForeignTotal = pur.ForeignTotal,
            ForeignPaid = pur.ForeignPaid,
            ForeignOpen = pur.ForeignOpen,
            LetterOfCreditId = pur.LetterOfCreditId,
            ExtraCosts = string.IsNullOrEmpty(pur.ExtraCostsJson)
                ? null
                : JsonSerializer.Deserialize<List<PurchaseExtraCostInput>>(pur.ExtraCostsJson, ExtraCostJson),
        };
    }
}
