/*
 * Starts the real server as a separate process through ServerProcess. It checks the start and stop
 * output, the log file, admin creation from the command line, sign-in, role checks on the web API,
 * and that the session cookie survives a restart on the same data folder. Two tests work in
 * process instead: one feeds telemetry straight to ExtendedSamplingTelemetryProcessor, and one
 * breaks the database and the settings file to show that DocumentStore and GlobalAppSettings work
 * again once the bad file is removed.
 */
using System.Net;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>The start, sign-in, data protection and telemetry, on the server started as the README says.</summary>
public class ServerTests
{
    /// <summary>
    /// Anonymous calls get 401. After Stop, the stopped line appears as a JSON Output entry, and
    /// the log file records the application stopping.
    /// </summary>
    [Fact]
    public async Task Start_CreatesFoldersServesAndStopsOnCtrlC()
    {
        using var server = new ServerProcess();
        await server.StartAsync();

        Assert.Contains("ManicTime Server 1.0.0 started.", server.Output);
        Assert.True(Directory.Exists(server.DataDir) && Directory.Exists(server.LogsDir));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/ui-api/license")).StatusCode);

        server.Stop();
        Assert.Contains("{\"EntryType\":\"Output\",\"Data\":\"ManicTime Server 1.0.0 stopped.\"}", server.Output);
        Assert.Contains("Application stopped", File.ReadAllText(Path.Combine(server.LogsDir, "ManicTimeServer.log")));
    }

    [Fact]
    public async Task AddAdmin_SignsInAndRefusesWrongCredentials()
    {
        using var server = new ServerProcess();
        // AddAdmin returns the exit code and output of the command: 0 on success, and a non-zero
        // code with usage text when -p is missing.
        Assert.Equal(0, ServerProcess.AddAdmin(server.DataDir, "-u", "Admin", "-p", "secret").ExitCode);
        var missingPassword = ServerProcess.AddAdmin(server.DataDir, "-u", "Admin");
        Assert.NotEqual(0, missingPassword.ExitCode);
        Assert.Contains("Usage", missingPassword.Output);
        await server.StartAsync();

        // A wrong password or an unknown name gives 401 and an empty name gives 400; none of these
        // failures leaves a cookie behind.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SignInAsync("admin", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.SignInAsync("nobody", "secret")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SignInAsync("", "secret")).StatusCode);
        Assert.Empty(server.Cookies.GetCookies(new Uri(server.Url)));

        Assert.Equal(HttpStatusCode.OK, (await server.SignInAsync("Admin", "secret")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task UserWithoutRole_IsRefusedAdminJobs()
    {
        // A user with no role can sign in and ask for the personal leave chart, but the setup and
        // tag-deleting endpoints answer 403. The licence answers 204 with no content, and an
        // unknown request name gives 404.
        using var server = new ServerProcess();
        await CreateUserAsync(server.DataDir, "jane", "pw");
        await server.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await server.SignInAsync("jane", "pw")).StatusCode);

        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.GetAsync("/ui-api/setup/checkUser?clientUsername=jane&clientPassword=&updateClientPassword=true")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.PostAsync("/ui-api/request/DeleteTagRequest", ServerProcess.Json(new { commonId = 1 }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.PostAsync("/ui-api/request/NoSuchRequest", ServerProcess.Json(new { }))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.PostAsync("/ui-api/request/GetPersonalLeaveChartRequest", ServerProcess.Json(new { year = 2026 }))).StatusCode);
    }

    [Fact]
    public async Task DataProtectionKeys_AreEncryptedAndKeepTheCookieAcrossRestart()
    {
        // The server is stopped before the key folder is read. The single key file there fails to
        // load as XML, which is how the test sees that it is stored encrypted.
        using var server = new ServerProcess();
        ServerProcess.AddAdmin(server.DataDir, "-u", "admin", "-p", "secret");
        await server.StartAsync();
        await server.SignInAsync("admin", "secret");
        server.Stop();

        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(server.DataDir, "_keys"), "key-*.xml"));
        Assert.ThrowsAny<System.Xml.XmlException>(() => System.Xml.Linq.XElement.Load(keyFile));

