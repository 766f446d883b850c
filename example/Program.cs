// The start: runs the main PC from a settings file, with the stand-ins of stubs/ for this PC's
// keyboard and mouse (typed lines on standard input), screen and clipboard.
//   dotnet run --project example -- example/settings.json
using System.Text.Json;
using System.Text.Json.Serialization;
using FentaRix.Core;
using FentaRix.Core.Platform;
using FentaRix.Stubs;

var settings = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
var config = JsonSerializer.Deserialize<KvmConfig>(File.ReadAllText(settings),
    new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;

var clipboard = new MemoryClipboard();
var input = new TypedInput(Console.In, clipboard);
var os = OperatingSystem.IsWindows() ? OsKind.Windows : OperatingSystem.IsMacOS() ? OsKind.Mac : OsKind.Linux;
using var server = new KvmServer(config, input, new StubScreen(1920, 1080), clipboard, new ThisMachine(os, false));

server.StatusChanged += () => Console.WriteLine($"[status] {server.Status}");
server.TransferProgress += p => Console.WriteLine($"[files] {p.FileCount} from {p.From}: {p.State} {p.Received}/{p.Total} {p.Message}");
server.ScreenFrame += (name, frame) => Console.WriteLine($"[screen view] {name}: {frame.Width}x{frame.Height}, pointer {frame.CursorX},{frame.CursorY}");
server.ScreenProblem += (name, problem) => Console.WriteLine($"[screen view] {name}: {problem}");
server.FindCursorRequested += () => Console.WriteLine("[find cursor] here");

server.Start();
await input.Ended;
