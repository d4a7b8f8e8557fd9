// Two nodes in one process: a starts as primary, streams its writes to b, then hands the role to b.
using RocksDbSharp;

// The whole run lives in a throwaway directory, removed in the finally block whether or not the
// switchover succeeds.
var root = Directory.CreateTempSubdirectory("switchover-").FullName;
try
{
    var dirA = Path.Combine(root, "a");
    var dirB = Path.Combine(root, "b");
    using var dbA = RocksDb.Open(dirA);
    using var dbB = RocksDb.Open(dirB);
    // Each node's role state is kept beside its database, in the same directory.
    var stateA = new ReplicationRoleState(dirA);
    var stateB = new ReplicationRoleState(dirB);
    // Only a is bootstrapped, so it is primary in epoch 1; b starts as a replica with no primary
    // until it accepts a's stream.
    SwitchoverNode.BootstrapPrimary(stateA, dbA, "a");

    // b applies a's stream until its promotion detaches it from a.
    var streaming = true;
    var a = new SwitchoverNode("a", stateA, dbA, _ => Task.CompletedTask);
    // The callback runs when b detaches during its promotion: clearing streaming there stops the
    // copy step in Write before b takes writes of its own.
    var b = new SwitchoverNode("b", stateB, dbB, _ =>
    {
        streaming = false;
        return Task.CompletedTask;
    });
    foreach (var node in new[] { a, b })
        node.RoleChanged += (sender, e) => Console.WriteLine(
            $"  event: {((SwitchoverNode) sender!).NodeId} is now {e.Role} in epoch {e.Epoch}, primary {e.PrimaryId}");

    // Every write passes through the node's gate; a's writes are streamed to b.
    async Task Write(SwitchoverNode node, RocksDb db, string key)
    {
        // The gate answers false once it is closed, as it is on a after the handoff; the wait is
        // bounded so a held gate cannot block a writer forever.
        if (!await node.Writes.TryEnterAsync(TimeSpan.FromSeconds(1)))
            throw new NotPrimaryException($"{node.NodeId} is {node.Role}, not primary");
        try
        {
            db.Put(key, "value");
        }
        finally
        {
            // Exit in finally keeps the in-flight count right even when Put throws; a handoff
            // holds the gate until that count drains.
            node.Writes.Exit();
        }
        // The copy happens only after a's write is in its store, and only while b still accepts
        // a's id and current epoch.
        if (node == a && streaming && b.AcceptStream(a.NodeId, a.Epoch))
            dbB.Put(key, "value");
    }

    void Show(string when)
    {
        Console.WriteLine(when);
        foreach (var node in new[] { a, b })
            Console.WriteLine($"  {node.NodeId}: {node.Role}, epoch {node.Epoch}, " +
                              $"primary {node.PrimaryId ?? "unknown"}, latest seq {node.GetStatus().LatestSeq}");
    }

    for (var i = 1; i <= 3; i++)
        await Write(a, dbA, $"key{i}");
    Show("Before the handoff:");

    Console.WriteLine("Handing off from a to b:");
    // b is caught up after three streamed writes, so this is expected to complete with b primary
    // in epoch 2 and a its replica.
    var result = await a.HandOffAsync(new InProcessPeer(b));
    Console.WriteLine($"  {result.Outcome}: epoch {result.Epoch}, handoff seq {result.HandoffSeq}, " +
                      $"writes held {result.WritesHeld.TotalMilliseconds:0.#} ms");
    Show("After the handoff:");

    try
    {
        // a is now a replica with a closed gate, so this write is refused at once.
        await Write(a, dbA, "key4");
    }
    catch (NotPrimaryException e)
    {
        Console.WriteLine($"Write on a refused: {e.Message}");
    }
    await Write(b, dbB, "key4");
    Console.WriteLine($"Write on b accepted: latest seq {b.GetStatus().LatestSeq}");

    // a is no longer primary, so the second request is turned down without contacting b's
    // promotion.
    var again = await a.HandOffAsync(new InProcessPeer(b));
    Console.WriteLine($"Asking a to hand off again: {again.Outcome}: {again.Reason}");
}
finally
{
    // The databases are closed here already: their using declarations end with the try block,
    // before finally runs.
    Directory.Delete(root, recursive: true);
}

/// <summary>Reaches a node in this process: the caller's transport, in its plainest form.</summary>
sealed class InProcessPeer(SwitchoverNode node) : ISwitchoverPeer
{
    public string NodeId => node.NodeId;

    public Task<ReplicationNodeStatus?> GetStatusAsync(CancellationToken cancellationToken) =>
        Task.FromResult<ReplicationNodeStatus?>(node.GetStatus());

    public Task<PromoteResult> PromoteAsync(PromoteRequest request, CancellationToken cancellationToken) =>
        node.HandlePromoteAsync(request);

    /// <summary>
    /// Awaiting turns the node's status task into the nullable status the interface declares; an
    /// in-process peer is always reachable, so it never answers null.
    /// </summary>
    public async Task<ReplicationNodeStatus?> RejectEpochAsync(long epoch, CancellationToken cancellationToken) =>
        await node.HandleRejectEpochAsync(epoch);
}
