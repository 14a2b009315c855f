using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>Clear a received cheque; ToAccountId/Date override the instrument's captured deposit account.</summary>
public sealed record ClearCheque(Guid? ToAccountId = null, DateOnly? Date = null);
/// <summary>Bounce a received cheque returned unpaid; creates a Charge expense for the bank fee.</summary>
public sealed record BounceCheque(DateOnly? Date = null, string? Reason = null, decimal? Charge = null);
