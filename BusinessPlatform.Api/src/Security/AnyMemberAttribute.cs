namespace BusinessPlatform.Api.Security;

/// <summary>
/// Marker attribute that documents an endpoint as deliberately
/// accessible to any holder of a BP membership (no specific
/// permission required). The convention rule
/// (<c>ApplicationSecurityConventionTest.Every_controller_endpoint_has_a_stated_posture</c>)
/// rejects anonymous endpoints unless they carry one of these
/// markers, so future drift can't silently downgrade a permission
/// gate to "no attribute = public".
///
/// Apply at the class level when every endpoint on the controller
/// is intentionally open to any logged-in member (e.g. the unified
/// search surface, which only needs to return rows the caller can
/// already see). For a single endpoint inside a permission-gated
/// controller, prefer <see cref="AlsoRequiresAttribute"/> or
/// <see cref="Aegis.Security.Application.PermissionAttribute"/>; this marker exists
/// for the rare "class is otherwise gated, this one method isn't"
/// case.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class AnyMemberAttribute : Attribute
{
    /// <summary>
    /// One-line reason this endpoint is reachable by any member.
    /// Surfaces in test failures so a contributor reviewing the
    /// rule output sees what they should evaluate / change.
    /// </summary>
    public string Reason { get; }
    /// <summary>
    /// The reason is kept as given, and the constructor does not check it for null or blank text.
    /// The attribute carries no logic, so any check of its presence happens wherever it is read by
    /// reflection.
    /// </summary>
    public AnyMemberAttribute(string reason) => Reason = reason;
}
