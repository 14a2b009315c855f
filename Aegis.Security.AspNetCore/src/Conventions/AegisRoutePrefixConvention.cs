using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Aegis.Security.AspNetCore.Conventions;

/// <summary>
/// Prepends a route prefix (e.g. <c>api/aegis</c>) to every Aegis controller, so the
/// host app does not have to spell out the full path on each controller.
/// </summary>
public sealed class AegisRoutePrefixConvention : IApplicationModelConvention
{
    private readonly AttributeRouteModel _prefix;

    /// <summary>
    /// The trailing slash is trimmed so that combining with a controller route gives
    /// "api/aegis/auth", not a doubled slash.
    /// </summary>
    public AegisRoutePrefixConvention(string prefix)
        => _prefix = new AttributeRouteModel(new Microsoft.AspNetCore.Mvc.RouteAttribute(prefix.TrimEnd('/')));

    public void Apply(ApplicationModel application)
    {
        var ownAssembly = typeof(AegisRoutePrefixConvention).Assembly;
        // Only controllers from this assembly get the prefix; the host application's own
        // controllers keep their routes.
        foreach (var controller in application.Controllers.Where(c => c.ControllerType.Assembly == ownAssembly))
        {
            foreach (var selector in controller.Selectors)
            {
                // A selector with no attribute route takes the bare prefix as its route.
                selector.AttributeRouteModel = selector.AttributeRouteModel is null
                    ? _prefix
                    : AttributeRouteModel.CombineAttributeRouteModel(_prefix, selector.AttributeRouteModel);
            }
        }
    }
}
