using FentaRix.Core.Protocol;

namespace FentaRix.Core.Clipboard;

/// <summary>
/// Writes the files named in a <see cref="FileManifest"/> under a folder of its
/// own.
///
/// Every path is checked against that folder. An entry whose name would put a
/// file elsewhere on the disk is rejected, and the whole transfer is cancelled.
/// </summary>
public sealed class FileReceiver
{
    private const int AckEvery = 8;
    private readonly FileManifest _manifest;
    private readonly string[] _paths;
    private FileStream? _stream;
    private int _chunks;
    private int _streamEntry = -1;

    public FileReceiver(FileManifest manifest, string stagingRoot)
    {
        _manifest = manifest;
        var name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{manifest.TransferId.ToString("N")[..8]}";
        Folder = Path.Combine(stagingRoot, name);
        _paths = manifest.Entries
            .Select(e => FileManifestBuilder.SafeLocalPath(Folder, e.Path))
            .ToArray();

        // A folder with nothing in it still has to be created.
        Directory.CreateDirectory(Folder);
        for (var i = 0; i < _paths.Length; i++)
            if (manifest.Entries[i].IsDirectory) Directory.CreateDirectory(_paths[i]);
    }

    /// <summary>The staging folder the files are being written into.</summary>
    public string Folder { get; }

    /// <summary>Bytes written so far, across every file.</summary>
    public long Received { get; private set; }

    /// <summary>
    /// Write one chunk. Returns <c>true</c> every <see cref="AckEvery"/> chunks,
    /// which is when the sender is told what has arrived.
    /// </summary>
    public bool Write(FileChunkMsg chunk)
    {
        if (chunk.Entry < 0 || chunk.Entry >= _paths.Length || _manifest.Entries[chunk.Entry].IsDirectory)
            throw new InvalidDataException("Chunk for an unknown file");

        if (chunk.Entry != _streamEntry)
        {
            _stream?.Dispose();
            var path = _paths[chunk.Entry];
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, FileSender.ChunkSize);
            _streamEntry = chunk.Entry;
        }

        if (chunk.Offset != _stream!.Position)
            throw new InvalidDataException("File data arrived out of order");

        _stream.Write(chunk.Data);
        Received += chunk.Data.Length;
        return ++_chunks % AckEvery == 0;
    }

    /// <summary>Close everything and hand back the top level paths, in clipboard order.</summary>
    public IReadOnlyList<string> Complete()
    {
        _stream?.Dispose();
        _stream = null;

        // A file of zero bytes never produced a chunk, so its name has to be
        // created here.
        for (var i = 0; i < _paths.Length; i++)
            if (!_manifest.Entries[i].IsDirectory && !File.Exists(_paths[i]))
                File.Create(_paths[i]).Dispose();

        var top = new List<string>();
        foreach (var (entry, i) in _manifest.Entries.Select((e, i) => (e, i)))
            if (!entry.Path.Contains('/'))
                top.Add(_paths[i]);

        return top;
    }

    /// <summary>Stop and delete what has been written, so an unfinished file is not left behind.</summary>
    public void Abort()
    {
        _stream?.Dispose();
        _stream = null;
        try { Directory.Delete(Folder, recursive: true); } catch { }
    }
}
