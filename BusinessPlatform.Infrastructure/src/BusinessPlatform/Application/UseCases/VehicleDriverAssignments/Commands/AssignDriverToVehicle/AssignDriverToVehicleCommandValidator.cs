/*
 * Rejects an assign-driver command unless VehicleId and DriverUserId are both non-default Guids;
 * whether the vehicle and user exist is checked later by the handler.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using FluentValidation;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Commands.AssignDriverToVehicle;

public sealed class AssignDriverToVehicleCommandValidator : AbstractValidator<AssignDriverToVehicleCommand>
{
    public AssignDriverToVehicleCommandValidator()
    {
        RuleFor(x => x.VehicleId).NotEmpty();
        RuleFor(x => x.DriverUserId).NotEmpty();
    }
}
