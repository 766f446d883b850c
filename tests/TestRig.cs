/*
 * Rig starts a real KvmServer on loopback with a StubScreen, a MemoryClipboard and a TypedInput
 * that reads no lines. It connects HelperComputer instances, or bare SecureChannels, as helpers
 * and disposes them together with the server. Inbox records what a helper receives. Until polls a
 * condition, and every asynchronous wait in the tests goes through it.
 */
using System.Net;
using System.Net.Sockets;
using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;
using FentaRix.Stubs;

namespace FentaRix.Core.Tests;

/// <summary>A real KvmServer on a free loopback port, joined to the stand-ins as the example joins them.</summary>
public sealed class Rig : IDisposable
{
    public readonly KvmConfig Config;
    public readonly StubScreen Screen = new(1920, 1080);
    public readonly MemoryClipboard Clipboard = new();
    public readonly KvmServer Server;
    public readonly string Folder = Directory.CreateTempSubdirectory("fentarix-test").FullName;
    private readonly List<IDisposable> _helpers = [];

    public Rig(Action<KvmConfig>? configure = null, ThisMachine? me = null)
    {
        // Binds port 0 to get a free port, then releases it for the server to use.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Config = new KvmConfig
        {
            ComputerName = "Main", Password = "pw", Port = ((IPEndPoint)free.LocalEndpoint).Port,
            Layout = [new("Main", 0, 0), new("Helper", 0, 1)],
        };
        free.Stop();
        // Runs after the defaults, so a test can change any setting before the server starts.
        configure?.Invoke(Config);
        // TextReader.Null yields no lines, so the only input is what tests call on Server.
        Server = new KvmServer(Config, new TypedInput(TextReader.Null, Clipboard), Screen, Clipboard, me,
            Path.Combine(Folder, "main"));
        Server.Start();
    }

    /// <summary>Connects the helper stand-in and waits until the main PC has answered it.</summary>
    public async Task<(HelperComputer Helper, Inbox Inbox)> HelperAsync(
        ClipboardKinds accepts = ClipboardKinds.All, string password = "pw")
    {
        var helper = new HelperComputer("Helper", 1280, 720, accepts, new MemoryClipboard(), Path.Combine(Folder, "helper"));
        _helpers.Add(helper);
        var inbox = new Inbox();
        // Subscribed before connecting, so the first message can't be missed.
        helper.Received += inbox.Add;
        await helper.ConnectAsync("127.0.0.1", Config.Port, password);
        // The ServerInfoMsg shows the handshake finished and the server has taken the helper.
        await inbox.Get<ServerInfoMsg>();
        return (helper, inbox);
    }

    /// <summary>A bare helper end that introduces itself and then does nothing at all.</summary>
    public async Task<SecureChannel> SilentHelperAsync(string version)
    {
        var tcp = new TcpClient();
        // Kept so that Dispose closes the socket.
        _helpers.Add(tcp);
        await tcp.ConnectAsync(IPAddress.Loopback, Config.Port);
        var channel = await SecureChannel.ConnectAsync(tcp.GetStream(), SecureChannel.DeriveKey("pw"), default);
        await channel.SendAsync(new InfoMsg("Helper", 1280, 720, OsKind.Linux, false, ClipboardKinds.All, version));
        // Waits until the server lists the helper, so tests can cross at once.
        await Until(() => Server.ConnectedComputers.Count == 1);
        return channel;
    }

    /// <summary>The pointer goes from here to the helper at its edge, and back by its far edge.</summary>
    public void CrossToHelper() => Assert.True(Server.OnMouseMove(1919, 540));
    /// <summary>
    /// 960 - 2000 is a delta of -2000 from the main centre, more than the helper's 1280 width, so
    /// the pointer leaves the helper by its left edge.
    /// </summary>
    public void CrossBack() => Server.OnMouseMove(960 - 2000, 540);

    public static async Task Until(Func<bool> condition, int ms = 5000)
    {
        // Checks before each 20 ms wait and fails once the counted waits exceed ms. Time spent
        // inside the condition isn't counted.
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > ms) Assert.Fail("Timed out");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        Server.Dispose();
        _helpers.ForEach(h => h.Dispose());
        // Deletion errors are ignored so that a file still held open doesn't fail the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>Every message a helper got, in order.</summary>
public sealed class Inbox
{
    private readonly List<Message> _all = [];

    public void Add(Message message) { lock (_all) _all.Add(message); }

    /// <summary>
    /// Returns a copy taken under the lock, so it can be read while Add runs on another thread.
    /// </summary>
    public T[] All<T>() { lock (_all) return [.. _all.OfType<T>()]; }

    public async Task<T> Get<T>(Func<T, bool>? match = null)
    {
        T? found = default;
        // Polls until a message of type T matches the filter, or until any message of that type
        // arrives when no filter is given.
        await Rig.Until(() => (found = All<T>().FirstOrDefault(m => match?.Invoke(m) ?? true)) is not null);
        return found!;
    }
}
