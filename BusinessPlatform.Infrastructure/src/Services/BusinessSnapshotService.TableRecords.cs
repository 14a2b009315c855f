namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessSnapshotService
{
    private sealed partial record TenantTable;

    /// A foreign key we saw: From.Columns reference To.PrincipalColumns.
    private sealed record ForeignKey(
        string From,
        string To,
        string[] Columns,
        bool Nullable,
        string[] PrincipalColumns);
}
