/*
 * Rejects a vehicle-by-id query whose Id is the default Guid; no other rule applies.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using FluentValidation;

namespace BusinessPlatform.Application.UseCases.Vehicles.Queries.GetVehicleById;

public sealed class GetVehicleByIdQueryValidator : AbstractValidator<GetVehicleByIdQuery>
{
    public GetVehicleByIdQueryValidator() => RuleFor(x => x.Id).NotEmpty();
}
