/*
 * Command and validator for clearing a vehicle's current driver: the command carries only the
 * vehicle id, and the validator rejects it when that id is the default Guid.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using FluentValidation;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Commands.UnassignVehicleDriver;

public sealed record UnassignVehicleDriverCommand(
    [property: Required] Guid VehicleId
) : ICommand<ResponseModel<Guid>>;

public sealed class UnassignVehicleDriverCommandValidator : AbstractValidator<UnassignVehicleDriverCommand>
{
    public UnassignVehicleDriverCommandValidator() => RuleFor(x => x.VehicleId).NotEmpty();
}
