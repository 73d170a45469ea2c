/*
 * Builds the server's dependency container on a temporary data directory for in-process tests, and
 * runs the compiled server as a child process on a loopback port for end-to-end tests.
 * CreateServices sets up the cipher key and IV and passes DataDir and LogsDir through in-memory
 * configuration. It can also wrap the container in a child scope that supplies a fixed
 * authorization token. ServerProcess picks a free port, starts the server through Run and polls an
 * endpoint until it answers. Its one cookie-carrying HttpClient keeps the session from SignInAsync
 * for later calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTimeServer.Tests;

/// <summary>The real container on a fresh temp DataDir, and the real server started as a process on a free 127.0.0.1 port.</summary>
public static class TestHost
{
    /// <summary>
    /// Fixed identity with user id 1 and the administrator role; timelines that tests save with
    /// owner 1 belong to this identity.
    /// </summary>
    public static IAuthorizationTokenAccessor Admin { get; } = new FixedToken(new(1, "admin", [AuthorizationToken.AdministratorRole]));

    /// <summary>
    /// Each call builds a new role-less identity, e.g. User(2) gives id 2 and name "user2".
    /// </summary>
    public static IAuthorizationTokenAccessor User(int id) => new FixedToken(new(id, "user" + id, []));

    /// <summary>
    /// Each call creates a distinct "mts-" folder under the system temp directory; nothing here
    /// deletes it.
    /// </summary>
    public static string NewDataDir() => Directory.CreateTempSubdirectory("mts-").FullName;

    /// <summary>
    /// Assigns dataDir before delegating, so a caller can build a second container over the same
    /// folder, as the merge test does with User(2).
    /// </summary>
    public static IServiceProvider CreateServices(out string dataDir, IAuthorizationTokenAccessor? token = null) =>
        CreateServices(dataDir = NewDataDir(), token);

    public static IServiceProvider CreateServices(string dataDir, IAuthorizationTokenAccessor? token = null)
    {
        // The cipher key and IV are initialized before the container is configured; the user tests
        // decrypt stored secrets with CipherEngine.
        CipherSetup.InitializeKey();
        CipherSetup.InitializeIv();
        // Only these two settings are supplied; LogsDir sits inside DataDir, the same layout that
        // Run sets through environment variables.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataDir"] = dataDir,
            ["LogsDir"] = Path.Combine(dataDir, "Logs")
        }).Build();
        var services = AutofacConfiguratorFactory.Create(new GlobalAppSettings(configuration), new ServerStartupArguments([])).Configure();
        // With a token, a child lifetime scope registers it as an instance, so resolving
        // IAuthorizationTokenAccessor from the returned provider yields this token; Autofac's last
        // registration wins. Without one, the root provider is returned unchanged.
        return token == null
            ? services
            : new AutofacServiceProvider(services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope(b => b.RegisterInstance(token)));
    }

    /// <summary>
    /// The positional Token property is what satisfies the accessor interface.
    /// </summary>
    private record FixedToken(AuthorizationToken Token) : IAuthorizationTokenAccessor;
}

/// <summary>`dotnet ManicTimeServer.dll` with DataDir/LogsDir in a temp folder; Client keeps the sign-in cookie.</summary>
public sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// Collects lines from both stdout and stderr; locked because the output events fire on
    /// background threads while Output may be read at the same time.
    /// </summary>
    private readonly StringBuilder _output = new();
    private Process? _process;

    public ServerProcess(string? dataDir = null)
    {
        DataDir = dataDir ?? TestHost.NewDataDir();
        // Binding to port 0 lets the OS choose a free port; the listener is stopped so the server
        // process can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The handler shares Cookies, so the sign-in cookie from /ui-api/login is sent on every
        // later Client request; BaseAddress allows relative paths.
        Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }) { BaseAddress = new Uri(Url) };
    }

    public string DataDir { get; }
    public string LogsDir => Path.Combine(DataDir, "Logs");
    public string Url { get; }
    public CookieContainer Cookies { get; } = new();
    public HttpClient Client { get; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Runs the server assembly from the test output folder through the dotnet host; both streams
    /// are redirected, so callers must drain them, either synchronously as AddAdmin does or by the
    /// async readers in StartAsync.
    /// </summary>
    public static Process Run(string dataDir, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ManicTimeServer.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["DataDir"] = dataDir;
        info.Environment["LogsDir"] = Path.Combine(dataDir, "Logs");
        return Process.Start(info)!;
    }

    public static (int ExitCode, string Output) AddAdmin(string dataDir, params string[] args)
    {
        using var process = Run(dataDir, ["addadmin", .. args]);
        // Reads stdout to the end before stderr, then waits; the exit code and the combined text
        // are returned together.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public async Task StartAsync(params string[] settings)
    {
        _process = Run(DataDir, ["--Url", Url, .. settings]);
        // Handlers are attached before the Begin*ReadLine calls so no early line is lost.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Up to 200 tries 100 ms apart, about 20 seconds plus request time. Any HTTP response,
        // even an error status, counts as started. Only HttpRequestException, such as a refused
        // connection, leads to a retry. The loop also ends early once the process has exited.
        for (var i = 0; i < 200 && !_process.HasExited; i++)
        {
            try
            {
                await Client.GetAsync("/ui-api/license");
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
        throw new InvalidOperationException("Server did not start: " + Output);
    }

    public Task<HttpResponseMessage> SignInAsync(string username, string password) =>
        Client.PostAsync("/ui-api/login", Json(new { username, password }));

    public static StringContent Json(object value) =>
        new(Newtonsoft.Json.JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

    /// <summary>Sends Ctrl+C (SIGINT) and waits for the server to exit.</summary>
    public void Stop()
    {
        // Returns when there is no process or it has already exited.
        if (_process is not { HasExited: false })
            return;
        // Uses the external kill command to deliver SIGINT, then allows 30 seconds for a graceful
        // exit before killing it. The final wait has no timeout.
        Process.Start("kill", ["-INT", _process.Id.ToString()])!.WaitForExit();
        if (!_process.WaitForExit(30000))
            _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        // Kills without the SIGINT step, so disposing without Stop skips graceful shutdown; the
        // data directory is left in place.
        if (_process is { HasExited: false })
            _process.Kill();
        _process?.Dispose();
        Client.Dispose();
    }
}
