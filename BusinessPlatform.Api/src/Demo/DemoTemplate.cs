namespace BusinessPlatform.Api.Demo;

/// <summary>
/// One trade's demo Template: the business a demo is built from, and the
/// "today" its catalogue was seeded against.
/// </summary>
public sealed record DemoTemplate(Guid BusinessId, DateOnly AsOf);
