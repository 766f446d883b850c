/*
 * Unit checks of the file-copy rules and shortcut numbering, with no network involved. They cover
 * how a manifest names entries and refuses unsafe paths, how FileReceiver accepts chunks, how far
 * FileSender runs ahead of acks, and how a stale file request is answered. HotkeyRuleTests checks
 * how Hotkeys.Resolve numbers computers. FileRuleTests works in its own temporary folder, which
 * Dispose removes.
 */
using FentaRix.Core.Clipboard;
using FentaRix.Core.Protocol;
using FentaRix.Stubs;

namespace FentaRix.Core.Tests;

public sealed class FileRuleTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fentarix-rules").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Creates a zero-filled file of the given size, making its folders first, and returns its full
    /// path.
    /// </summary>
    private string Write(string relative, int bytes)
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void The_manifest_names_every_entry_under_its_top_item_and_unsafe_paths_are_refused()
    {
        var loose = Write("loose.txt", 3);
        Write("top/sub/inner.txt", 5);
        // One loose file and one folder: entries are named relative to their top item with '/'
        // separators, and folders are entries too.
        var (manifest, local) = FileManifestBuilder.Build("Main", [loose, Path.Combine(_folder, "top")]);
        Assert.Equal(["loose.txt", "top", "top/sub", "top/sub/inner.txt"], manifest.Entries.Select(e => e.Path).Order());
        // 3 + 5 bytes: only files count toward the total.
        Assert.Equal(8, manifest.TotalBytes);
        // The local list runs parallel to manifest.Entries, so the same index maps an entry to its
        // path on this PC.
        Assert.Equal(Path.Combine(_folder, "top", "sub"), local[manifest.Entries.ToList().FindIndex(e => e.Path == "top/sub")]);

        Assert.Equal(Path.Combine(_folder, "a", "b"), FileManifestBuilder.SafeLocalPath(_folder, "a/b"));
        // Parent steps, a rooted path, a drive-relative path and an empty path are each refused.
        foreach (var unsafePath in new[] { "../x", "a/../../x", "/etc/passwd", "C:x", "" })
            Assert.Throws<InvalidDataException>(() => FileManifestBuilder.SafeLocalPath(_folder, unsafePath));
    }

    [Fact]
    public void The_receiver_refuses_chunks_out_of_order_or_for_unknown_entries_and_creates_empty_files()
    {
        var manifest = new FileManifest(Guid.NewGuid(), "Helper",
            [new("dir", 0, true), new("dir/a.bin", 4, false), new("empty.txt", 0, false)]);
        var receiver = new FileReceiver(manifest, _folder);
        // Entry 0 is a folder, entry 3 is past the end, and offset 2 before offset 0 is out of
        // order, so each is refused.
        Assert.Throws<InvalidDataException>(() => receiver.Write(new FileChunkMsg(manifest.TransferId, 0, 0, [1])));
        Assert.Throws<InvalidDataException>(() => receiver.Write(new FileChunkMsg(manifest.TransferId, 3, 0, [1])));
        Assert.Throws<InvalidDataException>(() => receiver.Write(new FileChunkMsg(manifest.TransferId, 1, 2, [1])));
        receiver.Write(new FileChunkMsg(manifest.TransferId, 1, 0, [1, 2]));
        receiver.Write(new FileChunkMsg(manifest.TransferId, 1, 2, [3, 4]));

        // Complete returns only the top items and creates the empty file even though no chunk
        // named it.
        var top = receiver.Complete();
        Assert.Equal(["dir", "empty.txt"], top.Select(Path.GetFileName));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(Path.Combine(top[0], "a.bin")));
        Assert.Equal(0, new FileInfo(top[1]).Length);
    }

    [Fact]
    public async Task The_sender_stops_at_its_window_until_an_ack_arrives()
    {
        // 80 chunks, of which the sender passes 65 messages to the callback before it needs an
        // ack.
        var path = Write("big.bin", 80 * FileSender.ChunkSize);
        var manifest = new FileManifest(Guid.NewGuid(), "Main", [new("big.bin", new FileInfo(path).Length, false)]);
        var sent = new List<Message>();
        var sender = new FileSender(manifest.TransferId, manifest, [path], m => { lock (sent) sent.Add(m); return Task.CompletedTask; });
        var running = sender.RunAsync();

        // Wait for the window to fill however busy the machine is, then make sure it stops there.
        await Rig.Until(() => { lock (sent) return sent.Count >= 65; }, 10000);
        // The extra delay would reveal any message sent past the window.
        await Task.Delay(300);
        lock (sent) Assert.Equal(65, sent.Count);
        // Acking every byte releases the rest: 80 chunks plus FileDoneMsg make 81 messages.
        sender.OnAck(80L * FileSender.ChunkSize);
        await running;
        Assert.Equal(81, sent.Count);
        Assert.IsType<FileDoneMsg>(sent[^1]);
    }

    [Fact]
    public async Task A_request_for_files_no_longer_on_the_clipboard_is_cancelled()
    {
        var transfers = new FileTransfers(new ClipboardSync(new MemoryClipboard(), "Main", () => ClipboardKinds.All), _folder);
        var answer = new TaskCompletionSource<Message>();
        // Both ids are new, so they match nothing on the clipboard and the request is answered
        // with FileCancelMsg.
        transfers.StartSending(new FileSendMsg(Guid.NewGuid(), Guid.NewGuid()), m => { answer.TrySetResult(m); return Task.CompletedTask; });
        Assert.IsType<FileCancelMsg>(await answer.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}

public class HotkeyRuleTests
{
    [Fact]
    public void Remembered_shortcuts_stay_the_rest_follow_the_layout_and_opted_out_computers_get_none()
    {
        // FullLayout puts this computer first, at (0, 0), ahead of the configured cells.
        var config = new KvmConfig { ComputerName = "Main", Layout = [new("B", 1, 0), new("A", 0, 1)] };
        Assert.Equal(new ScreenCell("Main", 0, 0), config.FullLayout()[0]);

        // Helper keeps its remembered 1, and Opted's -1 gives it no number. The rest follow the
        // layout in row-then-column order: Main, then A at (0,1), then B at (1,0), then Z, which
        // has no cell.
        var shortcuts = Hotkeys.Resolve("Main", config.FullLayout(), [new("Helper", 1), new("Opted", -1)], ["Z", "Opted"]);
        Assert.Equal(new Dictionary<int, string> { [1] = "Helper", [2] = "Main", [3] = "A", [4] = "B", [5] = "Z" }, shortcuts);
    }
}
