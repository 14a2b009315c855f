/*
 * A request awaiting a decision: its kind, target, amount, JSON payload, reason and requester,
 * plus decider fields that start out null.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Approvals;
public class ApprovalRequest : TenantEntity
{
    public ApprovalKind Kind { get; set; }
    /// <summary>
    /// New requests start Pending. DecidedByUserId, DecidedAtUtc and DecisionNote have no defaults.
    /// </summary>
    public ApprovalStatus Status { get; set; } = ApprovalStatus.Pending;
    public Guid? TargetId { get; set; }
    public string? Summary { get; set; }
    public decimal? Amount { get; set; }
    public string? PayloadJson { get; set; }
    public string? Reason { get; set; }
    public Guid? BranchId { get; set; }
    public Guid RequestedByUserId { get; set; }
    public DateTimeOffset RequestedAtUtc { get; set; }
    public Guid? DecidedByUserId { get; set; }
    public DateTimeOffset? DecidedAtUtc { get; set; }
    public string? DecisionNote { get; set; }
}
