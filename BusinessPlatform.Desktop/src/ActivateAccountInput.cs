/*
 * Immutable positional record bundling an email, password, device name and an optional activation
 * id to replace.
 */
using BusinessPlatform.Application.UseCases;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Desktop;

public sealed record ActivateAccountInput(
    string Email,
    string Password,
    string DeviceName,
    Guid? ReplaceActivationId);
