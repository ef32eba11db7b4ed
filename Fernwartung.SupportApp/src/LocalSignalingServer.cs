/*
 * Hosts a small ASP.NET Core app that serves the support web page as static files and exposes a
 * JSON API for one remote-support session. StartAsync builds the host in a fixed order: a header
 * middleware, default and static files, the API routes, then an index.html fallback, and then it
 * starts listening. DisposeAsync stops and releases it. Each API handler takes a bearer token from
 * the Authorization header and passes it, with the parsed body, to the shared SessionService,
 * which decides validity and state changes. The handlers only turn its results and exceptions into
 * HTTP status codes.
 */
using System.Reflection;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using Fernwartung.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Fernwartung.SupportApp;

internal sealed class LocalSignalingServer : IAsyncDisposable
{
    /// <summary>
    /// Limit of 70 KiB (71,680 bytes), compared in ReadJsonAsync against the request's declared
    /// Content-Length.
    /// </summary>
    private const int MaximumRequestBytes = 70 * 1024;
    private readonly SessionService _sessions;
    private readonly int _port;
    private readonly bool _allowLan;
    /// <summary>
    /// When set, this origin is added to the Content-Security-Policy connect-src, so the page may
    /// also call it.
    /// </summary>
    private readonly string? _externalApiBaseUrl;
    /// <summary>
    /// Null until StartAsync assigns it, and set back to null by DisposeAsync.
    /// </summary>
    private WebApplication? _application;

    public LocalSignalingServer(
        SessionService sessions,
        int port,
        bool allowLan = false,
        string? externalApiBaseUrl = null)
    {
        _sessions = sessions;
        _port = port;
        _allowLan = allowLan;
        _externalApiBaseUrl = externalApiBaseUrl;
    }

    /// <summary>
    /// Always the loopback address, even when LAN binding is enabled.
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{_port}";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var options = new WebApplicationOptions
        {
            ApplicationName = typeof(LocalSignalingServer).Assembly.FullName!,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = PrepareWebRoot()
        };
        var builder = WebApplication.CreateBuilder(options);
        builder.Logging.ClearProviders();
        // With allowLan the server listens on all IPv4 interfaces; otherwise it listens on
        // loopback only.
        builder.WebHost.UseUrls(_allowLan ? $"http://0.0.0.0:{_port}" : BaseUrl);
        builder.Services.ConfigureHttpJsonOptions(json =>
        {
            // Response bodies from Results.Ok use camelCase, so SessionId in the status response
            // is sent as sessionId.
            json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            json.SerializerOptions.MaxDepth = 16;
        });

