using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Où en est le contrôle de caisse pour les comptes de caisse ACTIFS d'un jour. Vue
/// pure sur <see cref="CashMatchService.GetOverviewAsync"/> — qui a déjà résolu son propre calendrier
/// de jours ouvrés (<see cref="CashMatchService.WorkDayCalendar"/>) pour calculer le prédécesseur et
/// l'attendu en chaîne : cette vue n'a plus besoin de calculer aucun attendu, elle se contente de
/// présenter. Remplace la vue « Contrôle de caisse » de l'ancien Admin.razor v1.
/// </summary>
public sealed record MatchOverviewRow(
    Guid AccountId,
    string Name,
    FinancialAccountType AccountType,
    CashMatchKind Kind,
    string? Provider,

    /// <summary>Attendu : le réel du rapprochement ouvré précédent déjà fait (date antérieure la plus
    /// proche, calculée côté service sur le calendrier des jours ouvrés agence) pour les jours
    /// suivants, le solde d'ouverture du compte pour le tout premier jour de mise en service de ce
    /// compte. S'il y a eu un trou de rapprochement (jour ouvré oublié) entre le dernier réel posé et
    /// <see cref="MatchOverview.Date"/>, la variance du write suivant reflète ce trou, il n'est pas
    /// recalculé.</summary>
    decimal Expected,
    CashMatchSummary? TodayMatch);

/// <summary>Les comptes de caisse (espèces + électroniques) d'un jour — vue pure d'un snapshot
/// de lignes déjà résolues.</summary>
public sealed record MatchOverview(DateOnly Date, IReadOnlyList<MatchOverviewRow> Accounts);
