/*
 * Carries the data for opening a shift: the opening float amount and an optional note that
 * defaults to null.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Application.Branches;

public sealed record OpenShift(decimal OpeningFloat, string? Note = null);
