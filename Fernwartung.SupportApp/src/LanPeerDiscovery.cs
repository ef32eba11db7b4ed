/*
 * Finds a peer on the local network by UDP broadcast and answers such searches for its own
 * address. A query carries a hash of the wanted address and a random nonce. An instance whose
 * SetAddress hash matches sends its service port back to the sender, and the querier completes the
 * request pending under that nonce. One receive loop, started in the constructor, serves both
 * roles until DisposeAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fernwartung.SupportApp;

internal sealed class LanPeerDiscovery : IAsyncDisposable
{
    private const string Protocol = "welrira-fernsupport-lan-v1";
    private readonly UdpClient _udp;
    private readonly int _servicePort;
    private readonly Task _receiveTask;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<Uri?>> _requests = new();
    private string _addressHash = string.Empty;
    public LanPeerDiscovery(int discoveryPort, int servicePort)
    {
        _servicePort = servicePort;
        _udp = new UdpClient();
        // ReuseAddress lets several processes on this machine bind the same discovery port.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
        _udp.EnableBroadcast = true;
        DiscoveryPort = discoveryPort;
        _receiveTask = ReceiveAsync();
    }
    public int DiscoveryPort { get; }
    public void SetAddress(string address) => _addressHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address)));
    public async Task<Uri?> ResolveAsync(string address, TimeSpan timeout)
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var completion = new TaskCompletionSource<Uri?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before sending, so a reply that arrives immediately still
        // finds it.
        _requests[nonce] = completion;
        try
        {
            var datagram = JsonSerializer.SerializeToUtf8Bytes(new Datagram(Protocol, "query", Hash(address), nonce, 0));
            await _udp.SendAsync(datagram, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
            using var timer = new CancellationTokenSource(timeout);
            // The first matching reply wins, and a timeout yields null. The finally block removes
            // the entry either way, so late replies find nothing.
            return await completion.Task.WaitAsync(timer.Token);
        }
        catch (OperationCanceledException) { return null; }
        finally { _requests.TryRemove(nonce, out _); }
    }
    private async Task ReceiveAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                var result = await _udp.ReceiveAsync(_shutdown.Token);
                var message = JsonSerializer.Deserialize<Datagram>(result.Buffer);
                if (message?.Protocol != Protocol) continue;
                if (message.Type == "query" && message.AddressHash == _addressHash)
                {
                    // `with` keeps the query's nonce, which lets the querier match this reply to
                    // its request.
                    var response = JsonSerializer.SerializeToUtf8Bytes(message with { Type = "response", Port = _servicePort });
                    await _udp.SendAsync(response, result.RemoteEndPoint);
                }
                else if (message.Type == "response" && message.Port is > 0 and <= 65535 && message.Nonce is not null && _requests.TryGetValue(message.Nonce, out var request))
                    request.TrySetResult(new Uri($"http://{result.RemoteEndPoint.Address}:{message.Port}"));
            }
            catch (OperationCanceledException) { break; }
            catch (JsonException) { } catch (SocketException) when (_shutdown.IsCancellationRequested) { break; }
            // Windows reports a querier that closed before our reply arrived as a reset on the next receive.
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset) { }
        }
    }
    private static string Hash(string address) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address)));
    public async ValueTask DisposeAsync()
    {
        // Disposing the socket ends the pending receive, so the loop can exit through its
        // cancellation or socket catches before it is awaited.
        _shutdown.Cancel(); _udp.Dispose();
        try { await _receiveTask; } catch (ObjectDisposedException) { }
        _shutdown.Dispose();
    }
    private sealed record Datagram(string Protocol, string Type, string AddressHash, string Nonce, int Port);
}
