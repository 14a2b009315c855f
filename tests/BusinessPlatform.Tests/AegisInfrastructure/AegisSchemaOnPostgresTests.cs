/*
 * Creates a throwaway PostgreSQL database, wires the Aegis security services to it and runs the
 * migration hosted service by hand, then checks that every entity table of the model landed in the
 * aegis schema. The same service provider then serves role and policy writes through IAegisRepo,
 * token issue and refresh rotation through ITokenService, and a user removal that the repo treats
 * as a soft delete. Each phase opens its own scope, so the DbContext and repo are fresh for each
 * phase as they would be per web request. The finally block drops the database whether or not the
 * assertions pass.
 */
using Aegis.Security.AspNetCore.Bootstrap;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Core.Enums;
using Aegis.Security.Core.Exceptions;
using Aegis.Security.Core.Models;
using Aegis.Security.Database.Postgres;
using Aegis.Security.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace BusinessPlatform.Tests.AegisInfrastructure;

public class AegisSchemaOnPostgresTests
{
    [Fact]
    public async Task Startup_creates_the_aegis_schema_and_it_serves_sign_in_rotation_and_soft_delete()
    {
        // BP_TEST_PG points the test at another server; without it, a local server on the default
        // port is used with the postgres user.
        var server = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("BP_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres");
        // A new database for each run, e.g. aegis_test_ followed by 32 hex digits, so runs don't
        // share state.
        var name = "aegis_test_" + Guid.NewGuid().ToString("N");
        // Admin statements go through the postgres maintenance database, because a database can't
        // be dropped by a connection that is using it.
        async Task Admin(string sql)
        {
            await using var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(server.ConnectionString) { Database = "postgres" }.ConnectionString);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        // The generated name is quoted so it is used as the identifier exactly as written.
        await Admin($"CREATE DATABASE \"{name}\"");
        try
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Aegis:Jwt:SymmetricKey"] = "tests-signing-key-0123456789abcdef0123",
            }).Build();
            var services = new ServiceCollection().AddLogging();
            // Only the Aegis context is pointed at the new database; the admin helper keeps using
            // the server's maintenance one.
            services.AddAegisSecurity(config).UsePostgres(new NpgsqlConnectionStringBuilder(server.ConnectionString) { Database = name }.ConnectionString);
            await using var sp = services.BuildServiceProvider();
            // Built with ActivatorUtilities because no host runs hosted services here; StartAsync
            // is what creates the schema, so it has to finish before any scope touches the
            // context.
            await ActivatorUtilities.CreateInstance<AegisMigrationHostedService>(sp).StartAsync(default);

            var user = new AegisUser
            {
                Id = Guid.NewGuid(), UserName = "alice", NormalizedUserName = "ALICE", Email = "alice@example.com",
                NormalizedEmail = "ALICE@EXAMPLE.COM", SecurityStamp = "s1", Status = UserStatus.Active,
            };
            TokenPair first;
            using (var scope = sp.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AegisDbContext>();
                // SqlQueryRaw<string> maps a scalar result from a column named Value, hence the
                // alias.
                var tables = await db.Database.SqlQueryRaw<string>(
                    "SELECT table_name AS \"Value\" FROM information_schema.tables WHERE table_schema = 'aegis'").ToListAsync();
                // Except leaves the model's tables that the aegis schema lacks, so an empty result
                // means every entity's table was created.
                Assert.Empty(db.Model.GetEntityTypes().Select(e => e.GetTableName()!).Except(tables));

                var repo = scope.ServiceProvider.GetRequiredService<IAegisRepo>();
                var role = new AegisRole { Id = Guid.NewGuid(), Name = "Clerk", NormalizedName = "CLERK" };
                // The join row rides on the user's collection and is saved with the user, after
                // the role it points at has been added.
                user.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = role.Id });
                await repo.AddRoleAsync(role);
                await repo.AddUserAsync(user);
                await repo.SaveAsync();

                // Replacing a role's policies with a list that keeps a linked one keeps that link.
                var policy = new AegisPolicy { Id = Guid.NewGuid(), Name = "office", DisplayName = "Office", Effect = "Allow", Combinator = "All" };
                await repo.AddPolicyAsync(policy);
                // The policy is linked first, then the role's list is replaced with the same one;
                // the single-row assertion shows the replace neither dropped nor duplicated the
                // link.
                await repo.AssignRolePoliciesAsync(role.Id, [policy.Id], replace: false);
                await repo.SaveAsync();
                await repo.AssignRolePoliciesAsync(role.Id, [policy.Id], replace: true);
                await repo.SaveAsync();
                Assert.Equal(policy.Id, Assert.Single((await repo.GetRolePoliciesAsync())[role.Id]).Id);
                // Issued here so the refresh token is stored before the per-request scopes below
                // use it.
                first = await scope.ServiceProvider.GetRequiredService<ITokenService>().IssueAsync(user, "device-1", "10.0.0.1", "tests");
            }

            // Each request gets its own scope, as in the web host.
            async Task<string> Refresh(string token)
            {
                using var scope = sp.CreateScope();
                return (await scope.ServiceProvider.GetRequiredService<ITokenService>().RefreshAsync(token, "10.0.0.1", "tests")).RefreshToken;
            }
            // A successful refresh hands out a different refresh token.
            Assert.NotEqual(first.RefreshToken, await Refresh(first.RefreshToken));
            // Presenting the rotated-out token a second time fails with the code invalid_refresh.
            Assert.Equal("invalid_refresh",
                (await Assert.ThrowsAsync<AegisAuthException>(() => Refresh(first.RefreshToken))).Code);

            using (var scope = sp.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AegisDbContext>();
                // A plain EF remove of the user; the two lookups below show the row is kept as
                // deleted rather than erased.
                db.Users.Remove(await db.Users.SingleAsync(u => u.Id == user.Id));
                await db.SaveChangesAsync();

                var repo = scope.ServiceProvider.GetRequiredService<IAegisRepo>();
                Assert.Null(await repo.GetUserByNormalizedNameAsync("ALICE"));
                Assert.Equal(user.Id, (await repo.GetDeletedUserByNormalizedNameAsync("ALICE"))?.Id);
            }
        }
        finally
        {
            // Pooled connections to the test database would block the drop; FORCE also ends any
            // connection still open.
            NpgsqlConnection.ClearAllPools();
            await Admin($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)");
        }
    }
}
