using FentaRix.Core.Protocol;

namespace FentaRix.Core.Clipboard;

/// <summary>
/// Builds a <see cref="FileManifest"/> from clipboard paths. Every entry is prefixed with the
/// source item's own name, so a collection of loose files stays a collection of files instead of
/// spilling into the drop root as an unlabelled pile.
/// </summary>
public static class FileManifestBuilder
{
    public static (FileManifest Manifest, IReadOnlyList<string> LocalPaths) Build(string sourceName, IEnumerable<string> roots)
    {
        var entries = new List<FileEntry>();
        var localPaths = new List<string>();

        static void Add(string relative, string local, long size, bool isDirectory, List<FileEntry> entries, List<string> localPaths)
        {
            entries.Add(new FileEntry(relative, size, isDirectory));
            localPaths.Add(local);
        }

        foreach (var raw in roots)
        {
            var path = raw.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(path);
            if (name.Length == 0) continue;
            try
            {
                if (File.Exists(path))
                {
                    Add(name, path, new FileInfo(path).Length, false, entries, localPaths);
                }
                else if (Directory.Exists(path))
                {
                    Add(name, path, 0, true, entries, localPaths);
                    var options = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.None
                    };
                    foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
                    {
                        var relative = name + "/" + Path.GetRelativePath(path, item.FullName)
                            .Replace('\\', '/');
                        if (item is FileInfo file)
                            Add(relative, file.FullName, file.Length, false, entries, localPaths);
                        else
                            Add(relative, item.FullName, 0, true, entries, localPaths);
                    }
                }
            }
            catch (Exception ex) { Log.Error($"Skipping {path}", ex); }
        }

        return (new FileManifest(Guid.NewGuid(), sourceName, entries), localPaths);
    }

    /// <summary>
    /// Resolves a manifest-relative path inside <paramref name="folder"/>, refusing anything
    /// that would land outside it (rooted paths, drive colons, <c>.</c>/<c>..</c> segments).
    /// A manifest is peer-supplied, so this is the receiver's only directory-traversal guard.
    /// </summary>
    public static string SafeLocalPath(string folder, string relative)
    {
        if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException($"Unsafe path '{relative}'");
        var segments = relative.Split('/');
        if (segments.Any(p => p is "" or "." or ".."))
            throw new InvalidDataException($"Unsafe path '{relative}'");
        var full = Path.GetFullPath(Path.Combine([folder, .. segments]));
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.Ordinal))
            throw new InvalidDataException($"Unsafe path '{relative}'");
        return full;
    }
}
