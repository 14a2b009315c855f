using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Un compte de caisse — espèces ou électronique (Wave Money…) — d'une agence, tel que la
/// couche Application le voit ; la couche Web le mappe juste vers son propre view model.
/// </summary>
public sealed record FinancialAccountDto(
    Guid Id,
    string Name,
    FinancialAccountType Type,
    string? AccountNumber,

    /// <summary>Solde propre à ce compte ; peut être <c>null</c> — ne pas supposer que ce champ
    /// est non nul sans regarder <see cref="Type"/>.</summary>
    decimal? CurrentBalance,
    bool IsDefault,
    bool IsActive,
    Guid? BranchId = null,

    /// <summary>Le fournisseur d'un compte électronique (WaveMoney, Orange…) ; <c>null</c> pour un
    /// espèce.</summary>
    string? Provider = null,

    /// <summary>Un compte électronique guichet d'agence (v2.2), rattaché à son fournisseur.
    /// <c>false</c> pour un espèce ou un compte électronique principal.</summary>
    bool IsAgent = false);