        var app = builder.Build();
        // Registered before the static files and the endpoints, so every response gets these
        // headers, including files and fallbacks. They are set before next() because headers can
        // no longer change once the response has started.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers.Append("Permissions-Policy", "camera=(), microphone=(), geolocation=()");
            var connectSources = string.IsNullOrWhiteSpace(_externalApiBaseUrl)
                ? "'self'"
                : "'self' " + _externalApiBaseUrl;
            context.Response.Headers.ContentSecurityPolicy =
                $"default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; media-src 'self' blob:; connect-src {connectSources}; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'";
            await next();
        });
        // Must come before UseStaticFiles so that a request for "/" is rewritten to index.html
        // before static files serve it.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = context => context.Context.Response.Headers.CacheControl = "no-store"
        });
        MapApi(app);
        // Any path not matched by a file or an API route returns index.html.
        app.MapFallbackToFile("index.html");
        // Held before starting, so DisposeAsync also releases an app whose start failed.
        _application = app;
        await app.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the installed wwwroot when it holds index.html, unless forceEmbedded is set;
    /// otherwise it extracts the embedded web resources and returns their folder.
    /// </summary>
    internal static string PrepareWebRoot(bool forceEmbedded = false)
    {
        var installed = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (!forceEmbedded && File.Exists(Path.Combine(installed, "index.html")))
        {
            return installed;
        }

        var assembly = typeof(LocalSignalingServer).Assembly;
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? "unknown";
        // The assembly version in the folder name gives each build its own extraction folder. A
        // rerun of the same version writes into the same folder again.
        var target = Path.Combine(Path.GetTempPath(), "welrira-fernsupport", "embedded-web-" + assemblyVersion);
        Directory.CreateDirectory(target);
        foreach (var resourceName in assembly
                     .GetManifestResourceNames()
                     .Where(name => name.StartsWith("Fernwartung.Web/", StringComparison.Ordinal)))
        {
            // Example: the resource "Fernwartung.Web/js/app.js" becomes "js\app.js" on Windows.
            var relative = resourceName["Fernwartung.Web/".Length..].Replace('/', Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(Path.Combine(target, relative));
            // Skips any name whose full path falls outside the target folder, for instance one
            // with ".." segments.
            if (!destination.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var resource = assembly.GetManifestResourceStream(resourceName)!;
            // File.Create truncates an existing file, so earlier extractions are overwritten.
            using var output = File.Create(destination);
            resource.CopyTo(output);
        }

        return target;
    }

    public async ValueTask DisposeAsync()
    {
        if (_application is null) { return; }
        // Stopping is given three seconds; a cancellation is swallowed so disposal still proceeds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await _application.StopAsync(timeout.Token); } catch (OperationCanceledException) { }
        await _application.DisposeAsync();
        _application = null;
    }

    private void MapApi(WebApplication app)
    {
        // The only route that needs no bearer token; it returns the technicianToken that the other
        // routes expect.
        app.MapPost("/api/session/claim", async (HttpContext context) =>
        {
            var request = await ReadJsonAsync<ClaimRequest>(context);
            if (request is null) { return Results.BadRequest(new { error = "invalid-request" }); }
            var result = _sessions.Claim(request.Code, request.TechnicianLabel);
            return result.Success
                ? Results.Ok(new { sessionId = result.SessionId, technicianToken = result.TechnicianToken, state = result.State?.ToString() })
                : Results.BadRequest(new { error = result.ErrorCode });
        });

        app.MapGet("/api/session/status", (HttpContext context) =>
        {
            var session = Authenticate(context);
            return session is null ? Results.Unauthorized() : Results.Ok(ToPublicStatus(session.Snapshot));
        });

        // A missing token and a transition refused by the service both give the same 400
        // "invalid-state".
        app.MapPost("/api/session/connecting", (HttpContext context) =>
        {
            var token = ReadBearerToken(context);
            return token is not null && _sessions.MarkConnecting(token)
                ? Results.NoContent()
                : Results.BadRequest(new { error = "invalid-state" });
        });

        app.MapPost("/api/session/active", (HttpContext context) =>
        {
            var token = ReadBearerToken(context);
            return token is not null && _sessions.MarkActive(token)
                ? Results.NoContent()
                : Results.BadRequest(new { error = "invalid-state" });
        });

        app.MapPost("/api/session/end", (HttpContext context) =>
        {
            var token = ReadBearerToken(context);
            return token is not null && _sessions.End(token)
                ? Results.NoContent()
                : Results.BadRequest(new { error = "invalid-state" });
        });

        // Needs both a valid token and a parseable body; if either is missing, or the service
        // refuses, the result is 400.
        app.MapPost("/api/session/fail", async (HttpContext context) =>
        {
            var token = ReadBearerToken(context);
            var request = await ReadJsonAsync<FailureRequest>(context);
            return token is not null && request is not null && _sessions.Fail(token, request.ErrorCode, request.Message)
                ? Results.NoContent()
                : Results.BadRequest(new { error = "invalid-state" });
        });

        // Returns a fixed list of public STUN servers, and only to an authenticated caller.
        app.MapGet("/api/ice", (HttpContext context) => Authenticate(context) is null
            ? Results.Unauthorized()
            : Results.Ok(new { mode = "stun", iceServers = new object[] { new { urls = new[] { "stun:stun.cloudflare.com:3478", "stun:global.stun.twilio.com:3478" } } } }));

        app.MapPost("/api/signals", async (HttpContext context) =>
        {
            var token = ReadBearerToken(context);
            var request = await ReadJsonAsync<SignalRequest>(context);
            if (token is null || request is null) { return Results.Unauthorized(); }
            // Maps exceptions from AddSignal: an unauthorized token gives 401, a bad kind or
            // payload gives "invalid-signal", and a wrong session state gives "invalid-state".
            try { return Results.Ok(new { id = _sessions.AddSignal(token, request.Kind, request.Payload) }); }
            catch (UnauthorizedAccessException) { return Results.Unauthorized(); }
            catch (ArgumentException) { return Results.BadRequest(new { error = "invalid-signal" }); }
            catch (InvalidOperationException) { return Results.BadRequest(new { error = "invalid-state" }); }
        });

        app.MapGet("/api/signals", (HttpContext context, long? after) =>
        {
            var token = ReadBearerToken(context);
            if (token is null) { return Results.Unauthorized(); }
            // A missing after reads from 0, and a negative value is clamped to 0.
            try { return Results.Ok(new { signals = _sessions.ReadSignals(token, Math.Max(0, after ?? 0)) }); }
            catch (UnauthorizedAccessException) { return Results.Unauthorized(); }
        });
    }

    /// <summary>
    /// Null when the header is missing or malformed, or when SessionService rejects the token.
    /// </summary>
    private AuthenticatedSession? Authenticate(HttpContext context)
    {
        var token = ReadBearerToken(context);
        return token is null ? null : _sessions.Authenticate(token);
    }

    private static string? ReadBearerToken(HttpContext context)
    {
        const string prefix = "Bearer ";
        var value = context.Request.Headers.Authorization.ToString();
        // The scheme check ignores case, so "bearer abc" is accepted.
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return null; }
        var token = value[prefix.Length..].Trim();
        // Only tokens of 1 to 128 characters after trimming are passed on; an empty or longer
        // token counts as absent.
        return token.Length is > 0 and <= 128 ? token : null;
    }

    private static async Task<T?> ReadJsonAsync<T>(HttpContext context)
    {
        // When the declared length is null, for example with chunked bodies, the comparison is
        // false and the body is read.
        if (context.Request.ContentLength > MaximumRequestBytes) { return default; }
        // Malformed JSON gives default, and so does a literal null body; other exceptions
        // propagate to the host.
        try { return await context.Request.ReadFromJsonAsync<T>(); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Builds an anonymous object that is serialized with the camelCase policy. The state enum is
    /// sent as its name.
    /// </summary>
    private static object ToPublicStatus(SessionSnapshot snapshot) => new
    {
        snapshot.SessionId,
        state = snapshot.State.ToString(),
        snapshot.CreatedAt,
        snapshot.ExpiresAt,
        snapshot.StartedAt,
        snapshot.EndedAt,
        snapshot.TechnicianLabel,
        errorCode = snapshot.ErrorCode,
        errorMessage = snapshot.ErrorMessage
    };

    private sealed record ClaimRequest(string Code, string? TechnicianLabel);
    private sealed record FailureRequest(string ErrorCode, string Message);
    /// <summary>
    /// Payload is kept as a raw JsonElement, so the signal content reaches the service without a
    /// fixed schema.
    /// </summary>
    private sealed record SignalRequest(string Kind, JsonElement Payload);
}
