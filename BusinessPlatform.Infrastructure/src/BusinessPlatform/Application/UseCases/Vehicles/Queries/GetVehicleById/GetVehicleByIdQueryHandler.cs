/*
 * Loads one vehicle by id and copies its fields into a VehicleDto, raising NotFoundException when
 * the repository returns null. It performs a single read, with no transaction and no driver
 * lookup.
 */
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Exceptions;
using BusinessPlatform.Shared.Kernel.Messaging;

namespace BusinessPlatform.Application.UseCases.Vehicles.Queries.GetVehicleById;

public sealed class GetVehicleByIdQueryHandler(IUnitOfWork unitOfWork)
    : ICommandHandler<GetVehicleByIdQuery, ResponseModel<VehicleDto>>
{
    public async ValueTask<ResponseModel<VehicleDto>> Handle(GetVehicleByIdQuery request, CancellationToken cancellationToken)
    {
        // Standart repository.GetByIdAsync soft-delete filter'ını uyguluyor.
        var vehicle = await unitOfWork.Vehicles.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(nameof(Vehicle), request.Id.ToString());

        // DefaultDriverUserId is passed through as a raw id; the driver's name and phone are
        // filled only by the current-driver query.
        var result = new VehicleDto
        {
            Id = vehicle.Id,
            LicensePlate = vehicle.LicensePlate,
            Description = vehicle.Description,
            IsActive = vehicle.IsActive,
            DefaultDriverUserId = vehicle.DefaultDriverUserId,
            CreatedAt = vehicle.CreatedAt
        };

        return ResponseModel<VehicleDto>.Success(result);
    }
}
