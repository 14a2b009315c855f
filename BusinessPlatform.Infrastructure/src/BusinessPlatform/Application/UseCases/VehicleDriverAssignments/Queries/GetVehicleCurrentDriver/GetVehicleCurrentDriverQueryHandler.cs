/*
 * Builds a VehicleCurrentDriverDto from the vehicle row and the user named by its
 * DefaultDriverUserId, without reading VehicleDriverAssignments or opening a transaction. A
 * missing vehicle raises NotFoundException, and a vehicle with no default driver skips the user
 * lookup entirely.
 */
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Exceptions;
using BusinessPlatform.Shared.Kernel.Messaging;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Queries.GetVehicleCurrentDriver;

/// <summary>
/// Returns the vehicle together with its current driver.
/// </summary>
public sealed class GetVehicleCurrentDriverQueryHandler(IUnitOfWork unitOfWork)
    : ICommandHandler<GetVehicleCurrentDriverQuery, ResponseModel<VehicleCurrentDriverDto>>
{
    public async ValueTask<ResponseModel<VehicleCurrentDriverDto>> Handle(GetVehicleCurrentDriverQuery request, CancellationToken cancellationToken)
    {
        var vehicle = await unitOfWork.Vehicles.GetByIdAsync(request.VehicleId, cancellationToken)
            ?? throw new NotFoundException(nameof(Vehicle), request.VehicleId.ToString());

        // Vehicle.DefaultDriverUserId is the single source of truth for the current worker.
        var driver = vehicle.DefaultDriverUserId is null
            ? null
            : await unitOfWork.Vehicles.GetDefaultDriverAsync(vehicle, cancellationToken);

        // Driver fields stay null both when no default driver is set and when the id points to a
        // user the lookup cannot find, so a set id does not guarantee a filled UserId.
        var result = new VehicleCurrentDriverDto
        {
            VehicleId = vehicle.Id,
            VehicleLicensePlate = vehicle.LicensePlate,
            VehicleDescription = vehicle.Description,
            UserId = driver?.Id,
            UserFullName = driver?.FullName,
            UserPhoneNumber = driver?.PhoneNumber,
            // No primary/secondary split; IsPrimary is always true.
            IsPrimary = true,
        };

        return ResponseModel<VehicleCurrentDriverDto>.Success(result);
    }
}
