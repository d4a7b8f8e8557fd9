using System.Text;

namespace RocksDbSharp;

/// <summary>Writes the files that replication state persists in.</summary>
public static class RaftPersistentState
{
    /// <summary>
    /// Replaces <paramref name="path"/> with <paramref name="contents"/> (UTF-8) so that a crash leaves either
    /// the old file or the new one whole: the text goes to a temporary file beside it, reaches the disk, and
    /// only then is moved over it.
    /// </summary>
    public static void AtomicWrite(string path, string contents)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(contents));
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
