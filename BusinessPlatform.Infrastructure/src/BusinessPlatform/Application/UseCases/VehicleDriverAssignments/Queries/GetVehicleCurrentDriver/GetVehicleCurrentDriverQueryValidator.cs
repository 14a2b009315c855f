using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using BusinessPlatform.Shared.Common;
using BusinessPlatform.Shared.Kernel.Messaging;
using FluentValidation;

namespace BusinessPlatform.Application.UseCases.VehicleDriverAssignments.Queries.GetVehicleCurrentDriver;
