/*
 * Carries the data for closing a shift: the counted cash, plus an optional denominations string
 * and note.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Application.Branches;

public sealed record CloseShift(decimal CountedCash, string? Denominations = null, string? Note = null);
