namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Фінансовий зріз за період — те що показують у пульсі "Дохід". Усе
/// в одиницях checkAmount, без конвертації валют.</summary>
public sealed record IncomeTotalsDto(
    decimal Gross,
    decimal Discount,
    decimal Credit,
    decimal Wallet,
    decimal Collected,
    decimal Commission,
    decimal Net,
    decimal NetMarginPercent,
    int Payments,
    decimal AveragePayment);

/// <summary>Дохід за календарний місяць.</summary>
public sealed record IncomeMonthDto(
    int Year,
    int Month,
    decimal Gross,
    decimal Discount,
    decimal Credit,
    decimal Wallet,
    decimal Collected,
    decimal Commission,
    decimal Net,
    int Payments);

/// <summary>Рядок розрізу "хто спожив" — виконавець (Key — EmployeeId) або
/// процедура (Key — ProcedureId). Розріз завжди за Collected.</summary>
public sealed record IncomeBreakdownRowDto(
    string Key,
    string Label,
    decimal Collected,
    decimal Discount,
    int Payments,
    /// <summary>Частка у Collected за період, у відсотках (0–100).</summary>
    decimal SharePercent);
