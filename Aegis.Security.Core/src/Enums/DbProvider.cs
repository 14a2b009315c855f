/*
 * Database provider choices, where default(DbProvider) is InMemory, not the last member
 * NotSelected.
 */
namespace Aegis.Security.Core.Enums;

public enum DbProvider
{
    InMemory,
    SqlServer,
    Postgres,
    MySql,
    Sqlite,
    Oracle,
    NotSelected
}
