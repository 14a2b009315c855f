/*
 * Query for a vehicle's current driver, with a validator that rejects a default Guid; it is typed
 * as a command returning a VehicleCurrentDriverDto, though its handler only reads data.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using FluentValidation;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Queries.GetVehicleCurrentDriver;

/// <summary>
/// Resolves who operates a given vehicle right now.
/// </summary>
public sealed record GetVehicleCurrentDriverQuery(
    [property: Required] Guid VehicleId
) : ICommand<ResponseModel<VehicleCurrentDriverDto>>;

public sealed class GetVehicleCurrentDriverQueryValidator : AbstractValidator<GetVehicleCurrentDriverQuery>
{
    public GetVehicleCurrentDriverQueryValidator() => RuleFor(x => x.VehicleId).NotEmpty();
}
