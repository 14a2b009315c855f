using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Planning;

/// <summary>
/// UI-pekande projektion av <see cref="ProfitTarget"/> (enligt AppService-avtalet:
/// ej domänobjektet). Månaden levereras som "yyyy-MM".
/// </summary>
public sealed record ProfitTargetDto(
    string Month,
    decimal TargetProfit,
    decimal? ExpenseEstimate,
    decimal? MarginPercent,
    IReadOnlyList<int> ClosedDays,
    string? Note,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Beräknade kalenderfakta för en månad (beräknade property:n erbjuds direkt,
/// ingen egen beräkningslogik i AppService). Veckostängda dagar ska UI:t visa
/// VISUELLT — de syns här inte i <see cref="ClosedDays"/>.
/// </summary>
public sealed record PlanCalendarDto(
    int DaysInMonth,
    IReadOnlyList<DayOfWeek> WeeklyOff,
    IReadOnlyList<int> ClosedDays,
    int OpenDays,
    int OpenDaysElapsed,
    int OpenDaysLeft,
    bool TodayOpen);
