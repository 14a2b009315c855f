using System;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>A request captured for sending to the cloud, tagged with its command id and business.</summary>
public sealed record CapturedRequest(
    Guid CommandId,
    Guid BusinessId,
    string Method,
    string Path,
    string Query,
    string Body,
    string ContentType,
    Guid? ActorUserId = null);
