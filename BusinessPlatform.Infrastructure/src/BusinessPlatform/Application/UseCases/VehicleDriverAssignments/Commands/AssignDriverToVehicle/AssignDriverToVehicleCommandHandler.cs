using System.ComponentModel.DataAnnotations;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Domain.Entities.Identity.Enums;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Exceptions;
using BusinessPlatform.Shared.Kernel.Messaging;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Commands.AssignDriverToVehicle;

public sealed class AssignDriverToVehicleCommandHandler(IUnitOfWork unitOfWork)
    : ICommandHandler<AssignDriverToVehicleCommand, ResponseModel<Guid>>
{
    public async ValueTask<ResponseModel<Guid>> Handle(AssignDriverToVehicleCommand request, CancellationToken cancellationToken)
    {
        // The vehicle update, the assignment change and any courier row must commit together or
        // not at all.
        await using var transaction = await unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            var vehicle = await unitOfWork.Vehicles.GetByIdAsync(request.VehicleId, cancellationToken)
                ?? throw new NotFoundException(nameof(Vehicle), request.VehicleId.ToString());

            // Driver validation: user var + IsActive. IsDeleted filter repo'da otomatik.
            var driver = await unitOfWork.Users.GetByIdAsync(request.DriverUserId, cancellationToken)
                ?? throw new NotFoundException(nameof(User), request.DriverUserId.ToString());

            // Soft-deleted users already come back as null from GetByIdAsync. This check also
            // rejects users who exist but are inactive.
            if (!driver.IsActive)
                throw new BadRequestException("Inactive users cannot be assigned to a vehicle.");

            // Initial assignment: Vehicle.DefaultDriverUserId NULL **VE** aktif assignment yoksa
            // driver User.Role == Driver olmak zorunda. Reassignment bu kontrolü yapmaz.
            var existingAssignment = await unitOfWork.VehicleDriverAssignments
                .GetActiveAssignmentForVehicleAsync(request.VehicleId, cancellationToken);

            // The role rule applies only when the vehicle has neither a default driver nor any
            // assignment row. Once either exists, any active user can be assigned.
            if (vehicle.DefaultDriverUserId is null
                && existingAssignment is null
                && driver.Role != UserRole.Driver)
            {
                throw new BadRequestException(
                    $"Vehicle has no current worker; only Driver role users can be assigned initially. " +
                    $"Selected user role: '{driver.Role}'. " +
                    $"To assign a non-Driver role as worker, first explicitly promote them or change their role.");
            }

            // Idempotent: aynı driver aynı vehicle'a zaten atanmışsa hiçbir şey yapma.
            if (existingAssignment is not null
                && existingAssignment.DriverUserId == request.DriverUserId
                && vehicle.DefaultDriverUserId == request.DriverUserId)
            {
                // Nothing has changed, so there is nothing to save. The commit just closes the
                // transaction. Like the normal path, this path returns the vehicle id.
                await transaction.CommitAsync(cancellationToken);
                return ResponseModel<Guid>.Success(request.VehicleId);
            }

            // In-place reassignment — Vehicle aggregate is the single source of truth
            // for the current worker's identity.
            if (existingAssignment is not null)
            {
                // Eski driver'ın courier ataması yoksa bu vehicle için bir courier ataması oluştur.
                // Assignment güncellenmeden önce yapılır ki eski DriverUserId okunabilsin.
                var oldDriverId = existingAssignment.DriverUserId;
                // The row may hold a null driver after an unassign. In that case there is no old
                // driver to record.
                if (oldDriverId.HasValue)
                {
                    var oldCourierAssignment = await unitOfWork.CourierAssignments
                        .GetByCourierUserIdAsync(oldDriverId.Value, cancellationToken);
                    // A courier row is added only if the old driver has none. An existing one is
                    // left as is.
                    if (oldCourierAssignment is null)
                    {
                        var promoted = new CourierAssignment
                        {
                            CourierUserId = oldDriverId.Value,
                            VehicleId = request.VehicleId,
                            DefaultVehicleId = request.VehicleId,
                            AssignedAtUtc = DateTime.UtcNow,
                        };
                        await unitOfWork.CourierAssignments.AddAsync(promoted, cancellationToken);
                    }
                }

                // The existing row is reused, so each vehicle keeps at most one assignment row
                // through this handler. The old driver is overwritten.
                existingAssignment.DriverUserId = request.DriverUserId;
                existingAssignment.AssignedAtUtc = DateTime.UtcNow;
                unitOfWork.VehicleDriverAssignments.Update(existingAssignment);

                if (vehicle.DefaultDriverUserId != request.DriverUserId)
                {
                    vehicle.DefaultDriverUserId = request.DriverUserId;
                    unitOfWork.Vehicles.Update(vehicle);
                }
            }
            else
            {
                // Aktif assignment yok: Vehicle.DefaultDriverUserId'ı yeni driver ile güncelle.
                if (vehicle.DefaultDriverUserId != request.DriverUserId)
                {
                    vehicle.DefaultDriverUserId = request.DriverUserId;
                    unitOfWork.Vehicles.Update(vehicle);
                }

                // Yeni assignment row oluştur.
                var newAssignment = new VehicleDriverAssignment
                {
                    VehicleId = request.VehicleId,
                    DriverUserId = request.DriverUserId,
                    AssignedAtUtc = DateTime.UtcNow,
                };
                await unitOfWork.VehicleDriverAssignments.AddAsync(newAssignment, cancellationToken);
            }

            // Saving must happen before commit, or the tracked changes never reach the
            // transaction.
            await unitOfWork.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return ResponseModel<Guid>.Success(request.VehicleId);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
