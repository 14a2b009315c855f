/*
 * Command that asks for a driver user to be assigned to a vehicle; both ids are Guids, and a
 * successful result carries the vehicle id.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Commands.AssignDriverToVehicle;

public sealed record AssignDriverToVehicleCommand(
    [property: Required] Guid VehicleId,
    [property: Required] Guid DriverUserId
) : ICommand<ResponseModel<Guid>>;
