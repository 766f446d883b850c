using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaRix.Core;

/// <summary>
/// Local-network discovery. The Controller broadcasts a tiny query on the shared
/// port; every Client and child Controller answers with who it is, and the asker
/// turns the answers into a list of computers it can connect to.
/// </summary>
public static class Discovery
{
    private const string Query = "fentarix-where-are-you";
    private const string Reply = "fentarix-here";
    private const int Version = 2;

    private sealed record Packet(
        string Type,
        int Version,
        string? Name = null,
        Role Role = Role.Client,
        OsKind Os = OsKind.Unknown,
        bool IsLaptop = false,
        int Port = 0);
    // A shut-down machine answers nothing, so there is no count of nodes to prove or rely on:
    // the scan waits out this fixed window. Negligible next to connecting to a computer.
    /// <summary>Broadcasts a query and collects the answers for the given time.</summary>
    public static async Task<IReadOnlyList<DiscoveredComputer>> ScanAsync(int port, TimeSpan duration,
        string? excludeName = null, CancellationToken ct = default)
    {
        var found = new Dictionary<string, DiscoveredComputer>(StringComparer.OrdinalIgnoreCase);
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        IgnoreConnectionResets(udp);
        var query = JsonSerializer.SerializeToUtf8Bytes(new Packet(Query, Version));

        foreach (var target in BroadcastAddresses())
        {
            try { await udp.SendAsync(query, new IPEndPoint(target, port), ct); }
            catch (SocketException ex) { Log.Info($"Discovery broadcast to {target} failed: {ex.Message}"); }
        }
        if (!udp.Client.IsBound) return [];   // nothing could be sent, so there is nothing to wait for

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stop.CancelAfter(duration);
        try
        {
            while (true)
            {
                UdpReceiveResult result;
                try { result = await udp.ReceiveAsync(stop.Token); }
                // A stray ICMP "port unreachable" from an earlier send can surface here,
                // and must not end the scan.
                catch (SocketException) { continue; }

                var msg = Parse(result.Buffer);
                if (msg is null || msg.Type != Reply) continue;
                var machine = msg.Name;
                if (string.IsNullOrEmpty(machine)) continue;
                // excludeName filters out the local computer's own answer. Without this, a
                // Controller serving a hub can discover itself as a connectable target.
                if (excludeName is not null && string.Equals(machine, excludeName, StringComparison.OrdinalIgnoreCase))
                    continue;

                found[machine] = new DiscoveredComputer(
                    machine, msg.Role, msg.Os, msg.IsLaptop, result.RemoteEndPoint.Address.ToString(), msg.Port);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }

        return [.. found.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)];
    }

    private static void IgnoreConnectionResets(UdpClient udp)
    {
        // .NET follows the Microsoft recommendation and enables ConnectionReset by default
        // on Windows. A UDP discovery port can then receive a synthetic ICMP "port
        // unreachable" (SIO_UDP_CONNRESET) after one peer is not running this node type; the
        // next ReceiveAsync call throws SocketException and would end the whole scan. Opt out
        // per socket so an individual unreachable peer cannot hide the other computers.
        // Other platforms do not implement this Windows-only control code; they ignore ICMP
        // port errors by default after the connectionless client is bound.
        if (OperatingSystem.IsWindows())
        {
            udp.Client.IOControl(
                unchecked((int)0x9800000C), // IOC_IN | IOC_VENDOR | 12
                new byte[4],
                null);
        }
    }

    private static Packet? Parse(byte[] buffer)
    {
        try { return JsonSerializer.Deserialize<Packet>(buffer); }
        catch (JsonException) { return null; }
    }

    /// <summary>Every directed-broadcast and limited-broadcast address to query.</summary>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        var found = new HashSet<IPAddress> { IPAddress.Broadcast };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork
                    || unicast.IPv4Mask is null) continue;
                var address = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                found.Add(new IPAddress(address.Select((b, i) => (byte)(b | ~mask[i])).ToArray()));
            }
        }
        return found;
    }

    /// <summary>
    /// The answering side: every Client and child Controller runs one so the asking
    /// Controller can find it without anyone recalling an address.
    /// </summary>
    public sealed class Responder : IDisposable
    {
        private readonly UdpClient? _udp;
        private readonly CancellationTokenSource _cts = new();

        /// <param name="describe">Produces the answer for this node, sampled per query.</param>
        public Responder(int port, Func<DiscoveredComputer> describe)
        {
            try
            {
                // The port must be bound up-front so a scan can rely on it answering.
                _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                IgnoreConnectionResets(_udp);
                _udp.Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress,
                    true);
                _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                _ = RunAsync(describe);
            }
            catch (SocketException ex)
            {
                Log.Error($"Can't answer network scans on UDP port {port}", ex);
                _udp?.Dispose();
                _udp = null;
            }
        }

        private async Task RunAsync(Func<DiscoveredComputer> describe)
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var result = await _udp!.ReceiveAsync(_cts.Token);
                    var msg = Parse(result.Buffer);
                    if (msg is null || msg.Type != Query) continue;

                    var me = describe();
                    var answer = JsonSerializer.SerializeToUtf8Bytes(new Packet(
                        Reply, Version, me.Name, me.Role, me.Os, me.IsLaptop, me.Port));
                    await _udp.SendAsync(answer, result.RemoteEndPoint, _cts.Token);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _udp?.Dispose();
        }
    }
}
