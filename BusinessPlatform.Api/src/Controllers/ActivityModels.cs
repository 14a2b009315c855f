using System.Text.Json;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Activity log row for the audit feed and export.
/// </summary>
/// <param name="Id">Audit row id.</param>
/// <param name="OccurredAtUtc">When the action happened (UTC).</param>
/// <param name="UserId">The acting user's id.</param>
/// <param name="UserName">Actor login.</param>
/// <param name="Action">Human action phrase, for example "Updated" or "Login succeeded".</param>
/// <param name="Module">Entity type (module key) of the changed record.</param>
/// <param name="EntityId">The changed record's id, if there is one.</param>
/// <param name="Number">Business key of the changed record (code/number…), can be null.</param>
/// <param name="Method">HTTP method + path, can be null.</param>
/// <param name="IpAddress">Client IP.</param>
/// <param name="Changes">Field-level diff; can be null.</param>
/// <param name="MoreChanges">True when there were more changed fields than listed.</param>
public sealed record ActivityRowDto(
    Guid Id,
    DateTimeOffset OccurredAtUtc,
    Guid UserId,
    string UserName,
    string Action,
    string Module,
    Guid? EntityId,
    string? Number,
    string? Method,
    string? IpAddress,
    IReadOnlyList<ActivityChangeDto>? Changes = null,
    bool MoreChanges = false);

/// <summary>
/// One field-level change: the field name and the before/after
/// values as raw JSON.
/// </summary>
public sealed record ActivityFieldDto(
    string Field,
    JsonElement? Before,
    JsonElement? After);
