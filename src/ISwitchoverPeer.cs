namespace RocksDbSharp;

/// <summary>
/// How one <see cref="SwitchoverNode"/> reaches another. The library's caller implements it over its own
/// transport; the far side answers with that node's <see cref="SwitchoverNode.GetStatus"/>,
/// <see cref="SwitchoverNode.HandlePromoteAsync"/> and <see cref="SwitchoverNode.HandleRejectEpochAsync"/>.
/// </summary>
public interface ISwitchoverPeer
{
    /// <summary>The other node's id.</summary>
    string NodeId { get; }

    /// <summary>The other node's status, or <see langword="null"/> when it cannot be reached.</summary>
    Task<ReplicationNodeStatus?> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>Asks the other node to promote itself.</summary>
    Task<PromoteResult> PromoteAsync(PromoteRequest request, CancellationToken cancellationToken);

    /// <summary>Asks the other node to reject <paramref name="epoch"/>; its status after, or
    /// <see langword="null"/> when it cannot be reached.</summary>
    Task<ReplicationNodeStatus?> RejectEpochAsync(long epoch, CancellationToken cancellationToken);
}
