/*
 * Runs SecureChannel over a real loopback TCP pair. Messages of several kinds must arrive
 * unchanged and in order in both directions, and keys derived from different passwords must fail
 * the handshake on both ends. Accept is started before Connect is awaited, because each side's
 * handshake waits on the other.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using FentaRix.Core.Protocol;

namespace FentaRix.Core.Tests;

public class SecureChannelTests
{
    /// <summary>A connected loopback pair: the main PC's stream and the helper's.</summary>
    private static async Task<(Stream Server, Stream Client)> PairAsync()
    {
        // Port 0 lets the system pick a free port, and the listener stops after the one accept it
        // needs.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (server.GetStream(), client.GetStream());
    }

    [Fact]
    public async Task Messages_round_trip_sealed()
    {
        var (serverStream, clientStream) = await PairAsync();
        var key = SecureChannel.DeriveKey("secret");
        var accepting = SecureChannel.AcceptAsync(serverStream, key, default);
        using var helper = await SecureChannel.ConnectAsync(clientStream, SecureChannel.DeriveKey("secret"), default);
        using var main = await accepting;

        var manifest = new FileManifest(Guid.NewGuid(), "Helper", [new FileEntry("a.txt", 3, false)]);
        await helper.SendAsync(new InfoMsg("Helper", 1280, 720, OsKind.Linux, true, ClipboardKinds.Text, "3.4.0"));
        await helper.SendAsync(new ClipboardDataMsg(null, null, manifest));
        // All three messages are sent before either side reads, so each receive below takes them
        // in the order they were sent.
        await main.SendAsync(new FileChunkMsg(manifest.TransferId, 0, 0, [1, 2, 3]));

        Assert.Equal(new InfoMsg("Helper", 1280, 720, OsKind.Linux, true, ClipboardKinds.Text, "3.4.0"), await main.ReceiveAsync());
        var data = Assert.IsType<ClipboardDataMsg>(await main.ReceiveAsync());
        Assert.Equal(manifest.TransferId, data.Files!.TransferId);
        Assert.Equal(manifest.Entries, data.Files.Entries);
        var chunk = Assert.IsType<FileChunkMsg>(await helper.ReceiveWithTimeoutAsync());
        Assert.Equal([1, 2, 3], chunk.Data);

        // Once the helper's stream closes, the main end's receive ends with null rather than
        // throwing.
        clientStream.Dispose();
        Assert.Null(await main.ReceiveWithTimeoutAsync());
    }

    [Fact]
    public async Task A_wrong_password_is_refused()
    {
        var (serverStream, clientStream) = await PairAsync();
        var accepting = SecureChannel.AcceptAsync(serverStream, SecureChannel.DeriveKey("secret"), default);
        var connecting = SecureChannel.ConnectAsync(clientStream, SecureChannel.DeriveKey("guess"), default);

        await Assert.ThrowsAsync<AuthenticationException>(() => accepting);
        // The main side refuses first. Disposing its stream ends the connection, and the helper's
        // pending handshake then fails with the same exception.
        serverStream.Dispose();
        await Assert.ThrowsAsync<AuthenticationException>(() => connecting);
    }
}
