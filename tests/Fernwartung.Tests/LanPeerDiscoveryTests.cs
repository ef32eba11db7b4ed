using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fernwartung.SupportApp;
using Xunit;

namespace Fernwartung.Tests;

/// <summary>Queries sent over loopback to a LanPeerDiscovery on a free port; nothing leaves this machine.</summary>
public sealed class LanPeerDiscoveryTests
{
    [Fact]
    public async Task Query_ForTheGivenAddressIsAnsweredWithTheServicePort()
    {
        var port = FreeUdpPort();
        await using var discovery = new LanPeerDiscovery(port, servicePort: 47831);
        discovery.SetAddress("123456789012");
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, port);

        await client.SendAsync(Query("987654321098", "nonce-1"), target);
        await client.SendAsync(Query("123456789012", "nonce-2"), target);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var answer = JsonDocument.Parse((await client.ReceiveAsync(timeout.Token)).Buffer).RootElement;
        Assert.Equal("response", answer.GetProperty("Type").GetString());
        Assert.Equal("nonce-2", answer.GetProperty("Nonce").GetString());
        Assert.Equal(47831, answer.GetProperty("Port").GetInt32());
        Assert.Equal(0, client.Available);
    }

    private static byte[] Query(string address, string nonce) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        Protocol = "welrira-fernsupport-lan-v1",
        Type = "query",
        AddressHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address))),
        Nonce = nonce,
        Port = 0
    });

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
