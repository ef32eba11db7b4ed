using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Fernwartung.Core;
using Fernwartung.SupportApp;
using Xunit;

namespace Fernwartung.Tests;

/// <summary>The server over real HTTP on a free loopback port, with a SessionService as MainWindow joins them.</summary>
public sealed class LocalSignalingServerTests : IAsyncLifetime
{
    private readonly SessionService _sessions = new();
    private readonly HttpClient _http = new();
    private LocalSignalingServer _server = null!;

    public async Task InitializeAsync()
    {
        _server = new LocalSignalingServer(_sessions, PageTests.FreeTcpPort());
        await _server.StartAsync(CancellationToken.None);
        _http.BaseAddress = new Uri(_server.BaseUrl);
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Session_ClaimStatusOfferAnswerAndEnd()
    {
        var handle = _sessions.CreateSession();
        var claimResponse = await _http.PostAsJsonAsync("/api/session/claim", new { code = handle.Code, technicianLabel = "Technik" });
        var claim = await claimResponse.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Claimed", claim.GetProperty("state").GetString());
        var technician = claim.GetProperty("technicianToken").GetString()!;

        var status = await SendAsync(HttpMethod.Get, "/api/session/status", technician);
        Assert.Equal("Claimed", (await status.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        Assert.True(_sessions.RespondToClaim(handle.CustomerToken, accept: true));

        var offer = await SendAsync(HttpMethod.Post, "/api/signals", handle.CustomerToken, new { kind = "offer", payload = new { type = "offer", sdp = "v=0" } });
        var offerId = (await offer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        var signals = await (await SendAsync(HttpMethod.Get, "/api/signals?after=0", technician)).Content.ReadFromJsonAsync<JsonElement>();
        var received = Assert.Single(signals.GetProperty("signals").EnumerateArray());
        Assert.Equal(offerId, received.GetProperty("sequence").GetInt64());
        Assert.Equal("v=0", received.GetProperty("payload").GetProperty("sdp").GetString());

        await SendAsync(HttpMethod.Post, "/api/signals", technician, new { kind = "answer", payload = new { type = "answer", sdp = "v=0" } });
        signals = await (await SendAsync(HttpMethod.Get, $"/api/signals?after={offerId}", handle.CustomerToken)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("answer", Assert.Single(signals.GetProperty("signals").EnumerateArray()).GetProperty("kind").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Post, "/api/session/end", technician)).StatusCode);
        Assert.Equal(SessionState.Ended, _sessions.CurrentSnapshot()!.State);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/session/end", technician)).StatusCode);
    }

    [Fact]
    public async Task Requests_WithoutAValidBearerTokenAreRefused()
    {
        var handle = _sessions.CreateSession();
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/session/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "/api/session/status", new string('a', 129))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "/api/ice", "a")).StatusCode);
        using var basic = new HttpRequestMessage(HttpMethod.Get, "/api/signals");
        basic.Headers.Authorization = new AuthenticationHeaderValue("Basic", handle.CustomerToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(basic)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/api/session/connecting", handle.CustomerToken)).StatusCode);

        var claim = await _http.PostAsync("/api/session/claim", new StringContent("{", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal("invalid-request", (await claim.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Pages_AreServedWithTheSecurityHeaders()
    {
        var response = await _http.GetAsync("/");
        Assert.Contains("technician.js", await response.Content.ReadAsStringAsync());
        Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("no-referrer", response.Headers.GetValues("Referrer-Policy").Single());
        Assert.True(response.Headers.CacheControl!.NoStore);
        Assert.Contains("script-src 'self'; style-src 'self'", response.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Contains("customer.js", await _http.GetStringAsync("/customer.html"));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string token, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request);
    }
}
