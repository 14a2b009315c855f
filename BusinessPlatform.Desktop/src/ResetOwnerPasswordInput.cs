/*
 * Immutable positional record holding a login, license key, cloud credentials and new password;
 * equality compares all five.
 */
using BusinessPlatform.Application.UseCases;
using BusinessPlatform.Domain.Entities;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Desktop;

public sealed record ResetOwnerPasswordInput(
    string Login,
    string LicenseKey,
    string CloudLogin,
    string CloudPassword,
    string NewPassword);
