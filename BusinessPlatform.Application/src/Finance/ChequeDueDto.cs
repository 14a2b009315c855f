/*
 * Immutable summary pairing a count with a total amount for cheques due today and for overdue
 * cheques.
 */
namespace BusinessPlatform.Application.Finance;

public sealed record ChequeDueDto(
    int DueTodayCount, decimal DueTodayTotal, int OverdueCount, decimal OverdueTotal);
