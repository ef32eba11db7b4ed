using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Fernwartung.Core;
using Fernwartung.SupportApp;
using Microsoft.Playwright;
using Xunit;

namespace Fernwartung.Tests;

/// <summary>
/// Both pages in Debian's headless Chromium against LocalSignalingServer, joined with a
/// SessionService as MainWindow joins them. The test does the host windows' part.
/// </summary>
public sealed class PageTests : IAsyncLifetime
{
    // Stands in for window.chrome.webview: records what the page posts and lets the test dispatch
    // what the host sends, including JPEG frames drawn in the page.
    private const string HostStandIn = """
        (() => {
          const listeners = {};
          window.posted = [];
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: message => window.posted.push(message),
            addEventListener: (type, listener) => (listeners[type] = listeners[type] || []).push(listener),
            releaseBuffer: () => {}
          };
          window.hostSends = (type, event) => (listeners[type] || []).forEach(listener => listener(event));
          window.hostSendsFrame = async shared => {
            const canvas = document.createElement('canvas');
            canvas.width = 320;
            canvas.height = 180;
            const context = canvas.getContext('2d');
            context.fillStyle = 'hsl(' + (Date.now() % 360) + ', 80%, 50%)';
            context.fillRect(0, 0, 320, 180);
            const buffer = await (await new Promise(resolve => canvas.toBlob(resolve, 'image/jpeg'))).arrayBuffer();
            if (shared) {
              window.hostSends('sharedbufferreceived', { getBuffer: () => buffer, additionalData: { type: 'screen-frame-binary', width: 320, height: 180, captureMilliseconds: 1 } });
            } else {
              const jpegBase64 = btoa(String.fromCharCode(...new Uint8Array(buffer)));
              window.hostSends('message', { data: { type: 'screen-frame', jpegBase64, width: 320, height: 180, captureMilliseconds: 1 } });
            }
          };
        })();
        """;

    private readonly SessionService _sessions = new();
    private readonly List<SessionState> _states = [];
    private LocalSignalingServer _server = null!;
    private IPlaywright _playwright = null!;
    private IBrowser _browser = null!;

