// Stands in for the Pocket Vibe Server (the companion): reads the configuration and data folder that
// CompanionProcess writes as its first stdin line, prints a status line about every second (relay state
// from RelayAdmin.Status, desktop state from WindowsDesktopApplication.Inspect), and passes on the iPhone's
// requests. Settings: POCKETVIBE_RELAY, where the relay hosts are sent (the stand-in relay on this machine);
// POCKETVIBE_REQUESTS, a folder whose *.request files play the iPhone's requests, each answered in <id>.reply.
using System.Text.Json;
using PocketVibe.Core;
using PocketVibe.Stubs;

var start = JsonDocument.Parse(Console.ReadLine() ?? "{}").RootElement;
var configuration = start.GetProperty("configuration").Deserialize<Configuration>(UpdateJson.Options)!;
var relayAddress = Environment.GetEnvironmentVariable("POCKETVIBE_RELAY");
var requests = Environment.GetEnvironmentVariable("POCKETVIBE_REQUESTS");
var admin = new RelayAdmin(relayAddress is null ? new HttpClient() : new HttpClient(new RelayRedirect(new Uri(relayAddress), "relay.example", "relay-sandbox.example")), configuration);
var desktop = new WindowsDesktopApplication();

_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } reply)
    {
        var path = Path.Combine(requests!, JsonDocument.Parse(reply).RootElement.GetProperty("id").GetString() + ".reply");
        File.WriteAllText(path + ".tmp", reply);
        File.Move(path + ".tmp", path);
    }
    Environment.Exit(0);
});

while (true)
{
    var status = new Dictionary<string, object?>();
    try
    {
        var host = await admin.Status();
        status["relayConnected"] = host.Online;
        status["paired"] = host.Paired;
        status["phones"] = host.Phones;
        status["phonePresenceKnown"] = true;
        status["relay"] = host.Online ? "Phone relay connected" : "Phone relay offline";
    }
    catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
    {
        status["relay"] = error.Message;
    }
    try
    {
        var application = desktop.Inspect();
        status["desktopConnected"] = application.Process is not null;
        status["desktopSession"] = application.Process;
        status["desktop"] = application.Process is null ? $"{application.Name} is not running" : $"{application.Name} connected";
    }
    catch (InvalidOperationException error) { status["desktop"] = error.Message; }
    Console.WriteLine(JsonSerializer.Serialize(status, Activation.JsonOptions));
    if (requests is not null)
        foreach (var request in Directory.GetFiles(requests, "*.request"))
        {
            Console.WriteLine(File.ReadAllText(request).ReplaceLineEndings(""));
            File.Delete(request);
        }
    await Task.Delay(1000);
}
