using BusinessPlatform.Domain.Approvals;

namespace BusinessPlatform.Api.Approvals;

public static class ApprovalKindExtensions
{
    /// <summary>The group name stored in <c>approval.actions</c>: the kind's name with a lower-case first letter.</summary>
    public static string GroupName(this ApprovalKind kind)
    {
        var name = kind.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }
}
