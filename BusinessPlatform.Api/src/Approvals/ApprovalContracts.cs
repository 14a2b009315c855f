namespace BusinessPlatform.Api.Approvals;

/// <summary>The groups this business has turned on, and every group there is.</summary>
public sealed record ApprovalPolicyDto(IReadOnlyList<string> Enabled, IReadOnlyList<string> Groups);

/// <summary>The groups to turn on; a null list turns every approval off.</summary>
public sealed record SaveApprovalPolicy(IReadOnlyList<string>? Enabled);

/// <summary>The owner's optional note on a decision.</summary>
public sealed record DecideApproval(string? Note);

/// <summary>One approval request as the inbox and the record strips show it.</summary>
public sealed record ApprovalRowDto(
    Guid Id,
    string Kind,
    string Group,
    string Status,
    Guid? TargetId,
    string? Summary,
    decimal? Amount,
    string? Reason,
    Guid? BranchId,
    Guid RequestedByUserId,
    string RequestedByName,
    DateTimeOffset RequestedAtUtc,
    string? DecidedByName,
    DateTimeOffset? DecidedAtUtc,
    string? DecisionNote);
