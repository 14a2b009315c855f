/*
 * Checks subscription features before an MVC action runs. It loads the current user's entitlements
 * and, when a subscription exists but its access is inactive or lacks the feature key, ends the
 * request with a 403 problem response that names the missing key. Requests with no subscription,
 * no user id or unregistered services pass through.
 */
using System.Net;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Restricts a controller or action to plans that include the given feature; the most specific attribute
/// (action over class) is the one that applies. See <see cref="FeatureKeys"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RequiresFeatureAttribute : Attribute, IAsyncAuthorizationFilter
{
    private readonly string _featureKey;

    public RequiresFeatureAttribute(string featureKey) => _featureKey = featureKey;

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var ownMeta = context.ActionDescriptor.EndpointMetadata.OfType<RequiresFeatureAttribute>().LastOrDefault();
        // Only the last instance in endpoint metadata checks; any other returns early, so stacked
        // attributes run one check.
        if (ownMeta is not null && !ReferenceEquals(ownMeta, this)) return;

        var services = context.HttpContext.RequestServices;
        var currentUser = services.GetService<ICurrentUser>();
        var entitlements = services.GetService<IEntitlementService>();
        // Absent services or an empty user id skip the check rather than deny.
        if (currentUser is null || entitlements is null || currentUser.UserId == Guid.Empty) return;

        var dto = await entitlements.GetForUserAsync(currentUser.UserId, context.HttpContext.RequestAborted);
        if (!dto.HasSubscription) return;                          // Free / no plan
        if (dto.IsActiveAccess && dto.Features.Contains(_featureKey)) return;

        // Setting Result short-circuits the pipeline before the action runs.
        context.Result = new ObjectResult(new ProblemDetails
        {
            Status = (int)HttpStatusCode.Forbidden,
            Title = "PlanFeatureRequired",
            Detail = "This feature is not included in your current plan.",
            Extensions = { ["missingFeature"] = _featureKey }
        }) { StatusCode = (int)HttpStatusCode.Forbidden };
    }
}
