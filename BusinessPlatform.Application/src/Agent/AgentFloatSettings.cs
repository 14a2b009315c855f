/*
 * Records for offer packs and per-float defaults, bundled with commission rules and float points
 * into one settings record; each pack and default points to its float through FloatAccountId.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Agent;

/// <summary>One transaction pack.</summary>
public sealed record AgentOfferPack(
    Guid Id,
    Guid FloatAccountId,
    string Name,
    decimal Amount,
    decimal Cashback);

/// <summary>Per-float operational defaults — the new/reinstall entries of that float's app.</summary>
public sealed record AgentFloatDefault(
    Guid FloatAccountId,
    Guid? DsrPartyId = null,
    decimal? OfferCashbackPercent = null);

/// <summary>
/// Only Rules must be given; the other lists and DroppedPacks default to null, so readers must
/// treat null as well as empty.
/// </summary>
public sealed record AgentSettingsDto(
    IReadOnlyList<AgentCommissionRule> Rules,
    IReadOnlyList<AgentFloatPoint>? Points = null,
    IReadOnlyList<AgentOfferPack>? Offers = null,
    int? DroppedPacks = null,
    IReadOnlyList<AgentFloatDefault>? Defaults = null);
