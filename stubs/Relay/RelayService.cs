// Stands in for the Pocket Vibe relay service: the routes that Activation, QRConnectionSetup and RelayAdmin
// call, with the state they imply, plus a few routes under /iphone that play the iPhone.
using System.Security.Cryptography;
using System.Text;

namespace PocketVibe.Stubs;

public static class RelayService
{
    private sealed record Code(string Environment, long ExpiresAt) { public Guid? Redemption; public string? MacToken; }
    private sealed record Ticket(string Environment, string KeyHash, string TicketHash, long ExpiresAt) { public string? Code; public object? Published; }
    private sealed record Host(string Environment, string HostId, string Name)
    {
        public readonly Dictionary<string, long> Pairings = [];
        public readonly List<Phone> Phones = [];
    }
    public sealed record Phone(Guid Id, string Name, long PairedAt, long LastSeenAt, bool Online, string Transport);

    public sealed record Activate(string Code, Guid RedemptionId, string DeviceName);
    public sealed record Connect(string KeyHash, string TicketHash, long ExpiresAt);
    public sealed record Publish(string HostId, string PairingCode);
    public sealed record Pairing(string CodeHash, long ExpiresAt = 0);
    public sealed record NewCode(int ExpiresIn = 600);
    public sealed record Scan(string TicketId, string Key);
    public sealed record Pair(string HostId, string PairingCode, string Name);

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string Environment(HttpContext context) => context.Request.Host.Host == "relay-sandbox.example" ? "sandbox" : "production";
    private static string? Bearer(HttpContext context) => context.Request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ") ? value[7..] : null;
    private static IResult Error(int status, string code) => Results.Json(new { errorCode = code }, statusCode: status);

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var gate = new object();
        var codes = new Dictionary<string, Code>();
        var tickets = new Dictionary<string, Ticket>();
        var hosts = new Dictionary<string, Host>();

        string Issue(string environment, long expiresAt)
        {
            var code = (environment == "sandbox" ? "S" : "") + Hex(8).ToUpperInvariant();
            codes[code] = new(environment, expiresAt);
            return code;
        }

        Host? Admin(HttpContext context) => Bearer(context) is { } token && hosts.TryGetValue(token, out var host) && host.Environment == Environment(context) ? host : null;

        Ticket? Owned(HttpContext context, string id) => tickets.TryGetValue(id, out var ticket) && ticket.Environment == Environment(context) && Hash(Bearer(context) ?? "") == ticket.KeyHash ? ticket : null;

        app.MapPost("/v1/activate", (HttpContext context, Activate body) =>
        {
            lock (gate)
            {
                if (!codes.TryGetValue(body.Code, out var code) || code.Environment != Environment(context)) return Error(400, "invalid_code");
                if (code.Redemption is { } redemption && redemption != body.RedemptionId) return Error(409, "code_redeemed");
                if (code.MacToken is null)
                {
                    if (code.ExpiresAt <= Now) return Error(400, "activation_expired");
                    var host = new Host(code.Environment, Hex(16), body.DeviceName);
                    code.Redemption = body.RedemptionId;
                    code.MacToken = $"M_{host.HostId}_{Hex(16)}_{Hex(32)}";
                    hosts[code.MacToken] = host;
                }
                return Results.Json(new { macToken = code.MacToken });
            }
        });

