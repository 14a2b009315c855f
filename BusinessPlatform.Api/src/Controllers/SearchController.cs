using Microsoft.AspNetCore.Mvc;
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Search;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Global search: one query across parties, products, and the recent-document
/// sections — filtered by the caller's permission strings so a user never receives
/// entity types they can't open.
/// </summary>
[ApiController]
[Route("api/search")]
public sealed class SearchController : TenantControllerBase
{
    /// <summary>
    /// Search results depend on the caller, so the evaluator and current user are needed on every
    /// request.
    /// </summary>
    private readonly ISearchService _search;
    private readonly IPermissionEvaluator _permissions;
    private readonly ICurrentUser _user;

    public SearchController(ISearchService search, IPermissionEvaluator permissions, ICurrentUser user)
    {
        _search = search;
        _permissions = permissions;
        _user = user;
    }

    /// <summary>
    /// Any member may call this endpoint; access is narrowed per section in the method body instead
    /// of by one permission.
    /// </summary>
    [HttpGet]
    [AnyMember("results are filtered per section by the caller's permissions in code")]
    public async Task<IActionResult> Get([FromQuery] string q, CancellationToken ct)
    {
        // Permissions are read fresh on each call, so a revoked permission hides its section on
        // the next search.
        var perms = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        // The flags are positional and must stay in SearchSections' parameter order: sales,
        // purchase, payment, expense, party, product.
        var sections = new SearchSections(
            perms.Contains("Sales.List"), perms.Contains("Purchase.List"),
            perms.Contains("Payment.List"), perms.Contains("Expense.List"),
            perms.Contains("Party.List"), perms.Contains("Product.List"));
        // q can arrive null when the query string omits it, so an empty string is passed on to the
        // service instead.
        return Ok(await _search.SearchAsync(q ?? string.Empty, sections, ct));
    }
}
