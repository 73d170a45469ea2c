/*
 * Drives a running server through its admin web endpoints after signing in as an administrator
 * created from the command line. StartSignedInAsync prepares the data folder before the process
 * starts, so settings and users written there are in place from the first request. The tests then
 * call endpoints through the shared client and check both the JSON answers and what ends up in
 * ServerSettings.json. One test stops and disposes its server, then starts a second process on the
 * same data folder to show that screenshots settings persist.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>The admin endpoints for licence, setup and screenshots settings, signed in as an administrator.</summary>
public class AdminEndpointTests
{
    /// <summary>
    /// The order matters: the optional settings file first, then the prepare callback (e.g. seeding
    /// users through services on the same folder), then the admin account, and only then start and
    /// sign-in. That way later calls through server.Client run as the admin.
    /// </summary>
    private static async Task<ServerProcess> StartSignedInAsync(string? settingsJson = null, Func<string, Task>? prepare = null)
    {
        var server = new ServerProcess();
        if (settingsJson != null)
            File.WriteAllText(Path.Combine(server.DataDir, "ServerSettings.json"), settingsJson);
        if (prepare != null)
            await prepare(server.DataDir);
        ServerProcess.AddAdmin(server.DataDir, "-u", "admin", "-p", "secret");
        await server.StartAsync();
        await server.SignInAsync("admin", "secret");
        return server;
    }

    /// <summary>
    /// Fails on any status other than 200 before parsing, so a refused call shows up as a status
    /// mismatch rather than as a JSON parse error.
    /// </summary>
    private static async Task<JToken> GetJsonAsync(ServerProcess server, string path)
    {
        var response = await server.Client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A fresh server reports the trial with a positive seat count. Keys the catalog doesn't accept
    /// come back as Invalid from the check endpoint, even with an empty name and a key of two
    /// exclamation marks (URL-encoded as %21%21).
    /// </summary>
    [Fact]
    public async Task License_ShowsTrialRefusesMadeUpKeysAndStoresTrial()
    {
        using var server = await StartSignedInAsync();
        var license = await GetJsonAsync(server, "/ui-api/license");
        Assert.Equal("trial", (string?)license["licenseType"]);
        Assert.True((int?)license["quantity"] > 0);

        var check = await GetJsonAsync(server, "/ui-api/license/check?licenseName=ACME&licenseKey=ABCDE-FGHIJ-KLMNO");
        Assert.Equal("Invalid", (string?)check["errorMessage"]);
        Assert.Equal("Invalid", (string?)(await GetJsonAsync(server, "/ui-api/license/check?licenseName=&licenseKey=%21%21"))["errorMessage"]);

        // Neither a rejected key nor an unknown licence type writes the settings file, although
        // the unknown type still answers with success; only the trial post creates the file, with
        // a Licensing section in it.
        var madeUp = await server.Client.PostAsync("/ui-api/license", ServerProcess.Json(new { licenseType = "license", licenseName = "ACME", licenseKey = "ABCDE-FGHIJ" }));
        Assert.False(madeUp.IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(server.DataDir, "ServerSettings.json")));
        Assert.True((await server.Client.PostAsync("/ui-api/license", ServerProcess.Json(new { licenseType = "other" }))).IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(server.DataDir, "ServerSettings.json")));

        Assert.True((await server.Client.PostAsync("/ui-api/license", ServerProcess.Json(new { licenseType = "trial" }))).IsSuccessStatusCode);
        Assert.Contains("Licensing", File.ReadAllText(Path.Combine(server.DataDir, "ServerSettings.json")));
        Assert.Equal("trial", (string?)(await GetJsonAsync(server, "/ui-api/license"))["licenseType"]);
    }

    [Fact]
    public async Task Setup_ShowsDeploymentFileChecksUsersAndDownloadsTrackerSettings()
    {
        // Key and IV are set up first, then the password is encrypted and placed at
        // DeploymentFile.Server.Password in the settings written before start; the setup answer
        // must contain neither the clear nor the encrypted form.
        CipherSetup.InitializeKey();
        CipherSetup.InitializeIv();
        var storedPassword = CipherEngine.Encrypt("client-pw");
        var settings = new JObject { ["DeploymentFile"] = new JObject { ["Server"] = new JObject { ["Password"] = storedPassword } } };
        using var server = await StartSignedInAsync(settings.ToString(), async dataDir =>
        {
            // The locked user is created through services on the data folder before the server
            // process starts, so the server finds it there.
            var users = TestHost.CreateServices(dataDir).GetRequiredService<UserService>();
            await users.CreateUserAsync(users.CreateUserSource("locked@example.com", lockSecret: "secret"), CancellationToken.None);
        });

        var file = (await GetJsonAsync(server, "/ui-api/setup")).ToString();
        Assert.DoesNotContain("client-pw", file);
        Assert.DoesNotContain(storedPassword, file);

        Assert.Equal("OK", await CheckUserAsync(server, "Admin"));
        Assert.Equal("InactiveUser", await CheckUserAsync(server, "Locked@example.com"));
        Assert.Equal("Invalid", await CheckUserAsync(server, "nobody"));
        Assert.Equal("Invalid", await CheckUserAsync(server, ""));

        // Posting to setup with no body downloads the tracker settings file, which points at this
        // server's URL and carries _override set to forbid.
        var download = await server.Client.PostAsync("/ui-api/setup", null);
        Assert.Equal("ManicTimeTrackerSettings.json", download.Content.Headers.ContentDisposition?.FileName);
        var tracker = JObject.Parse(await download.Content.ReadAsStringAsync());
        Assert.Equal(server.Url, (string?)tracker["server"]!["url"]);
        Assert.Equal("forbid", (string?)tracker["_override"]);
    }

    /// <summary>
    /// With Windows authentication a plain name answers Invalid, while a DOMAIN\jane name (the
    /// backslash URL-encoded as %5C) answers InvalidUser instead.
    /// </summary>
    [Fact]
    public async Task CheckUser_WithWindowsAuthenticationNeedsDomainAndWindows()
    {
        using var server = new ServerProcess();
        ServerProcess.AddAdmin(server.DataDir, "-u", "admin", "-p", "secret");
        await server.StartAsync("--AuthenticationType", "Windows");
        await server.SignInAsync("admin", "secret");
        Assert.Equal("Invalid", await CheckUserAsync(server, "admin"));
        Assert.Equal("InvalidUser", await CheckUserAsync(server, "DOMAIN%5Cjane"));
    }

    /// <summary>
    /// The username goes into the query unescaped, so callers pass it already URL-encoded; the body
    /// is a JSON string, and trimming the quotes leaves the bare status name.
    /// </summary>
    private static async Task<string> CheckUserAsync(ServerProcess server, string username)
    {
        var response = await server.Client.GetAsync($"/ui-api/setup/checkUser?clientUsername={username}&clientPassword=x&updateClientPassword=true");
        return (await response.Content.ReadAsStringAsync()).Trim('"');
    }

    [Fact]
    public async Task ScreenshotsSettings_AreSavedAndKeptAfterRestart()
    {
        // Not in a using block: this server is stopped and disposed by hand so that the second
        // process can start on the same DataDir.
        var server = await StartSignedInAsync();
        var dir = Path.Combine(server.DataDir, "shots");
        Assert.True((await server.Client.PostAsync($"/ui-api/screenshotsSettings?screenshotsEnabled=true&path={dir}&isPathDefault=false&daysLimitValue=30", null)).IsSuccessStatusCode);
        server.Stop();
        server.Dispose();

        using var restarted = new ServerProcess(server.DataDir);
        await restarted.StartAsync();
        await restarted.SignInAsync("admin", "secret");
        var saved = await GetJsonAsync(restarted, "/ui-api/screenshotsSettings");
        Assert.True((bool)saved["enabled"]!);
        Assert.Equal(dir, (string?)saved["dir"]);
        Assert.Equal(30, (int?)saved["keepDays"]);

        // Posting only screenshotsEnabled=false turns screenshots off but keeps the saved folder.
        Assert.True((await restarted.Client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).IsSuccessStatusCode);
        var off = await GetJsonAsync(restarted, "/ui-api/screenshotsSettings");
        Assert.False((bool)off["enabled"]!);
        Assert.Equal(dir, (string?)off["dir"]);
    }
}
