/*
 * Immutable record describing a money-movement edit; CorrectsOn is optional and defaults to null.
 */
namespace BusinessPlatform.Application.Finance;

public sealed record MoneyMovementEdit(
    string Kind,
    Guid FromAccountId,
    Guid? ToAccountId,
    string Remarks,
    DateOnly? CorrectsOn = null
);
