using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Public;

/// <summary>One cart line's stock <i>truth-after-held-stock</i>: the units on hand minus units held by OTHER open
/// orders. <para>The planner is pure (context snapshot, no I/O beyond the injected tier lookup), so it cannot query
/// <c>ILedgerProductBalanceRestReader</c> itself — the handler, which already owns DB access, loads these snapshots into
/// <see cref="StorefrontOrderContext.Stock"/>. <see cref="Available"/> is the TRUTH QUANTITY (see
/// <c>ILedgerProductBalanceRestReader</c>) and <see cref="Tracked"/> = <c>false</c> for an untracked/service/self-manufactured
/// product.</para>
/// <para><see cref="VariantId"/> is the line's variant (null for a product-level line) — so an apply row, like the
/// balance, stays per (product, variant) and a NULL variant never mixes with one. The planner uses <see cref="Available"/> directly (per-line) rather than
/// a per-product total.</para></summary>
/// <param name="Available">Available-to-promise = on-hand − held: the truth quantity minus protected outflow (reserved + committed).</param>
/// <param name="Tracked">Whether per-line enforcement applies to this line.</param>
public sealed record StorefrontLineStock(Guid ProductId, Guid? VariantId, decimal Available, bool Tracked);
