// Stand-in for the public mediation server: a small working replacement that keeps a SessionService
// for every device session. It serves create and respond for CentralServerClient and the routes that
// both pages call, each with the same request and answer shapes as the app's local server. HTTPS
// comes from Kestrel, e.g. --urls https://localhost:5443 with the ASP.NET Core development
// certificate.
using System.Text.Json;
using System.Text.Json.Serialization;
using Fernwartung.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors();
builder.Services.ConfigureHttpJsonOptions(json =>
{
    json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    // The local server's nesting limit for request bodies, the signal payload included.
    json.SerializerOptions.MaxDepth = 16;
});
var app = builder.Build();
// The pages call from the app's local server origin with the Authorization header.
app.UseCors(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());

var statusOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var sessions = new List<SessionService>();
SessionService[] AllSessions() { lock (sessions) { return sessions.ToArray(); } }
// The session service that knows the request's bearer token, or null.
SessionService? Find(string? token) => token is null
    ? null
    : AllSessions().FirstOrDefault(service => service.Authenticate(token) is not null);
IResult Transition(HttpContext context, Func<SessionService, string, bool> step)
{
    var token = ReadBearerToken(context);
    var service = Find(token);
    return service is not null && step(service, token!)
        ? Results.NoContent()
        : Results.BadRequest(new { error = "invalid-state" });
}

app.MapPost("/api/session/create", () =>
{
    var service = new SessionService();
    var handle = service.CreateSession();
    lock (sessions) { sessions.Add(service); }
    return Results.Ok(new
    {
        handle.SessionId,
        handle.Code,
        handle.CustomerToken,
        expiresIn = (int)(handle.ExpiresAt - handle.CreatedAt).TotalSeconds
    });
});
app.MapPost("/api/session/respond", (HttpContext context, RespondRequest request) =>
    Transition(context, (service, token) => service.RespondToClaim(token, request.Accept)));
app.MapPost("/api/session/connecting", (HttpContext context) =>
    Transition(context, (service, token) => service.MarkConnecting(token)));
app.MapPost("/api/session/active", (HttpContext context) =>
    Transition(context, (service, token) => service.MarkActive(token)));
app.MapPost("/api/session/end", (HttpContext context) =>
    Transition(context, (service, token) => service.End(token)));
app.MapPost("/api/session/fail", async (HttpContext context) =>
{
    var request = await ReadJsonAsync<FailureRequest>(context);
    return Transition(context, (service, token) => request is not null && service.Fail(token, request.ErrorCode, request.Message));
});

app.MapPost("/api/session/claim", async (HttpContext context) =>
{
    var request = await ReadJsonAsync<ClaimRequest>(context);
    if (request is null) { return Results.BadRequest(new { error = "invalid-request" }); }
    var all = AllSessions();
    if (all.Length == 0) { return Results.BadRequest(new { error = "no-session" }); }
    // Only the session with this code can be claimed; a wrong code changes none of them.
    foreach (var service in all)
    {
        var result = service.Claim(request.Code, request.TechnicianLabel ?? string.Empty);
        if (result.Success)
        {
            return Results.Ok(new { sessionId = result.SessionId, technicianToken = result.TechnicianToken, state = result.State?.ToString() });
        }
    }
    return Results.BadRequest(new { error = "invalid-code" });
});

app.MapGet("/api/session/status", (HttpContext context) =>
{
    var token = ReadBearerToken(context);
    var snapshot = token is null ? null : Find(token)?.Authenticate(token)?.Snapshot;
    // The snapshot's fields are the local server's status fields, with the state by its name.
    return snapshot is null ? Results.Unauthorized() : Results.Json(snapshot, statusOptions);
});

app.MapGet("/api/ice", (HttpContext context) => Find(ReadBearerToken(context)) is null
    ? Results.Unauthorized()
    : Results.Ok(new { mode = "stun", iceServers = new object[] { new { urls = new[] { "stun:stun.cloudflare.com:3478", "stun:global.stun.twilio.com:3478" } } } }));

app.MapPost("/api/signals", async (HttpContext context) =>
{
    var token = ReadBearerToken(context);
    var request = await ReadJsonAsync<SignalRequest>(context);
    var service = Find(token);
    if (service is null || request is null) { return Results.Unauthorized(); }
    try { return Results.Ok(new { id = service.AddSignal(token!, request.Kind, request.Payload) }); }
    catch (UnauthorizedAccessException) { return Results.Unauthorized(); }
    catch (ArgumentException) { return Results.BadRequest(new { error = "invalid-signal" }); }
    catch (InvalidOperationException) { return Results.BadRequest(new { error = "invalid-state" }); }
});

app.MapGet("/api/signals", (HttpContext context, long? after) =>
{
    var token = ReadBearerToken(context);
    var service = Find(token);
    if (service is null) { return Results.Unauthorized(); }
    try { return Results.Ok(new { signals = service.ReadSignals(token!, Math.Max(0, after ?? 0)) }); }
    catch (UnauthorizedAccessException) { return Results.Unauthorized(); }
});

app.Run();

// As the local server reads them: a bearer token of 1 to 128 characters, and a JSON body of at
// most 70 KiB, where anything unreadable counts as missing.
static string? ReadBearerToken(HttpContext context)
{
    const string prefix = "Bearer ";
    var value = context.Request.Headers.Authorization.ToString();
    if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return null; }
    var token = value[prefix.Length..].Trim();
    return token.Length is > 0 and <= 128 ? token : null;
}

static async Task<T?> ReadJsonAsync<T>(HttpContext context)
{
    if (context.Request.ContentLength > 70 * 1024) { return default; }
    try { return await context.Request.ReadFromJsonAsync<T>(); }
    catch (JsonException) { return default; }
}

internal sealed record RespondRequest(bool Accept);
internal sealed record ClaimRequest(string Code, string? TechnicianLabel);
internal sealed record FailureRequest(string ErrorCode, string Message);
internal sealed record SignalRequest(string Kind, JsonElement Payload);
