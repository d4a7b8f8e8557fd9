/*
 * End-to-end tests of SwitchoverNode on real RocksDB stores in a temporary directory. Node bundles
 * a store, its role state and the switchover node, and records role-change events. Its detach
 * callback stops streaming and runs OnDetach, so a test can act in the middle of a promotion. Peer
 * calls the other node directly and can fake an unreachable node or lost answers. Write stands in
 * for replication, and Pair builds the usual start: a primary in epoch 1 at sequence 2, with b
 * caught up.
 */
using RocksDbSharp;

namespace Replication.Tests;

public sealed class SwitchoverTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("replication-").FullName;
    readonly List<Node> _nodes = new();
    int _keys;

    public void Dispose()
    {
        // Stores are closed before their directories are deleted; a test that swaps a node's store
        // must leave the newest handle in Db.
        foreach (var node in _nodes) node.Db.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>A database, its role state beside it and the node on both; detaching stops its stream.</summary>
    sealed class Node
    {
        /// <summary>
        /// Not readonly: the detach test closes the store and puts a rebuilt one in its place.
        /// </summary>
        public RocksDb Db;
        public readonly SwitchoverNode Sw;
        public bool Streaming = true;
        public Action? OnDetach;
        public readonly List<ReplicationRoleChangedEventArgs> Changes = new();

        public Node(string dir, string id, bool primary)
        {
            Db = RocksDb.Open(dir);
            var state = new ReplicationRoleState(dir);
            // Only a primary is bootstrapped; every other node starts as a replica.
            if (primary) SwitchoverNode.BootstrapPrimary(state, Db, id);
            Sw = new SwitchoverNode(id, state, Db, _ =>
            {
                Streaming = false;
                OnDetach?.Invoke();
                return Task.CompletedTask;
            });
            Sw.RoleChanged += (_, e) => Changes.Add(e);
        }
    }

    /// <summary>Reaches a node in this process. Down: nothing arrives; LoseAnswers: requests arrive, answers don't.</summary>
    sealed class Peer(SwitchoverNode node) : ISwitchoverPeer
    {
        /// <summary>
        /// Down stops requests before they reach the node; LoseAnswers lets promotion run but
        /// throws in place of its answer, and skips rejection entirely. GetStatusAsync ignores both
        /// flags.
        /// </summary>
        public bool Down, LoseAnswers;

        public string NodeId => node.NodeId;

        public Task<ReplicationNodeStatus?> GetStatusAsync(CancellationToken cancellationToken) =>
            Task.FromResult<ReplicationNodeStatus?>(node.GetStatus());

        public async Task<PromoteResult> PromoteAsync(PromoteRequest request, CancellationToken cancellationToken)
        {
            if (Down) throw new IOException("unreachable");
            var result = await node.HandlePromoteAsync(request);
            return LoseAnswers ? throw new IOException("answer lost") : result;
        }

        public async Task<ReplicationNodeStatus?> RejectEpochAsync(long epoch, CancellationToken cancellationToken) =>
            Down || LoseAnswers ? null : await node.HandleRejectEpochAsync(epoch);
    }

    Node Open(string id, bool primary = false)
    {
        var node = new Node(Path.Combine(_root, id), id, primary);
        _nodes.Add(node);
        return node;
    }

    /// <summary>Writes on the primary, then streams the write to each replica that accepts it.</summary>
    void Write(Node primary, params Node[] replicas)
    {
        // A counter makes each key unique, so each put advances the sequence by one.
        var key = $"k{++_keys}";
        primary.Db.Put(key, "v");
        foreach (var replica in replicas)
            if (replica.Streaming && replica.Sw.AcceptStream(primary.Sw.NodeId, primary.Sw.Epoch))
                replica.Db.Put(key, "v");
    }

    /// <summary>a is primary with two writes that b, its replica, has applied.</summary>
    (Node A, Node B) Pair()
    {
        var (a, b) = (Open("a", primary: true), Open("b"));
        Write(a, b);
        Write(a, b);
        return (a, b);
    }

    [Fact]
    public void BootstrapPrimary_StartsEpochOnePastTheStoreOnlyOnAFreshState()
    {
        var dir = Path.Combine(_root, "a");
        using var db = RocksDb.Open(dir);
        // Two writes before bootstrap: epoch 1 starts at sequence 3, so sequences 1 and 2 read
        // epoch 0.
        db.Put("k1", "v");
        db.Put("k2", "v");
        SwitchoverNode.BootstrapPrimary(new ReplicationRoleState(dir), db, "a");

        var reopened = new ReplicationRoleState(dir);
        Assert.Equal((ReplicationRole.Primary, 1L), (reopened.Role, reopened.Epoch));
        Assert.Equal(new long[] { 0, 0, 1 }, new ulong[] { 1, 2, 3 }.Select(reopened.GetEpochForSeq));

        // Reopened, the state is not fresh: a second bootstrap leaves it as it was.
        db.Put("k3", "v");
        // The k3 write moves the store to 3, yet the state keeps epoch 1 and its start.
        SwitchoverNode.BootstrapPrimary(reopened, db, "a");
        Assert.Equal((1L, 1L), (reopened.Epoch, reopened.GetEpochForSeq(3)));
    }

    [Fact]
    public async Task HandOff_ToACaughtUpReplicaCompletes()
    {
        var (a, b) = Pair();

        var result = await a.Sw.HandOffAsync(new Peer(b.Sw));

        // a stood at sequence 2, so that is the handoff point, and b's epoch 2 begins one past it,
        // at 3.
        Assert.Equal((SwitchoverOutcome.Completed, 2L, 2UL), (result.Outcome, result.Epoch, result.HandoffSeq));
        Assert.Equal((ReplicationRole.Primary, 2L), (b.Sw.Role, b.Sw.Epoch));
        Assert.Equal((0L, 2L), (b.Sw.GetEpochForSeq(2), b.Sw.GetEpochForSeq(3)));
        Assert.True(b.Sw.Writes.IsOpen);
        // b's promotion ran its detach callback, which ended the stream from a.
        Assert.False(b.Streaming);
        Assert.Equal((ReplicationRole.Replica, 2L, "b"), (a.Sw.Role, a.Sw.Epoch, a.Sw.PrimaryId));
        Assert.False(a.Sw.Writes.IsOpen);
        // a passes through HandingOff before becoming a replica; b gets a single event, for its
        // promotion.
        Assert.Equal(new[] { ReplicationRole.HandingOff, ReplicationRole.Replica }, a.Changes.Select(e => e.Role));
        Assert.Equal(ReplicationRole.Primary, Assert.Single(b.Changes).Role);
    }

    [Fact]
    public async Task HandOff_IsRejectedFromAReplicaToAStrangerAndToALaggingTarget()
    {
        var (a, b) = Pair();
        var stranger = Open("c");

        Assert.Equal(SwitchoverOutcome.Rejected, (await b.Sw.HandOffAsync(new Peer(a.Sw))).Outcome);
        // c never accepted a's stream, so it is not a's replica and cannot take over.
        Assert.Equal(SwitchoverOutcome.Rejected, (await a.Sw.HandOffAsync(new Peer(stranger.Sw))).Outcome);
        Write(a);
        Write(a);
        // The two writes were not streamed, so b is 2 behind, more than the allowed 1.
        var lagging = await a.Sw.HandOffAsync(new Peer(b.Sw), new SwitchoverOptions { MaxLagToStart = 1 });
        Assert.Equal(SwitchoverOutcome.Rejected, lagging.Outcome);

        // None of the rejections uses up an epoch or closes a's gate.
        Assert.Equal((ReplicationRole.Primary, 1L, ReplicationRole.Replica), (a.Sw.Role, a.Sw.Epoch, b.Sw.Role));
        Assert.True(a.Sw.Writes.IsOpen);
    }

    [Fact]
    public async Task HandOff_RefusedByTheTargetAbortsAndWritesResumeAboveEveryPromise()
    {
        var (a, b) = Pair();
        // a is at sequence 3 and b at 2, so b cannot reach the handoff point within 50 ms and
        // refuses.
        Write(a); // b never catches up to this one

        var result = await a.Sw.HandOffAsync(new Peer(b.Sw),
            new SwitchoverOptions { CatchUpTimeout = TimeSpan.FromMilliseconds(50) });

        // a resumes in epoch 3, above the epoch 2 that b promised to the failed request, so a's
        // new writes from sequence 4 on cannot clash with anything b accepted.
        Assert.Equal((SwitchoverOutcome.Aborted, 3L), (result.Outcome, result.Epoch));
        Assert.Equal((ReplicationRole.Primary, 3L), (a.Sw.Role, a.Sw.Epoch));
        Assert.True(a.Sw.Writes.IsOpen);
        Assert.Equal(3L, a.Sw.GetEpochForSeq(4));
        Assert.Equal((ReplicationRole.Replica, 2L), (b.Sw.Role, b.Sw.GetStatus().PromisedEpoch));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Resolve_SettlesAnUnresolvedHandoffOnlyOnceThePeerAnswers(bool peerPromoted)
    {
        var (a, b) = Pair();
        // With lost answers, b really promotes but a is not told; with the peer down, b never
        // hears of it.
        var peer = new Peer(b.Sw) { Down = !peerPromoted, LoseAnswers = peerPromoted };

        Assert.Equal(SwitchoverOutcome.Unresolved, (await a.Sw.HandOffAsync(peer)).Outcome);
        Assert.Equal(SwitchoverOutcome.Unresolved, (await a.Sw.ResolveAsync(peer))!.Outcome);
        // Either way, a cannot tell whether b took over, so it keeps the gate closed and stays
        // HandingOff instead of risking two primaries.
        Assert.Equal(ReplicationRole.HandingOff, a.Sw.Role);
        Assert.False(a.Sw.Writes.IsOpen || a.Sw.Writes.IsHolding); // closed: writers are refused, not kept waiting

        peer.Down = peer.LoseAnswers = false;
        // Once b answers, a settles: it follows b in epoch 2 if b promoted, or takes epoch 3 and
        // reopens if not.
        var settled = await a.Sw.ResolveAsync(peer);

        Assert.Equal(peerPromoted ? SwitchoverOutcome.Completed : SwitchoverOutcome.Aborted, settled!.Outcome);
        Assert.Equal(peerPromoted ? ReplicationRole.Replica : ReplicationRole.Primary, a.Sw.Role);
        Assert.Equal(!peerPromoted, a.Sw.Writes.IsOpen);
        Assert.Equal(peerPromoted ? 2L : 3L, a.Sw.Epoch);
    }

    [Fact]
    public async Task HandleRejectEpoch_EndsAPromotionCatchingUpOrDetaching()
    {
        var (_, b) = Pair();
        // This request needs sequence 3 but b holds 2, so with a 60 s limit it would wait for a
        // catch-up. Rejecting epoch 2 ends it, and WaitAsync makes the test fail instead of hang.
        var catchingUp = b.Sw.HandlePromoteAsync(new PromoteRequest(2, "a", 3, 60_000));
        var status = await b.Sw.HandleRejectEpochAsync(2).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False((await catchingUp).Promoted);
        Assert.Equal((ReplicationRole.Replica, 2L, false), (status.Role, status.PromisedEpoch, status.Promoting));

        Task<ReplicationNodeStatus>? rejected = null;
        // The rejection for epoch 3 is sent from inside the detach of a caught-up promotion to
        // that same epoch.
        b.OnDetach = () => rejected = b.Sw.HandleRejectEpochAsync(3);
        Assert.False((await b.Sw.HandlePromoteAsync(new PromoteRequest(3, "a", 2, 60_000))).Promoted);
        Assert.Equal((ReplicationRole.Replica, 3L), ((await rejected!).Role, b.Sw.GetStatus().PromisedEpoch));
        // Across both ended promotions, b raises exactly one event, a Replica one.
        Assert.Equal(ReplicationRole.Replica, Assert.Single(b.Changes).Role);
    }

    [Fact]
    public async Task Resolve_APrimaryStandsDownOnlyForANewerEpoch()
    {
        var (a, b) = Pair();
        var other = Open("c", primary: true);
        // b is forced to epoch 2 while a, still primary in epoch 1, is not told.
        await b.Sw.ForcePromoteAsync();

        // a's epoch 1 is not newer than c's own epoch 1, so c stays primary and Resolve returns
        // null.
        Assert.Null(await other.Sw.ResolveAsync(new Peer(a.Sw)));
        Assert.Equal(ReplicationRole.Primary, other.Sw.Role);

        // b is primary in epoch 2, newer than a's 1, so a stands down and follows b.
        var result = await a.Sw.ResolveAsync(new Peer(b.Sw));
        Assert.Equal((SwitchoverOutcome.Completed, 2L), (result!.Outcome, result.Epoch));
        Assert.Equal((ReplicationRole.Replica, "b"), (a.Sw.Role, a.Sw.PrimaryId));
        Assert.False(a.Sw.Writes.IsOpen);
    }

    [Fact]
    public async Task ForcePromote_TakesAReplicaAboveItsPromiseAndRefusesAPrimary()
    {
        var (a, b) = Pair();
        await b.Sw.HandleRejectEpochAsync(4);

        // The rejection left b with a promise of 4, so the forced epoch is one above it: 5.
        Assert.Equal(5, await b.Sw.ForcePromoteAsync());

        // Epoch 5 starts at b's next sequence, 3. b recorded no range of its own before that, so
        // sequence 2 reads 0.
        Assert.Equal((ReplicationRole.Primary, 5L, 5L, 0L), (b.Sw.Role, b.Sw.Epoch, b.Sw.GetEpochForSeq(3), b.Sw.GetEpochForSeq(2)));
        Assert.True(b.Sw.Writes.IsOpen);
        Assert.False(b.Streaming);
        await Assert.ThrowsAsync<InvalidOperationException>(a.Sw.ForcePromoteAsync);
    }

    [Fact]
    public async Task ForcePromote_EndsAPendingHandoffPromotionAndRefusesOnceTheDatabaseIsDetached()
    {
        var (_, b) = Pair();
        Task<long>? forced = null;
        // The forced promotion starts during the handoff promotion's detach; clearing OnDetach
        // first keeps the forced promotion's own detach from starting another.
        b.OnDetach = () => { b.OnDetach = null; forced = b.Sw.ForcePromoteAsync(); }; // while the promotion detaches
        Assert.False((await b.Sw.HandlePromoteAsync(new PromoteRequest(2, "a", 2, 60_000))).Promoted);
        // The handoff promotion to epoch 2 gives way, and the forced one takes epoch 3, above that
        // promise, starting at sequence 3.
        Assert.Equal(3, await forced!);
        Assert.Equal((ReplicationRole.Primary, 3L, 3L), (b.Sw.Role, b.Sw.Epoch, b.Sw.GetEpochForSeq(3)));

        var c = Open("c");
        // c's detach callback detaches its own store, so the forced promotion finds no database
        // and throws.
        c.OnDetach = c.Sw.DetachDatabase;
        await Assert.ThrowsAsync<InvalidOperationException>(c.Sw.ForcePromoteAsync);
        Assert.Equal(ReplicationRole.Replica, c.Sw.Role);
    }

    [Fact]
    public void AcceptStream_FollowsOneStreamPerEpochAndAdoptsANewerOne()
    {
        var b = Open("b");

        // a at 1 is adopted, a at 0 is older, c at the same epoch 1 is a second stream, c at 2 is
        // newer and adopted, and a at 1 is now older.
        Assert.True(b.Sw.AcceptStream("a", 1));
        Assert.False(b.Sw.AcceptStream("a", 0));
        Assert.False(b.Sw.AcceptStream("c", 1));
        Assert.True(b.Sw.AcceptStream("c", 2));
        Assert.False(b.Sw.AcceptStream("a", 1));
        Assert.Equal((2L, "c"), (b.Sw.Epoch, b.Sw.PrimaryId));
    }

    [Fact]
    public void CheckReplicaLog_ReconcilesOnlyALogThatMatchesThisHistory()
    {
        var (a, b) = Pair();

        // b is a replica, so the check does not apply on it.
        Assert.False(b.Sw.CheckReplicaLog(2, 1).Applicable);
        var check = a.Sw.CheckReplicaLog(0, 0);
        // a holds sequences 1 and 2 under epoch 1 and nothing beyond. So (0, 0) and (2, 1) are
        // reconcilable, while (2, 7) and (3, 1) are not.
        Assert.Equal((true, true, 1L, a.Sw.SerializeEpochs()), (check.Applicable, check.Reconcilable, check.Epoch, check.Epochs));
        Assert.True(a.Sw.CheckReplicaLog(2, 1).Reconcilable);
        Assert.False(a.Sw.CheckReplicaLog(2, 7).Reconcilable);
        Assert.False(a.Sw.CheckReplicaLog(3, 1).Reconcilable);
    }

    [Fact]
    public async Task DetachDatabase_RefusesAPrimaryAndEndsAPromotionUntilAttached()
    {
        var (a, b) = Pair();
        Assert.Throws<InvalidOperationException>(a.Sw.DetachDatabase);

        // The promotion waits for sequence 3, which b lacks; detaching ends it, and WaitAsync
        // bounds the wait.
        var promotion = b.Sw.HandlePromoteAsync(new PromoteRequest(2, "a", 3, 60_000));
        b.Sw.DetachDatabase();
        Assert.False((await promotion.WaitAsync(TimeSpan.FromSeconds(10))).Promoted);
        Assert.Equal(ReplicationRole.Replica, b.Sw.Role);

        b.Db.Dispose();
        b.Db = RocksDb.Open(Path.Combine(_root, "b-rebuilt"));
        b.Db.Put("k", "v");
        // After attaching, status reads the rebuilt store, which has a single write.
        b.Sw.AttachDatabase(b.Db);
        Assert.Equal(1UL, b.Sw.GetStatus().LatestSeq);
    }

    [Fact]
    public async Task HandlePromote_RefusesAStrangerAStaleEpochASecondRequestALateCatchUpAndADivergedLog()
    {
        var (_, b) = Pair();

        // b follows a, so a request naming c is refused.
        Assert.Contains("not c", (await b.Sw.HandlePromoteAsync(new PromoteRequest(2, "c", 2, 1000))).Reason);
        // This one needs sequence 3 within 500 ms, which b cannot reach. The request after it
        // arrives while it is still pending, and is refused at once.
        var late = b.Sw.HandlePromoteAsync(new PromoteRequest(2, "a", 3, 500));
        var second = b.Sw.HandlePromoteAsync(new PromoteRequest(3, "a", 2, 1000));
        Assert.True(second.IsCompleted);
        Assert.Contains("already in progress", (await second).Reason);
        Assert.Contains("did not catch up", (await late).Reason);
        // The pending request left b promising epoch 2, so another request for 2 is not newer.
        Assert.Contains("not newer", (await b.Sw.HandlePromoteAsync(new PromoteRequest(2, "a", 2, 1000))).Reason);
        b.Db.Put("extra", "v");
        // The extra put makes b's sequence 3 a write that a never made, past the handoff point of
        // 2.
        Assert.Contains("diverged", (await b.Sw.HandlePromoteAsync(new PromoteRequest(3, "a", 2, 1000))).Reason);
        Assert.Equal(ReplicationRole.Replica, b.Sw.Role);
    }
}
