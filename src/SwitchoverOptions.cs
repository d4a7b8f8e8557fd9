namespace RocksDbSharp;

/// <summary>Limits for <see cref="SwitchoverNode.HandOffAsync"/>.</summary>
public sealed class SwitchoverOptions
{
    /// <summary>How many entries the target may be behind for a handoff to start.</summary>
    public ulong MaxLagToStart { get; init; } = 10_000;

    /// <summary>How long the target may take to catch up to the handoff point.</summary>
    public TimeSpan CatchUpTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>What each request to the target may take beyond <see cref="CatchUpTimeout"/>.</summary>
    public TimeSpan RpcGrace { get; init; } = TimeSpan.FromSeconds(2);
}