    public async Task InitializeAsync()
    {
        _sessions.StateChanged += (_, snapshot) => { lock (_states) { _states.Add(snapshot.State); } };
        _server = new LocalSignalingServer(_sessions, FreeTcpPort());
        await _server.StartAsync(CancellationToken.None);
        _playwright = await Playwright.CreateAsync();
        _browser = await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Args =
            [
                "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync",
                // Host candidates as plain addresses of this machine (no mDNS multicast), and no name look-ups
                // off it: the pages connect to each other without leaving the machine.
                "--disable-features=WebRtcHideLocalIpsWithMdns",
                "--host-resolver-rules=MAP * ~NOTFOUND, EXCLUDE 127.0.0.1"
            ]
        });
    }

    public async Task DisposeAsync()
    {
        await _browser.DisposeAsync();
        _playwright.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task WholeSession_ClaimConsentPictureControlAndEnd()
    {
        var (customer, technician) = await ConnectAsync();

        await technician.ClickAsync("#remote");
        await technician.Keyboard.PressAsync("KeyA");
        await technician.Mouse.WheelAsync(0, 100);
        await technician.SelectOptionAsync("#display", @"\\.\DISPLAY2");
        await WaitUntilAsync(customer, "window.posted.some(message => message.type === 'control' && message.payload.type === 'display-select' && message.payload.displayId.endsWith('DISPLAY2'))");
        var commands = await ControlCommandsAsync(customer);
        Assert.Contains(commands, command => command is MouseMoveCommand { X: > 0.4 and < 0.6, Y: > 0.4 and < 0.6 });
        Assert.Contains(new MouseButtonCommand("left", true), commands);
        Assert.Contains(new MouseButtonCommand("left", false), commands);
        Assert.Contains(new KeyCommand("KeyA", true, false), commands);
        Assert.Contains(new KeyCommand("KeyA", false, false), commands);
        Assert.Contains(new MouseWheelCommand(120), commands);

        await technician.ClickAsync("#end");
        await WaitUntilAsync(() => _sessions.CurrentSnapshot()!.State == SessionState.Ended);
        lock (_states)
        {
            Assert.Equal([SessionState.Created, SessionState.Claimed, SessionState.Accepted, SessionState.Connecting,
                SessionState.Active, SessionState.Ended], _states);
        }
    }

    [Fact]
    public async Task Clipboard_TravelsBothWays()
    {
        var (customer, technician) = await ConnectAsync();

        await customer.EvaluateAsync("window.customerSession.sendClipboardText('Grüße vom Kunden')");
        await WaitUntilAsync(technician, "window.posted.some(message => message.type === 'clipboard-write' && message.text === 'Grüße vom Kunden')");
        await technician.EvaluateAsync("window.technicianSession.syncLocalClipboard('Grüße vom Techniker')");
        await WaitUntilAsync(customer, "window.posted.some(message => message.type === 'clipboard-write' && message.text === 'Grüße vom Techniker')");

        // An image larger than one data channel message arrives whole.
        await technician.EvaluateAsync("window.technicianSession.syncLocalClipboardImage('QUJD'.repeat(40000))");
        await WaitUntilAsync(customer, "window.posted.some(message => message.type === 'clipboard-image-write' && message.base64 === 'QUJD'.repeat(40000))");
        await technician.ClickAsync("#clipboard");
        await WaitUntilAsync(customer, "window.posted.some(message => message.type === 'clipboard-read-request')");
    }

    [Fact]
    public async Task Claim_WithAWrongCodeShowsItsError()
    {
        var handle = _sessions.CreateSession();
        var wrong = handle.Code[..11] + (handle.Code[11] == '0' ? '1' : '0');
        var technician = await OpenTechnicianPageAsync(wrong);
        await Assertions.Expect(technician.Locator("#status")).ToHaveTextAsync("Die Adresse ist ungültig.");
        Assert.Equal(SessionState.Created, _sessions.CurrentSnapshot()!.State);
    }

    [Fact]
    public async Task Rejection_ShowsOnTheTechnicianPage()
    {
        var handle = _sessions.CreateSession();
        var technician = await OpenTechnicianPageAsync(handle.Code);
        await Assertions.Expect(technician.Locator("#status")).ToContainTextAsync("Zustimmung");
        Assert.True(_sessions.RespondToClaim(handle.CustomerToken, accept: false));
        await Assertions.Expect(technician.Locator("#status")).ToHaveTextAsync("Der Kunde hat die Anfrage abgelehnt.");
    }

    [Fact]
    public async Task ConnectionFailure_IsReportedToServerAndHost()
    {
        var handle = _sessions.CreateSession();
        var customer = await OpenCustomerPageAsync(handle);
        // Without consent the server refuses the connecting step, so the page cannot connect.
        await customer.EvaluateAsync("window.customerSession.acceptNativeCapture()");
        await WaitUntilAsync(customer, "window.posted.some(message => message.type === 'connection-error')");
        Assert.Equal(SessionState.Failed, _sessions.CurrentSnapshot()!.State);
        Assert.Equal("connection-failed", _sessions.CurrentSnapshot()!.ErrorCode);
    }

    /// <summary>Claim, consent as the Zulassen button gives it, frames, until the picture shows and the session is active.</summary>
    private async Task<(IPage Customer, IPage Technician)> ConnectAsync()
    {
        var handle = _sessions.CreateSession();
        var customer = await OpenCustomerPageAsync(handle);
        var technician = await OpenTechnicianPageAsync(handle.Code);
        await Assertions.Expect(technician.Locator("#status")).ToContainTextAsync("Zustimmung");

        Assert.True(_sessions.RespondToClaim(handle.CustomerToken, accept: true));
        await customer.EvaluateAsync("window.customerSession.acceptNativeCapture()");
        await WaitUntilAsync(customer, "window.posted.some(message => message.type === 'capture-ready')");
        await customer.EvaluateAsync("hostSendsFrame(false)");
        await customer.EvaluateAsync("setInterval(() => hostSendsFrame(true), 100)");

        await WaitUntilAsync(technician, "document.getElementById('remote').videoWidth === 320");
        await WaitUntilAsync(() => _sessions.CurrentSnapshot()!.State == SessionState.Active);
        await Assertions.Expect(technician.Locator("#display option")).ToHaveCountAsync(2);
        return (customer, technician);
    }

    private async Task<IPage> OpenCustomerPageAsync(SessionHandle handle)
    {
        var page = await _browser.NewPageAsync();
        await page.AddInitScriptAsync(HostStandIn);
        await page.GotoAsync(_server.BaseUrl + "/customer.html");
        var displays = new[]
        {
            new { id = @"\\.\DISPLAY1", name = "Bildschirm 1 (Primär)", width = 320, height = 180, isPrimary = true },
            new { id = @"\\.\DISPLAY2", name = "Bildschirm 2", width = 320, height = 180, isPrimary = false }
        };
        await page.EvaluateAsync("message => hostSends('message', { data: message })", new
        {
            type = "initialize", sessionId = handle.SessionId, customerToken = handle.CustomerToken,
            policyServerUrl = "", displays, selectedDisplayId = displays[0].id
        });
        return page;
    }

    private async Task<IPage> OpenTechnicianPageAsync(string code)
    {
        var page = await _browser.NewPageAsync();
        await page.AddInitScriptAsync(HostStandIn);
        await page.GotoAsync(_server.BaseUrl + "/?code=" + Uri.EscapeDataString(code));
        return page;
    }

    /// <summary>Each control payload that the customer page posted, as MainWindow parses it.</summary>
    private static async Task<List<ControlCommand>> ControlCommandsAsync(IPage customer)
    {
        var payloads = await customer.EvaluateAsync<string[]>(
            "window.posted.filter(message => message.type === 'control' && message.payload.type !== 'display-select').map(message => JSON.stringify(message.payload))");
        return payloads.Select(payload =>
        {
            Assert.True(ControlProtocol.TryParse(payload, out var command), payload);
            return command!;
        }).ToList();
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var attempt = 0; !condition(); attempt++)
        {
            Assert.True(attempt < 300, "Bedingung nicht erreicht.");
            await Task.Delay(100);
        }
    }

    /// <summary>Polls an expression in the page; WaitForFunction would need eval, which the CSP forbids.</summary>
    private static async Task WaitUntilAsync(IPage page, string expression)
    {
        for (var attempt = 0; !await page.EvaluateAsync<bool>(expression); attempt++)
        {
            Assert.True(attempt < 300, expression);
            await Task.Delay(100);
        }
    }

    internal static int FreeTcpPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
