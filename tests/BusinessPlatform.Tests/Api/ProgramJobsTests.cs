/*
 * Boots the whole program on a freshly created PostgreSQL database, with mail, SMS, courier and
 * Google Drive settings pointed at local server objects. One owner is signed up with a business,
 * and the business id goes on every Owner request. ProgramHost is the shared fixture:
 * InitializeAsync creates the database before starting the app. DisposeAsync stops the app and
 * servers, clears connection pools and drops the database. ProgramJobsTests checks start-up
 * migrations, seeders and hosted services, business isolation, a sweep of parameterless GET
 * endpoints and password-reset mail. DesktopEditionJobsTests runs a second instance in desktop
 * mode on its own database, with the first instance's real address as its cloud.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BusinessPlatform.Stubs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace BusinessPlatform.Tests.Api;

/// <summary>
/// The program as Program.cs joins it, on an empty database of its own, pointed at the SMTP, SMS,
/// courier and Google Drive stand-ins; one owner signs up, signs in, starts the trial and creates a business.
/// </summary>
public sealed class ProgramHost : IAsyncLifetime
{
    /// <summary>
    /// The connection has no database name; BP_TEST_PG overrides the local default. Admin uses it
    /// as is to create and drop databases.
    /// </summary>
    public static readonly string Pg = Environment.GetEnvironmentVariable("BP_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    /// <summary>
    /// A random 12-character hex suffix gives each fixture its own database. The name holds only
    /// lowercase letters, digits and underscores, so it can go unquoted into CREATE and DROP
    /// DATABASE.
    /// </summary>
    public readonly string Database = "bp_jobs_" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Each server object is started as it is constructed, before InitializeAsync reads its host,
    /// port, URL and settings.
    /// </summary>
    public SmtpStub Smtp { get; } = new SmtpStub().Start();
    public SmsGatewayStub Sms { get; } = new SmsGatewayStub("test-key", "TESTER").Start();
    public CourierStub Couriers { get; } = new CourierStub().Start();
    public GoogleDriveStub Drive { get; } = new GoogleDriveStub().Start();
    /// <summary>
    /// These stay null until InitializeAsync sets them; xUnit awaits it before any test in the
    /// collection runs.
    /// </summary>
    public WebApplicationFactory<Program> App { get; private set; } = null!;
    public HttpClient Owner { get; private set; } = null!;
    public Guid BusinessId { get; private set; }
    /// <summary>
    /// Empty until the server has started and bound its port.
    /// </summary>
    public string CloudUrl { get; private set; } = "";
    public const string OwnerPassword = "Str0ng!Passw0rd#2026";
    public const string OwnerEmail = "owner@shop.test";

    /// <summary>
    /// Pg with the database set to this fixture's own.
    /// </summary>
    public string ConnectionString => new NpgsqlConnectionStringBuilder(Pg) { Database = Database }.ConnectionString;

    public async Task InitializeAsync()
    {
        // The database has to exist before the app starts, since the start migrates it, as the
        // first ProgramJobsTests test checks.
        await Admin($"CREATE DATABASE {Database}");
        // The constructor copies the courier and Drive settings, and would throw on a key present
        // in both. The indexed entries then set or overwrite their keys.
        App = Start(new(Couriers.Settings.Concat(Drive.Settings))
        {
            ["ConnectionStrings:Default"] = ConnectionString,
            ["Email:Host"] = Smtp.Host,
            ["Email:Port"] = Smtp.Port.ToString(),
            ["Sms:BaseUrl"] = Sms.BaseUrl,
            ["Sms:ApiKey"] = Sms.ApiKey,
            ["Sms:SenderId"] = Sms.SenderId,
            // The endpoint sweep alone sends hundreds of requests from one caller.
            ["Aegis:RateLimit:RequestsPerMinute"] = "100000",
            ["Aegis:RateLimit:LoginRequestsPerMinute"] = "1000",
            ["Aegis:DefaultSuperAdmin:Password"] = PlatformJobsTests.SuperAdminPassword,
        });
        // On a real port, so that the desktop edition can use it as its cloud.
        App.UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
        // UseKestrel has to come before StartServer. Port 0 on loopback lets the OS pick a free
        // port, and the address read next reports it.
        App.StartServer();
        CloudUrl = App.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
            .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First();
        // owner1 is the name the admin user search looks for and the desktop tests sign in with.
        Owner = await SignUpAsync(App, "owner1", OwnerEmail);
        (await Owner.PostAsJsonAsync("api/onboarding/init", new { email = OwnerEmail, fullName = "Shop Owner" })).EnsureSuccessStatusCode();
        var business = await Json(await Owner.PostAsJsonAsync("api/businesses", new { name = "Corner Shop", type = 1 }));
        BusinessId = business.GetProperty("id").GetGuid();
        // Added only once the business exists; every later Owner request is scoped to it by this
        // header.
        Owner.DefaultRequestHeaders.Add("X-Business-Id", BusinessId.ToString());
    }

    /// <summary>
    /// The server is not started here: WebApplicationFactory builds it on StartServer or on the
    /// first CreateClient.
    /// </summary>
    public static WebApplicationFactory<Program> Start(Dictionary<string, string?> settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in settings) b.UseSetting(key, value);
        });

    /// <summary>Registers a user through Aegis and signs in; the client carries the access token.</summary>
    public static async Task<HttpClient> SignUpAsync(WebApplicationFactory<Program> app, string userName, string email)
    {
        var client = app.CreateClient();
        // Every account shares the owner password, which the desktop sign-in tests rely on.
        const string password = OwnerPassword;
        (await client.PostAsJsonAsync("api/aegis/auth/register", new { userName, email, password })).EnsureSuccessStatusCode();
        // Signs in by user name. The access token becomes the Bearer header for every later call
        // on this client.
        var login = await Json(await client.PostAsJsonAsync("api/aegis/auth/login", new { userName, password }));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            login.GetProperty("tokens").GetProperty("accessToken").GetString());
        return client;
    }

    /// <summary>A client signed in as the super admin that Aegis seeds.</summary>
    public async Task<HttpClient> SuperAdminAsync()
    {
        // A new client on each call, so its header never leaks into another client.
        var admin = App.CreateClient();
        var login = await Json(await admin.PostAsJsonAsync("api/aegis/auth/login",
            new { userName = "superadmin", password = PlatformJobsTests.SuperAdminPassword }));
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            login.GetProperty("tokens").GetProperty("accessToken").GetString());
        return admin;
    }

    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // The body is read first so a failing status puts the code, URL and body in the assertion
        // message.
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        // Clone detaches the element from the JsonDocument, which is never disposed here, so
        // callers can keep using it.
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    public static async Task Admin(string sql)
    {
        // Connects through Pg to the server's default database, because CREATE and DROP DATABASE
        // cannot run on the database they target.
        await using var connection = new NpgsqlConnection(Pg);
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    public async Task<long> CountAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        // Fits any one-value query. PostgreSQL count(*) is bigint, and a query with no rows gives
        // null, which converts to 0.
        return Convert.ToInt64(await new NpgsqlCommand(sql, connection).ExecuteScalarAsync());
    }

    public async Task DisposeAsync()
    {
        // The app is disposed first so its own connections close before the database is dropped.
        await App.DisposeAsync();
        Smtp.Dispose();
        Sms.Dispose();
        Couriers.Dispose();
        Drive.Dispose();
        // Pooled idle connections would keep sessions open on the database; WITH (FORCE) below
        // also ends any that remain.
        NpgsqlConnection.ClearAllPools();
        await Admin($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
    }
}

/// <summary>
/// Classes marked [Collection(nameof(ProgramHost))] share one ProgramHost, and xUnit runs a
/// collection's tests one after another.
/// </summary>
[CollectionDefinition(nameof(ProgramHost))]
public sealed class ProgramHostCollection : ICollectionFixture<ProgramHost>;

[Collection(nameof(ProgramHost))]
public sealed class ProgramJobsTests(ProgramHost host)
{
    [Fact]
    public async Task The_start_migrates_both_schemas_runs_the_seeders_and_every_hosted_service()
    {
        // Counts the [Migration] classes in the infrastructure assembly; the history table must
        // hold exactly one row per class.
        var migrations = typeof(BusinessPlatform.Infrastructure.Persistence.AppDbContext).Assembly.GetTypes()
            .Count(t => t.GetCustomAttributes(typeof(Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute), false).Length > 0);
        Assert.Equal(migrations, await host.CountAsync("SELECT count(*) FROM \"__EFMigrationsHistory\""));
        // Rows in aegis Roles and Routes and in plans show the seeders ran.
        Assert.True(await host.CountAsync("SELECT count(*) FROM aegis.\"Roles\"") > 0);
        Assert.True(await host.CountAsync("SELECT count(*) FROM aegis.\"Routes\"") > 0);
        Assert.True(await host.CountAsync("SELECT count(*) FROM plans") > 0);

        // Every hosted service that BusinessPlatform.Api holds is registered and none has failed.
        var running = host.App.Services.GetServices<IHostedService>().ToList();
        // Every concrete IHostedService type in the Api assembly, except those in a namespace
        // ending in .Desktop.
        var own = typeof(BusinessPlatform.Api.Common.AppDbMigratorHostedService).Assembly.GetTypes()
            .Where(t => typeof(IHostedService).IsAssignableFrom(t) && !t.IsAbstract && !t.Namespace!.EndsWith(".Desktop"));
        Assert.All(own, t => Assert.Contains(running, s => s.GetType() == t));
        // ExecuteTask is null until a BackgroundService starts. The pattern lets null through and
        // fails only on a faulted task.
        Assert.DoesNotContain(running.OfType<BackgroundService>(), s => s.ExecuteTask is { IsFaulted: true });
    }

    [Fact]
    public async Task An_owner_works_in_the_business_created_after_sign_up()
    {
        var created = await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/parties", new { name = "Rahim Traders", kind = 0, phone = "01711000000" }));
        var list = await host.Owner.GetStringAsync("api/parties");
        // Checks that the new id appears anywhere in the raw list text.
        Assert.Contains(created.GetProperty("id").GetGuid().ToString(), list);

        // Another user signed in sees nothing of that business.
        var stranger = await ProgramHost.SignUpAsync(host.App, "stranger1", "stranger@shop.test");
        stranger.DefaultRequestHeaders.Add("X-Business-Id", host.BusinessId.ToString());
        // The stranger has a valid token but no membership of this business, so the header alone
        // must give 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync("api/parties")).StatusCode);
    }

    [Fact]
    public async Task Every_get_endpoint_without_route_values_answers_without_a_server_error()
    {
        // Only templates without route parameters can be called as they stand. HttpMethodMetadata
        // keeps those mapped for GET, and Distinct drops templates registered twice.
        var endpoints = host.App.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Where(e => e.RoutePattern.Parameters.Count == 0
                && e.Metadata.GetMetadata<Microsoft.AspNetCore.Routing.HttpMethodMetadata>()?.HttpMethods.Contains("GET") == true)
            .Select(e => e.RoutePattern.RawText!.TrimStart('/'))
            .Distinct().ToList();
        // The floor of 100 stops the sweep passing with nothing checked if the endpoint source
        // comes back nearly empty.
        Assert.True(endpoints.Count > 100, $"only {endpoints.Count} GET endpoints");

        // A date range as a client sends it; endpoints that take none ignore it.
        var range = $"?from={DateTime.UtcNow:yyyy-MM-dd}&to={DateTime.UtcNow:yyyy-MM-dd}";
        var failures = new List<string>();
        foreach (var path in endpoints)
        {
            // Each request gets thirty seconds; a timeout throws and fails the test.
            // ResponseHeadersRead returns at the status, so only failing bodies are read.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var response = await host.Owner.GetAsync(path + range, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Only 5xx counts; a 4xx, such as a missing required query value, is an accepted
            // answer.
            if ((int)response.StatusCode >= 500)
                failures.Add($"GET {path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        }
        // Failures are gathered before asserting, so one run lists every broken endpoint.
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    [Fact]
    public async Task A_password_reset_mails_the_user_through_the_smtp_server()
    {
        // No token: the forgot-password call is anonymous.
        var anonymous = host.App.CreateClient();
        (await anonymous.PostAsJsonAsync("api/aegis/auth/password/forgot", new { email = ProgramHost.OwnerEmail })).EnsureSuccessStatusCode();
        // Waits up to thirty seconds, since the mail may arrive after the reply.
        var mail = await host.Smtp.Messages.WaitForAsync(m => m.Recipients.Contains(ProgramHost.OwnerEmail), TimeSpan.FromSeconds(30));
        Assert.False(string.IsNullOrWhiteSpace(mail.Subject));
    }
}

/// <summary>The desktop edition: the same program with Desktop:Enabled=true, its cloud the program above.</summary>
[Collection(nameof(ProgramHost))]
public sealed class DesktopEditionJobsTests(ProgramHost cloud) : IAsyncLifetime
{
    /// <summary>
    /// xUnit runs InitializeAsync and DisposeAsync around each test of this class, so each test
    /// gets a fresh database apart from the cloud's.
    /// </summary>
    private readonly string _database = "bp_desk_" + Guid.NewGuid().ToString("N")[..12];
    private WebApplicationFactory<Program> _app = null!;

    public async Task InitializeAsync()
    {
        await ProgramHost.Admin($"CREATE DATABASE {_database}");
        // StartServer is not called, so the in-memory server starts at the first CreateClient;
        // only the cloud needs a real port.
        _app = ProgramHost.Start(new()
        {
            ["ConnectionStrings:Default"] = new NpgsqlConnectionStringBuilder(ProgramHost.Pg) { Database = _database }.ConnectionString,
            ["Desktop:Enabled"] = "true",
            ["Desktop:CloudApiUrl"] = cloud.CloudUrl,
            ["Desktop:LocalSecret"] = "desktop-test-secret",
        });
    }

    [Fact]
    public async Task The_desktop_edition_signs_in_to_its_cloud_and_stays_unlicensed_without_a_key()
    {
        var client = _app.CreateClient();
        var status = await ProgramHost.Json(await client.GetAsync("api/desktop/status"));
        Assert.Equal("desktop", status.GetProperty("flavor").GetString());
        // With no key activated, the licence reads invalid.
        Assert.False(status.GetProperty("license").GetProperty("valid").GetBoolean());

        // A key that no licence server signed is refused.
        var refused = await ProgramHost.Json(await client.PostAsJsonAsync("api/desktop/license/activate", new { licenseKey = "NOT-A-REAL-KEY", deviceName = "Till 1" }));
        // The call itself succeeds; the refusal is carried in ok=false.
        Assert.False(refused.GetProperty("ok").GetBoolean());

        // The cloud account signs in; the account holds no licence, so activation is refused there.
        var outcome = await ProgramHost.Json(await client.PostAsJsonAsync("api/desktop/license/activate-account",
            new { email = "owner1", password = ProgramHost.OwnerPassword, deviceName = "Till 1" }));
        Assert.False(outcome.GetProperty("ok").GetBoolean());
        // A code other than sign_in or offline means the cloud was reached and took the
        // credentials, so the refusal came at the licence.
        Assert.True(outcome.GetProperty("code").GetString() is not ("sign_in" or "offline"), outcome.ToString());
        status = await ProgramHost.Json(await client.GetAsync("api/desktop/status"));
        // A refused activation leaves the licence invalid.
        Assert.False(status.GetProperty("license").GetProperty("valid").GetBoolean());

        var workers = _app.Services.GetServices<IHostedService>().Select(s => s.GetType().Name).ToList();
        // Hosted services registered only for the desktop edition are present by type name.
        Assert.Contains("DesktopSyncWorker", workers);
        Assert.Contains("LanHubDiscovery", workers);
    }

    [Fact]
    public async Task An_owner_signs_the_desktop_edition_in_with_their_verified_mobile_number()
    {
        // A second owner on the cloud, whose number is verified below.
        var owner = await ProgramHost.SignUpAsync(cloud.App, "mobileowner", "mobileowner@shop.test");
        (await owner.PostAsJsonAsync("api/onboarding/init", new { email = "mobileowner@shop.test", fullName = "Mobile Owner", phone = "01755524240" })).EnsureSuccessStatusCode();
        // Channel 0 requests an SMS code, which the SMS server object records.
        await ProgramHost.Json(await owner.PostAsJsonAsync("api/onboarding/verification/code", new { channel = 0 }));
        var sms = await cloud.Sms.Messages.WaitForAsync(m => m.To.EndsWith("1755524240"), TimeSpan.FromSeconds(30));
        // The first six characters of the SMS text are taken as the code.
        await ProgramHost.Json(await owner.PostAsJsonAsync("api/onboarding/verification/confirm", new { channel = 0, code = sms.Message[..6] }));

        // The number written as +880 with a space and a dash still resolves to the user name.
        var found = await ProgramHost.Json(await cloud.App.CreateClient().PostAsJsonAsync("api/onboarding/login-name", new { login = "+880 1755-524240" }));
        Assert.Equal("mobileowner", found.GetProperty("userName").GetString());

        // The desktop edition answers the number as it answers the user name: past the sign-in, at the licence.
        var client = _app.CreateClient();
        var byName = await ProgramHost.Json(await client.PostAsJsonAsync("api/desktop/license/activate-account",
            new { email = "mobileowner", password = ProgramHost.OwnerPassword, deviceName = "Till 2" }));
        var byNumber = await ProgramHost.Json(await client.PostAsJsonAsync("api/desktop/license/activate-account",
            new { email = "01755524240", password = ProgramHost.OwnerPassword, deviceName = "Till 2" }));
        // The number must also get past sign-in and reach the cloud.
        Assert.True(byNumber.GetProperty("code").GetString() is not ("sign_in" or "offline"), byNumber.ToString());
        // Equal codes for name and number show the number signs in just as the name does.
        Assert.Equal(byName.GetProperty("code").GetString(), byNumber.GetProperty("code").GetString());
    }

    public async Task DisposeAsync()
    {
        // The app goes first so its connections close before the pools are cleared and the
        // database is dropped with FORCE.
        await _app.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await ProgramHost.Admin($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)");
    }
}
