namespace RocksDbSharp;

/// <summary>What a write answers when the node's <see cref="PrimaryWriteGate"/> refuses it.</summary>
public sealed class NotPrimaryException : Exception
{
    /// <summary>Creates the exception.</summary>
    public NotPrimaryException(string message) : base(message)
    {
    }
}
