using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Import;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The request body for a bulk item import.</summary>
public sealed record ImportItemsRequest(
    IReadOnlyList<ImportItemRow> Rows,
    bool CreateMissingMasters = true,
    DateOnly? OpeningDate = null);
