/*
 * Lists vehicles one page at a time: the repository filters, counts and pages, and this handler
 * maps the returned entities to VehicleDto and rewraps them with the same paging data.
 */
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using BusinessPlatform.Shared.Kernel.Pagination;

namespace BusinessPlatform.Application.UseCases.Vehicles.Queries.GetVehicles;

public sealed class GetVehiclesQueryHandler(IUnitOfWork unitOfWork)
    : ICommandHandler<GetVehiclesQuery, ResponseModel<PaginatedResult<VehicleDto>>>
{
    public async ValueTask<ResponseModel<PaginatedResult<VehicleDto>>> Handle(GetVehiclesQuery request, CancellationToken cancellationToken)
    {
        var paged = await unitOfWork.Vehicles.GetPagedAsync(
            request.Page, request.PageSize, request.Search, request.IsActive, cancellationToken);

        // Only the current page's entities are mapped; ToList materializes the DTOs so the result
        // holds a plain list.
        var dtos = paged.Items.Select(v => new VehicleDto
        {
            Id = v.Id,
            LicensePlate = v.LicensePlate,
            Description = v.Description,
            IsActive = v.IsActive,
            DefaultDriverUserId = v.DefaultDriverUserId,
            CreatedAt = v.CreatedAt
        }).ToList();

        // TotalCount is the filtered count across all pages, so with 45 matches and PageSize 20 a
        // client can derive 3 pages.
        var result = new PaginatedResult<VehicleDto>
        {
            Items = dtos,
            Page = paged.Page,
            PageSize = paged.PageSize,
            TotalCount = paged.TotalCount
        };

        return ResponseModel<PaginatedResult<VehicleDto>>.Success(result);
    }
}
