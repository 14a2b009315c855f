/*
 * Paged vehicle list query: Page defaults to 1 and PageSize to 20, Search matches plate or
 * description text, and a null IsActive returns both active and inactive vehicles.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using BusinessPlatform.Shared.Kernel.Pagination;

namespace BusinessPlatform.Application.UseCases.Vehicles.Queries.GetVehicles;

public sealed record GetVehiclesQuery(
    [property: Required] int Page = 1,
    [property: Required] int PageSize = 20,
    string? Search = null,
    bool? IsActive = null
) : ICommand<ResponseModel<PaginatedResult<VehicleDto>>>;
