namespace RocksDbSharp;

/// <summary>A node's role after it changed.</summary>
public sealed class ReplicationRoleChangedEventArgs : EventArgs
{
    /// <summary>Creates the event's arguments.</summary>
    public ReplicationRoleChangedEventArgs(ReplicationRole role, long epoch, string? primaryId)
    {
        Role = role;
        Epoch = epoch;
        PrimaryId = primaryId;
    }

    /// <summary>The new role.</summary>
    public ReplicationRole Role { get; }

    /// <summary>The epoch of that role.</summary>
    public long Epoch { get; }

    /// <summary>The node's primary: itself when primary, the one it follows when a replica, or null.</summary>
    public string? PrimaryId { get; }
}
