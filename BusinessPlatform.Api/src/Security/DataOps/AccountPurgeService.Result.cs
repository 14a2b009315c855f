namespace BusinessPlatform.Api.Security.DataOps;

/// <summary>What a full account removal actually deleted.</summary>
public sealed record AccountPurgeResult(Guid UserId, string Email, int BusinessesPurged, int AccountRowsDeleted);
