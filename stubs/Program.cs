// Stand-in for a helper computer's program. Usage:
//   Program --name NAME --password PASSWORD [--address HOST] [--port PORT] [--size WxH]
// Without --address it connects to the main PC that a discovery scan finds on the port.
// Then each typed line is `copy TEXT`, `copyfiles PATH...` or `capture on|off`.
using FentaRix.Core;
using FentaRix.Core.Protocol;
using FentaRix.Stubs;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
var name = options.GetValueOrDefault("name", "Helper");
var port = int.Parse(options.GetValueOrDefault("port", new KvmConfig().Port.ToString()));
var size = options.GetValueOrDefault("size", "1280x720").Split('x').Select(int.Parse).ToArray();

var host = options.GetValueOrDefault("address");
if (host is null)
{
    var found = await Discovery.ScanAsync(port, TimeSpan.FromSeconds(2), excludeName: name);
    var server = found.FirstOrDefault(c => c.Role == Role.Server);
    if (server is null) { Console.Error.WriteLine($"No main PC answered on port {port}"); return 1; }
    (host, port) = (server.Address, server.Port);
}

using var helper = new HelperComputer(name, size[0], size[1], ClipboardKinds.All, new MemoryClipboard(),
    Path.Combine(Path.GetTempPath(), "FentaRix", "Helper-" + name));
try { await helper.ConnectAsync(host, port, options.GetValueOrDefault("password", "")); }
catch (System.Security.Authentication.AuthenticationException ex) { Console.Error.WriteLine(ex.Message); return 1; }
Console.WriteLine($"[{name}] connected to {host}:{port}");

_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
        if (!helper.Handle(line.Trim())) Console.WriteLine($"[{name}] can't read '{line}'");
});
await helper.Finished;
return 0;
