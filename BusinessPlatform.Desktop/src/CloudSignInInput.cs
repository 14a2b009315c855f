/*
 * Immutable positional record pairing an email with a password; equality compares both values.
 */
using BusinessPlatform.Application.UseCases;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Desktop;

public sealed record CloudSignInInput(string Email, string Password);
