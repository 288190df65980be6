/*
 * Shared helpers for the tests. They find stub executables next to the test assembly, start and
 * kill the stub desktop, launch the companion server, exchange file-based requests with it, and
 * poll until a condition holds. One in-process relay serves the whole test run. Client sends
 * relay.example and relay-sandbox.example traffic to it, and Phone plays the iPhone side of relay
 * calls.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using PocketVibe.Core;
using PocketVibe.Stubs;

namespace PocketVibe.Tests;

/// <summary>
/// Classes in the "processes" collection run one at a time, because they start processes and kill
/// them by name.
/// </summary>
[CollectionDefinition("processes", DisableParallelization = true)]
public class Processes;

public static class Stubs
{
    /// <summary>
    /// Appends ".exe" only on Windows.
    /// </summary>
    private static string Executable(string name) => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    public static string Desktop => Executable("Codex");

    public sealed class DesktopStub : IDisposable
    {
        public int Id { get; } = Process.Start(Desktop)!.Id;
        /// <summary>
        /// Kills every process named Codex, not only the one this stub started.
        /// </summary>
        public void Dispose() { foreach (var process in Process.GetProcessesByName("Codex")) process.Kill(); }
    }

    public static DesktopStub StartDesktop() => new();

    /// <summary>
    /// Sets process-wide environment variables before the start, so the companion gets the relay
    /// URL and request folder. They also stay set for later starts.
    /// </summary>
    public static CompanionProcess StartCompanion(this SecureStore store, Configuration configuration)
    {
        Environment.SetEnvironmentVariable("POCKETVIBE_RELAY", Relay.ToString());
        Environment.SetEnvironmentVariable("POCKETVIBE_REQUESTS", store.DirectoryPath);
        var companion = new CompanionProcess(Executable("PocketVibe.Server"));
        companion.Start(configuration, store.DirectoryPath);
        return companion;
    }

    public static string Send(this SecureStore store, string id, string request)
    {
        var path = Path.Combine(store.DirectoryPath, id);
        // Writes to ".tmp" and then renames to ".request", so a reader never sees a half-written
        // request.
        File.WriteAllText(path + ".tmp", request);
        File.Move(path + ".tmp", path + ".request");
        return path;
    }

    /// <summary>
    /// Sends the method and params with a fresh id, then waits up to the Eventually default for a
    /// ".reply" file. If none appears, reading the missing file throws.
    /// </summary>
    public static async Task<JsonElement> Request(this SecureStore store, string method, object parameters)
    {
        var id = Guid.NewGuid().ToString();
        var path = store.Send(id, JsonSerializer.Serialize(new { id, method, @params = parameters }));
        await Eventually(() => File.Exists(path + ".reply"), exists => exists);
        return JsonDocument.Parse(File.ReadAllText(path + ".reply")).RootElement;
    }

    /// <summary>
    /// Calls read every 100 ms until done accepts the value or the deadline passes. Because
    /// &amp;&amp; binds tighter than ||, it returns the last value either way, so callers must
    /// check it themselves.
    /// </summary>
    public static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(100))
            if (read() is var value && done(value) || DateTime.UtcNow > deadline) return value;
    }

    /// <summary>
    /// Starts the relay once, on first use, on a free loopback port and returns the first bound
    /// URL. It is never stopped.
    /// </summary>
    private static readonly Lazy<Uri> relay = new(() =>
    {
        var app = RelayService.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        app.StartAsync().GetAwaiter().GetResult();
        return new Uri(app.Urls.First());
    });

    public static Uri Relay => relay.Value;

    public static HttpClient Client() => new(new RelayRedirect(Relay, "relay.example", "relay-sandbox.example"));

    public static async Task<JsonElement> Phone(this HttpClient client, string relay, string route, object body)
    {
        // Posts JSON to "{relay}/iphone/{route}", and any non-success status throws
        // HttpRequestException.
        using var response = await client.PostAsJsonAsync($"{relay}/iphone/{route}", body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<Configuration> Activated(this HttpClient client, SecureStore store, string relay = Activation.Production)
    {
        var code = (await client.Phone(relay, "codes", new { })).GetProperty("code").GetString()!;
        return await new Activation(client, store).ActivateAsync(code, "PC", "C:\\Users\\me\\.codex");
    }
}
