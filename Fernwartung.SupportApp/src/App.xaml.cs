/*
 * Client for the central relay server over HTTPS. It creates a session, then sends an answer, an
 * end or a failure for it and polls its status, each of these calls carrying a bearer token. All
 * calls share one HttpClient with a 15-second timeout. Every response passes through
 * EnsureSuccessAsync, which turns a non-success status into an HttpRequestException carrying the
 * server's error code.
 */
using System.Windows;
using System.Text.Json;
using System.Net.Http.Json;
using Fernwartung.Core;

namespace Fernwartung.SupportApp;

public partial class App : Application { }

internal sealed class CentralServerClient : IDisposable
{
    private readonly HttpClient _http;
    public CentralServerClient(Uri baseUri)
    {
        // Any base address that is not HTTPS is rejected before the client exists, so no request
        // from this class goes over plain HTTP.
        if (baseUri.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("Die öffentliche Vermittlung benötigt HTTPS.", nameof(baseUri));
        // Every request path begins with '/', so it resolves against the host root, and any path
        // segment in the base address never reaches the server.
        BaseUri = new Uri(baseUri.ToString().TrimEnd('/'));
        _http = new HttpClient { BaseAddress = BaseUri, Timeout = TimeSpan.FromSeconds(15) };
    }
    public Uri BaseUri { get; }
    public async Task<SessionHandle> CreateSessionAsync(CancellationToken cancellationToken)
    {
        using var response = await PostWithTransientRetryAsync("/api/session/create", new { }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var value = await response.Content.ReadFromJsonAsync<CreateResponse>(cancellationToken) ?? throw new InvalidOperationException("Ungültige Serverantwort.");
        // ExpiresIn is read as seconds and added to this machine's UTC clock at the moment the
        // reply is read.
        return new SessionHandle(value.SessionId, value.Code, value.CustomerToken, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddSeconds(value.ExpiresIn));
    }
    private async Task<HttpResponseMessage> PostWithTransientRetryAsync(string path, object body, CancellationToken cancellationToken)
    {
        // There are at most three attempts. After a transport failure on attempt 1 it waits 1 s,
        // after attempt 2 it waits 2 s, and a failure on attempt 3 propagates. An HTTP error
        // status throws nothing here, so it is returned and never retried.
        for (var attempt = 1; ; attempt++)
        {
            try { return await _http.PostAsJsonAsync(path, body, cancellationToken); }
            catch (HttpRequestException) when (attempt < 3 && !cancellationToken.IsCancellationRequested)
            { await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken); }
        }
    }
    public Task RespondAsync(string token, bool accept, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, "/api/session/respond", token, new { accept }, cancellationToken);
    public Task EndAsync(string token, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, "/api/session/end", token, new { }, cancellationToken);
    public Task FailAsync(string token, string errorCode, string message, CancellationToken cancellationToken) => SendAsync(HttpMethod.Post, "/api/session/fail", token, new { errorCode, message }, cancellationToken);
    public async Task<SessionSnapshot> StatusAsync(string token, CancellationToken cancellationToken)
    {
        using var request = Authorized(HttpMethod.Get, "/api/session/status", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SessionSnapshot>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }.WithStringEnums(), cancellationToken) ?? throw new InvalidOperationException("Ungültige Serverantwort.");
    }
    private async Task SendAsync(HttpMethod method, string path, string token, object body, CancellationToken cancellationToken)
    {
        using var request = Authorized(method, path, token);
        request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
    /// <summary>
    /// The token is set on each request, not on the shared client's default headers, so calls with
    /// different tokens stay independent.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, string path, string token)
        => new(method, path) { Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) } };
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        // For example, a 503 with a non-JSON body leaves code null and throws "server-http-503",
        // while a JSON body uses its Error field.
        string? code = null; try { code = (await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken))?.Error; } catch (JsonException) { }
        throw new HttpRequestException(code ?? $"server-http-{(int)response.StatusCode}");
    }
    public void Dispose() => _http.Dispose();
    private sealed record CreateResponse(Guid SessionId, string Code, string CustomerToken, int ExpiresIn);
    private sealed record ErrorResponse(string Error);
}

/// <summary>
/// Adds the converter to the given options and returns the same instance, which StatusAsync builds
/// fresh on every call.
/// </summary>
internal static class JsonOptionsExtensions { public static JsonSerializerOptions WithStringEnums(this JsonSerializerOptions options) { options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()); return options; } }
