using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Marks an action or controller that stays reachable after the account's
/// subscription has lapsed. Every other action of an authenticated user with
/// a subscription that no longer grants access gets a 403.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class AllowWithoutSubscriptionAttribute : Attribute;

/// <summary>
/// Runs before each action. Only an authenticated user whose entitlement shows a subscription
/// without active access is refused; users with no subscription at all pass through.
/// </summary>
public sealed class ActiveSubscriptionFilter(ICurrentUser user, IEntitlementService entitlements)
    : IAsyncActionFilter
{
    // One machine name the app and this filter both know, so the 403 can be
    // told apart from any other refusal.
    public const string SubscriptionInactive = "SubscriptionInactive";

    public async Task OnActionExecutionAsync(
        ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Anonymous requests are left to authorization, and the marker is read from endpoint
        // metadata, so it counts on either the controller or the action.
        if (!user.IsAuthenticated ||
            context.ActionDescriptor.EndpointMetadata.OfType<AllowWithoutSubscriptionAttribute>().Any())
        {
            await next();
            return;
        }

        // HasSubscription must be true as well, so an account that never subscribed is not blocked
        // by this filter.
        if (await entitlements.GetForUserAsync(user.UserId, context.HttpContext.RequestAborted)
            is { HasSubscription: true, IsActiveAccess: false } blocked)
        {
            // Setting Result short-circuits the pipeline: the action never runs and next is not
            // called.
            context.Result = new ObjectResult(new ProblemDetails
            {
                Status = StatusCodes.Status403Forbidden,
                Title = SubscriptionInactive,
                Detail = blocked.Status == Domain.Enums.SubscriptionStatus.PendingPayment
                    ? "Your payment is being verified. Access returns as soon as we confirm it."
                    : "This account's subscription has ended. Renew it to continue using the app.",
                Extensions = { ["subscriptionStatus"] = blocked.Status.ToString() },
            })
            { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }

        await next();
    }
}
