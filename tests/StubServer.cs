/*
 * Provides one server fixture for the test collection: it runs the stubs assembly's entry point in
 * this process with the authority URL, the data file and a fresh temporary storage folder. It then
 * waits until the server answers before building the identity, HTTP and storage services that the
 * tests reuse.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Obtalia.Map2Plan.FileUploader.Configuration;
using Obtalia.Map2Plan.FileUploader.Infrastructure;
using Obtalia.Map2Plan.FileUploader.Services;
using Xunit;

// The queue and token files sit at fixed paths, and sign-in uses one loopback port: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtalia.Map2Plan.FileUploader.Tests;

/// <summary>
/// xUnit creates one StubServer for all test classes marked with this collection name and shares it
/// among them.
/// </summary>
[CollectionDefinition("Stub")]
public class StubCollection : ICollectionFixture<StubServer>;

// Starts the stand-in of stubs/ in this process, puts stubs/ first on PATH (its xdg-open is the browser)
// and joins the shared classes as App.xaml.cs does.
public class StubServer
{
    /// <summary>
    /// Folder of data files beside the test binaries, such as the photos the tests upload.
    /// </summary>
    public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
    /// <summary>
    /// A new temporary folder per fixture, passed to the server as its storage; tests look here for
    /// uploaded files.
    /// </summary>
    public readonly string Storage = Directory.CreateTempSubdirectory("map2plan-storage").FullName;
    public readonly AppConfig AppConfig = JsonSerializer.Deserialize<AppConfig>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
    public readonly HttpClient HttpClient = new();
    public readonly IdentityService IdentityService;
    public readonly Map2PlanHttpClient Map2PlanHttpClient;
    public readonly StorageService StorageService;

    public StubServer()
    {
        // Climbs four levels from the build output folder to reach the stubs folder.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string[] args =
        [
            "--urls", AppConfig.OidcSettings.AuthorityUrl, "--data", Path.Combine(stubs, "data.json"),
            "--storage", Storage, "--Logging:LogLevel:Default", "Warning"
        ];
        // Runs the server's entry point on a pool thread without awaiting it, so the server keeps
        // running while the tests use it.
        Task.Run(() => Assembly.Load("Map2PlanStubs").EntryPoint!.Invoke(null, [args]));
        // Polls the discovery document up to 100 times, 200 ms apart, so about 20 seconds at most;
        // if the server never answers, the loop simply ends and construction goes on.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                HttpClient.GetAsync($"{AppConfig.OidcSettings.AuthorityUrl}/.well-known/openid-configuration")
                    .GetAwaiter().GetResult().EnsureSuccessStatusCode();
                break;
            }
            catch (HttpRequestException)
            {
                Task.Delay(200).Wait();
            }
        }

        // The HTTP client needs the identity service and the storage service needs that client, so
        // they are created in this order.
        IdentityService = new IdentityService(AppConfig);
        Map2PlanHttpClient = new Map2PlanHttpClient(HttpClient, IdentityService, AppConfig);
        StorageService = new StorageService(HttpClient, Map2PlanHttpClient);
    }
}