        // Only cookie names and values are copied into the new process's jar. A 200 from the
        // licence endpoint shows that the restarted server accepts the cookie issued before the
        // restart.
        using var restarted = new ServerProcess(server.DataDir);
        foreach (Cookie cookie in server.Cookies.GetCookies(new Uri(server.Url)))
            restarted.Cookies.Add(new Uri(restarted.Url), new Cookie(cookie.Name, cookie.Value));
        await restarted.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await restarted.Client.GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task TelemetrySampling_IsEnabledFromSettingsAndKeepsExcludedCategories()
    {
        using var server = new ServerProcess();
        // Configuration keys are passed as command-line arguments, and the log line shows that the
        // percentage was picked up.
        await server.StartAsync("--AppInsights:Sampling:Percentage", "50", "--AppInsights:Sampling:ExcludedCategories:0", "Oblatix");
        server.Stop();
        Assert.Contains("Sampling enabled: {\"Percentage\":50.0", File.ReadAllText(Path.Combine(server.LogsDir, "ManicTimeServer.log")));

        var processed = new List<ITelemetry>();
        // The processor passes items on to a collector so that each one can be counted. Items in
        // an excluded category, and the Critical item above the Error threshold given, get a
        // sampling percentage of 100. The Information item from another category keeps null. All
        // three reach the collector.
        var processor = new ExtendedSamplingTelemetryProcessor(new Collector(processed), ["Oblatix"], SeverityLevel.Error);
        var excluded = new TraceTelemetry("a") { Properties = { ["CategoryName"] = "Oblatix.ManicTime.Server" } };
        var error = new TraceTelemetry("b", SeverityLevel.Critical);
        var other = new TraceTelemetry("c", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Microsoft.AspNetCore" } };
        foreach (var item in new[] { excluded, error, other })
            processor.Process(item);

        Assert.Equal(3, processed.Count);
        Assert.Equal(100, ((ISupportSampling)excluded).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)error).SamplingPercentage);
        Assert.Null(((ISupportSampling)other).SamplingPercentage);
    }

    [Fact]
    public async Task StorageAndSettingsUpdater_WorkAgainAfterAFailure()
    {
        // A kilobyte of 'x' in place of the database makes the read throw SqliteException. Once
        // the file is deleted, the same store instance works again and returns an empty list.
        var services = TestHost.CreateServices(out var dataDir);
        var database = Path.Combine(dataDir, "ManicTime.db");
        File.WriteAllText(database, new string('x', 1024));
        var store = services.GetRequiredService<DocumentStore>();
        await Assert.ThrowsAsync<SqliteException>(() => store.GetAllAsync<Team>(TeamDatabase.Kind, CancellationToken.None));
        File.Delete(database);
        Assert.Empty(await store.GetAllAsync<Team>(TeamDatabase.Kind, CancellationToken.None));

        // Truncated JSON makes getting the updater throw. After the file is deleted, the second
        // call is bounded by a ten-second WaitAsync, so a hang becomes a test failure; the updater
        // is disposed at the end.
        var settingsFile = Path.Combine(dataDir, "ServerSettings.json");
        File.WriteAllText(settingsFile, "{ \"Screenshots\": ");
        var settings = services.GetRequiredService<GlobalAppSettings>();
        await Assert.ThrowsAnyAsync<Newtonsoft.Json.JsonException>(() => settings.GetUpdaterForGlobalScopeAsync());
        File.Delete(settingsFile);
        using var updater = await settings.GetUpdaterForGlobalScopeAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Creates a local user through UserService on services built for the data folder; called
    /// before a server starts, so the process finds the user.
    /// </summary>
    internal static async Task<ServerUser> CreateUserAsync(string dataDir, string username, string password)
    {
        var services = TestHost.CreateServices(dataDir);
        return await services.GetRequiredService<UserService>().CreateUserAsync(new LocalUser(username, password), CancellationToken.None);
    }

    /// <summary>
    /// Records each item instead of passing it further, acting as the last processor in the chain.
    /// </summary>
    private class Collector(List<ITelemetry> processed) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => processed.Add(item);
    }
}
