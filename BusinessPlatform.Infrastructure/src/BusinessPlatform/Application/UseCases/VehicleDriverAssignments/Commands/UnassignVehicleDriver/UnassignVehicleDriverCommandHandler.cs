/*
 * Clears the current driver of a vehicle inside one transaction, throwing NotFoundException when
 * the vehicle is missing. The latest assignment row for the vehicle is kept but has its
 * DriverUserId nulled, and Vehicle.DefaultDriverUserId is nulled too. One SaveChangesAsync writes
 * both changes and the commit follows, so neither change persists without the other. A vehicle
 * with no driver still succeeds and returns its id.
 */
using System.ComponentModel.DataAnnotations;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Exceptions;
using BusinessPlatform.Shared.Kernel.Messaging;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Commands.UnassignVehicleDriver;

public sealed class UnassignVehicleDriverCommandHandler(IUnitOfWork unitOfWork)
    : ICommandHandler<UnassignVehicleDriverCommand, ResponseModel<Guid>>
{
    public async ValueTask<ResponseModel<Guid>> Handle(UnassignVehicleDriverCommand request, CancellationToken cancellationToken)
    {
        await using var transaction = await unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            var vehicle = await unitOfWork.Vehicles.GetByIdAsync(request.VehicleId, cancellationToken)
                ?? throw new NotFoundException(nameof(Vehicle), request.VehicleId.ToString());

            // In-place clear — the open VehicleDriverAssignment row remains for audit
            // continuity; only DriverUserId is nulled out.
            var active = await unitOfWork.VehicleDriverAssignments
                .GetActiveAssignmentForVehicleAsync(request.VehicleId, cancellationToken);
            // The repository returns the newest row even when its driver is already null, so a
            // repeated call just sets null again.
            if (active is not null)
            {
                active.DriverUserId = null;
                unitOfWork.VehicleDriverAssignments.Update(active);
            }

            // Vehicle.DefaultDriverUserId da temizle (eski driver artık bu vehicle'a ait değil).
            if (vehicle.DefaultDriverUserId.HasValue)
            {
                vehicle.DefaultDriverUserId = null;
                unitOfWork.Vehicles.Update(vehicle);
            }

            await unitOfWork.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return ResponseModel<Guid>.Success(request.VehicleId);
        }
        catch
        {
            // Any failure, NotFoundException included, rolls back and is rethrown unchanged, so
            // callers see the original exception type.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
