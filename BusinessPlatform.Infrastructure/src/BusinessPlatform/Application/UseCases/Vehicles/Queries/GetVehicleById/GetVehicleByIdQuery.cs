/*
 * Query asking for one vehicle by id; its handler answers with a VehicleDto or raises
 * NotFoundException.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Application.Repositories;
using BusinessPlatform.Domain.Entities.Identity;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;

namespace BusinessPlatform.Application.UseCases.Vehicles.Queries.GetVehicleById;

public sealed record GetVehicleByIdQuery([property: Required] Guid Id)
    : ICommand<ResponseModel<VehicleDto>>;
