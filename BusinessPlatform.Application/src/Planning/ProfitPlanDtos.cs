namespace BusinessPlatform.Application.Planning;

/// <summary>
/// The distilled picture a plan page needs.
/// </summary>
public sealed record ProfitPlanDto(
    string Month,                 // YYYY-MM the plan is for
    DateOnly Today,               // the running, in-progress day
    string State,                 // "empty" | "draft" | "active" | "recalculated" | "closed" | "missed"
    Guid? BranchId,
    string BranchName,
    IReadOnlyList<PlanBranchDto> Branches,   // the branches the user can plan for
    ProfitTargetDto Target,
    PlanCalendarDto Calendar,
    PlanBasisDto Basis,
    PlanRequirementDto Requirement,
    PlanActualDto Actual,
    PlanProgressDto Progress,
    PlanProjectionDto Projection,
    IReadOnlyList<PlanDayDto> Days,
    IReadOnlyList<PlanWeekDto> Weeks,
    IReadOnlyList<PlanSuggestionDto> Suggestions,
    IReadOnlyList<PlanMonthHistoryDto> History);
