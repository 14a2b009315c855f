namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Ce que peut voir et faire l'utilisateur courant sur les rapprochements de caisse —
/// vue pure d'un snapshot de permissions, elle ne charge rien. <see cref="SeesAllAccounts"/> : le
/// caissier ne voit que ses comptes espèce assignés, l'agence tous les comptes ;
/// <see cref="MayBook"/> : saisir ou mettre à jour un rapprochement (le caissier le jour même,
/// l'agence et l'administrateur à n'importe quelle date). Remplace l'ancien
/// <c>CashTellerAccess</c> — le nom a suivi la notion, pas le périmètre.
/// </summary>
public sealed record MatchAccess(bool SeesAllAccounts, bool MayBook);
