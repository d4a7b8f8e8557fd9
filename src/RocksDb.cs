using System.Runtime.InteropServices;
using System.Text;

namespace RocksDbSharp;

/// <summary>
/// A RocksDB database, through the engine's C API (librocksdb). Only what the replication code uses:
/// open, put, the latest sequence number and close.
/// </summary>
public sealed class RocksDb : IDisposable
{
    private const string Lib = "rocksdb";

    private IntPtr _db;
    private readonly IntPtr _writeOptions = rocksdb_writeoptions_create();

    private RocksDb(IntPtr db) => _db = db;

    /// <summary>Opens the database in <paramref name="path"/>, creating it when missing.</summary>
    public static RocksDb Open(string path)
    {
        var options = rocksdb_options_create();
        rocksdb_options_set_create_if_missing(options, 1);
        var db = rocksdb_open(options, path, out var error);
        // The database keeps its own copy of the options, so they are freed whether or not it opened.
        rocksdb_options_destroy(options);
        if (error != IntPtr.Zero) ThrowError(error);
        return new RocksDb(db);
    }

    /// <summary>Writes <paramref name="value"/> under <paramref name="key"/>, both as UTF-8. Each put
    /// advances the latest sequence number by one.</summary>
    public void Put(string key, string value)
    {
        var k = Encoding.UTF8.GetBytes(key);
        var v = Encoding.UTF8.GetBytes(value);
        rocksdb_put(_db, _writeOptions, k, (UIntPtr) k.Length, v, (UIntPtr) v.Length, out var error);
        if (error != IntPtr.Zero) ThrowError(error);
    }

    /// <summary>The sequence number of the last write; 0 for an empty database.</summary>
    public ulong GetLatestSequenceNumber()
    {
        // A node may still read its database after the caller closed it for a rebuild, before it is
        // detached: that throws rather than handing the engine a closed handle.
        ObjectDisposedException.ThrowIf(_db == IntPtr.Zero, this);
        return rocksdb_get_latest_sequence_number(_db);
    }

    /// <summary>Closes the database and frees what <see cref="Open"/> created.</summary>
    public void Dispose()
    {
        if (_db == IntPtr.Zero) return;
        rocksdb_close(_db);
        _db = IntPtr.Zero;
        rocksdb_writeoptions_destroy(_writeOptions);
    }

    // The C API hands errors back as a malloc'd string that the caller frees.
    private static void ThrowError(IntPtr error)
    {
        var message = Marshal.PtrToStringUTF8(error);
        rocksdb_free(error);
        throw new IOException(message);
    }

    [DllImport(Lib)] private static extern IntPtr rocksdb_options_create();
    [DllImport(Lib)] private static extern void rocksdb_options_destroy(IntPtr options);
    [DllImport(Lib)] private static extern void rocksdb_options_set_create_if_missing(IntPtr options, byte value);
    [DllImport(Lib)] private static extern IntPtr rocksdb_writeoptions_create();
    [DllImport(Lib)] private static extern void rocksdb_writeoptions_destroy(IntPtr options);

    [DllImport(Lib)]
    private static extern IntPtr rocksdb_open(
        IntPtr options, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out IntPtr errptr);

    [DllImport(Lib)] private static extern void rocksdb_close(IntPtr db);

    [DllImport(Lib)]
    private static extern void rocksdb_put(
        IntPtr db, IntPtr options, byte[] key, UIntPtr keylen, byte[] val, UIntPtr vallen, out IntPtr errptr);

    [DllImport(Lib)] private static extern ulong rocksdb_get_latest_sequence_number(IntPtr db);
    [DllImport(Lib)] private static extern void rocksdb_free(IntPtr ptr);
}