        app.MapPost("/v1/connect/{id}", (HttpContext context, string id, Connect body) =>
        {
            lock (gate)
            {
                if (Hash(Bearer(context) ?? "") != body.KeyHash) return Results.Unauthorized();
                if (tickets.TryGetValue(id, out var existing)) return existing.KeyHash == body.KeyHash ? Results.Json(new { }) : Results.Conflict();
                tickets[id] = new(Environment(context), body.KeyHash, body.TicketHash, body.ExpiresAt);
                return Results.Json(new { });
            }
        });
        app.MapGet("/v1/connect/{id}", (HttpContext context, string id) =>
        {
            lock (gate) return Owned(context, id) is { } ticket ? Results.Json(new { expiresAt = ticket.ExpiresAt, code = ticket.Code }) : Results.NotFound();
        });
        app.MapMethods("/v1/connect/{id}", ["PATCH"], (HttpContext context, string id, Publish body) =>
        {
            lock (gate)
            {
                if (Owned(context, id) is not { Code: not null } ticket) return Results.NotFound();
                ticket.Published = new { hostId = body.HostId, pairingCode = body.PairingCode };
                return Results.Json(new { });
            }
        });
        app.MapDelete("/v1/connect/{id}", (HttpContext context, string id) =>
        {
            lock (gate)
            {
                if (!tickets.ContainsKey(id)) return Results.StatusCode(410);
                return Owned(context, id) is null ? Results.Unauthorized() : Results.Json(new { removed = tickets.Remove(id) });
            }
        });

        app.MapGet("/v1/admin/status", (HttpContext context) =>
        {
            lock (gate) return Admin(context) is { } host ? Results.Json(new { online = true, paired = host.Phones.Count > 0, phones = host.Phones.ToArray() }) : Results.Unauthorized();
        });
        app.MapDelete("/v1/admin/phones/{id}", (HttpContext context, Guid id) =>
        {
            lock (gate) return Admin(context) is { } host ? Results.Json(new { revoked = host.Phones.RemoveAll(phone => phone.Id == id) > 0 }) : Results.Unauthorized();
        });
        app.MapPost("/v1/admin/pairing", (HttpContext context, Pairing body) =>
        {
            lock (gate)
            {
                if (Admin(context) is not { } host) return Results.Unauthorized();
                host.Pairings[body.CodeHash] = body.ExpiresAt;
                return Results.Json(new { ready = true });
            }
        });
        app.MapDelete("/v1/admin/pairing", (HttpContext context, [Microsoft.AspNetCore.Mvc.FromBody] Pairing body) =>
        {
            lock (gate)
            {
                if (Admin(context) is not { } host) return Results.Unauthorized();
                host.Pairings.Remove(body.CodeHash);
                return Results.Json(new { revoked = true });
            }
        });

        // The iPhone's side: a typed connection code, a scanned connection QR, what the PC published, pairing.
        app.MapPost("/iphone/codes", (HttpContext context, NewCode body) =>
        {
            lock (gate) return Results.Json(new { code = Issue(Environment(context), Now + body.ExpiresIn * 1000L) });
        });
        app.MapPost("/iphone/scan", (HttpContext context, Scan body) =>
        {
            lock (gate)
            {
                if (!tickets.TryGetValue(body.TicketId, out var ticket) || ticket.Environment != Environment(context) || Hash(body.Key) != ticket.TicketHash) return Results.NotFound();
                if (ticket.ExpiresAt <= Now) return Error(400, "ticket_expired");
                return Results.Json(new { code = ticket.Code ??= Issue(ticket.Environment, ticket.ExpiresAt) });
            }
        });
        app.MapPost("/iphone/published", (HttpContext context, Scan body) =>
        {
            lock (gate) return tickets.TryGetValue(body.TicketId, out var ticket) && Hash(body.Key) == ticket.TicketHash && ticket.Published is { } published ? Results.Json(published) : Results.NotFound();
        });
        app.MapPost("/iphone/pair", (HttpContext context, Pair body) =>
        {
            lock (gate)
            {
                var host = hosts.Values.FirstOrDefault(host => host.HostId == body.HostId && host.Environment == Environment(context));
                var hash = Hash(host?.Environment == "sandbox" && body.PairingCode.StartsWith('S') ? body.PairingCode[1..] : body.PairingCode);
                if (host is null || !host.Pairings.TryGetValue(hash, out var expiresAt) || expiresAt <= Now) return Results.NotFound();
                host.Pairings.Remove(hash);
                var phone = new Phone(Guid.NewGuid(), body.Name, Now, Now, true, "relay");
                host.Phones.Add(phone);
                return Results.Json(new { id = phone.Id });
            }
        });
        return app;
    }
}
