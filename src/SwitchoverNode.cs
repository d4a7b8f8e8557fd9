using System;
using System.Threading;
using System.Threading.Tasks;

namespace RocksDbSharp;

/// <summary>
/// A node that can hand its role over to another.
/// </summary>
/// <remarks>
/// <para>
/// Failover decides, from outside, that a node is no longer usable; it is rude to the node, and written for
/// the day somebody decides <b>for</b> it. A switchover is the willing version: the node completes the
/// writes it holds, the node that will take the role completes its log to the same point, and only then are
/// the roles exchanged. Nothing is refused that a node might have acknowledged, and nothing the new primary
/// would have had to refuse is admitted.
/// </para>
/// <para>
/// The protocol is two-phase, and the promise described in <see cref="ReplicationRoleState"/> is what makes
/// the second phase safe to lose. The primary promises a new epoch to the target and closes its write gate;
/// writes answer <see cref="NotPrimaryException"/> from then on, so the data goes still instead of racing a
/// candidate. Once the target has caught up to the primary's last sequence it promotes into the proposed
/// epoch, at which point the target's epoch is strictly greater than anything the old primary could still
/// persist. Only then does the old node demote itself. The answer to a failed request is to read what the
/// target did, never to guess it.
/// </para>
/// </remarks>
public sealed class SwitchoverNode
{
    /// <summary>
    /// _gate guards _state, _db, _promotion, _promotionCts and _rejected. _handoff separately
    /// serializes HandOffAsync and ResolveAsync.
    /// </summary>
    readonly object _gate = new();
    readonly string _nodeId;
    readonly ReplicationRoleState _state;
    readonly Func<CancellationToken, Task> _detachFromPrimaryAsync;
    RocksDb? _db;
    Task<PromoteResult>? _promotion;
    CancellationTokenSource? _promotionCts;
    bool _rejected;
    readonly SemaphoreSlim _handoff = new(1, 1);

    /// <summary>Raised when the role changes. Keep it short and non-blocking.</summary>
    public event EventHandler<ReplicationRoleChangedEventArgs>? RoleChanged;

    /// <summary>
    /// Creates a node. <paramref name="state"/> must already be <see cref="ReplicationRoleState.Load"/>ed,
    /// and <paramref name="db"/> must be the database held open at <paramref name="state"/>'s directory.
    /// </summary>
    public SwitchoverNode(
        string nodeId,
        ReplicationRoleState state,
        RocksDb db,
        Func<CancellationToken, Task> detachFromPrimaryAsync)
    {
        _nodeId = nodeId ?? throw new ArgumentNullException(nameof(nodeId));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _detachFromPrimaryAsync = detachFromPrimaryAsync ?? throw new ArgumentNullException(nameof(detachFromPrimaryAsync));
        // The gate starts open only for a node loaded as primary. Every other role refuses writes
        // until it is promoted.
        Writes = new PrimaryWriteGate(state.Role == ReplicationRole.Primary);
    }

    /// <summary>
    /// Records that this store was opened as the primary of a store that has no log yet. Writes before this
    /// belong to no epoch, which is wrong the instant there is a second node to compare against.
    /// </summary>
    public static void BootstrapPrimary(ReplicationRoleState state, RocksDb db, string nodeId)
    {
        // This only acts on a state with no epoch history, so calling it again is harmless.
        if (!state.IsFresh) return;
        // Epoch 1 starts one past whatever the store already holds. An empty store, at sequence 0,
        // therefore starts it at 1.
        state.StartEpoch(db.GetLatestSequenceNumber() + 1, epoch: 1);
        state.Set(1, ReplicationRole.Primary, nodeId);
    }

    /// <summary>This node's id.</summary>
    public string NodeId => _nodeId;

    /// <summary>The current role.</summary>
    public ReplicationRole Role => _state.Role;

    /// <summary>The epoch of the current role.</summary>
    public long Epoch => _state.Epoch;

    /// <summary>The node this one follows, or <see langword="null"/> for a primary.</summary>
    public string? PrimaryId => _state.PrimaryId;

    /// <summary>The write gate. Every write passes through it.</summary>
    public PrimaryWriteGate Writes { get; }

    /// <summary>The epoch a durable sequence was written under, or 0 if unknown.</summary>
    public long GetEpochForSeq(ulong seq) => _state.GetEpochForSeq(seq);

    /// <summary>The epoch history, for the control plane to carry to another node.</summary>
    public string SerializeEpochs() => _state.SerializeEpochs();

    /// <summary>
    /// Steps aside from the database on disk before it is replaced by a rebuild. The caller closes the
    /// database first; this cancels any promotion that was resolving against it.
    /// </summary>
    public void DetachDatabase()
    {
        lock (_gate)
        {
            // A primary, or a node handing off, holds writes others rely on, so it may not drop
            // its database.
            if (_state.Role != ReplicationRole.Replica)
                throw new InvalidOperationException(
                    $"only a replica may rebuild its database ({_nodeId} is {_state.Role})");
            _db = null;
            // Cancelling makes a promotion that is catching up against this database refuse rather
            // than wait.
            _promotionCts?.Cancel();
        }
    }

    /// <summary>Points the node at a database opened after a rebuild.</summary>
    public void AttachDatabase(RocksDb db)
    {
        lock (_gate) _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    ulong LatestSeq
    {
        // While the database is detached, the sequence reads as 0.
        get { lock (_gate) { return _db?.GetLatestSequenceNumber() ?? 0; } }
    }

    /// <summary>This node's state, for an operator and for another election.</summary>
    public ReplicationNodeStatus GetStatus()
    {
        lock (_gate)
            return new ReplicationNodeStatus(
                _nodeId, _state.Role, _state.Epoch, _state.PromisedEpoch, _state.PrimaryId,
                _db?.GetLatestSequenceNumber() ?? 0, _promotion != null);
    }

    /// <summary>
    /// Hands the primary role to <paramref name="target"/>.
    /// </summary>
    /// <param name="target">The node that will take the role. It must follow this one, and be within
    /// <see cref="SwitchoverOptions.MaxLagToStart"/> of it; a node still far behind is a rebuild, not a replica.</param>
    /// <param name="options">Timeouts.</param>
    /// <param name="cancellationToken">Cancels the wait for the target rather than the handoff itself.</param>
    /// <returns>
    /// What became of the role. Nothing here throws for a refused or inconclusive handoff — <see
    /// cref="SwitchoverResult.Outcome"/> says which, and <see cref="SwitchoverOutcome.Unresolved"/> is an
    /// answer to be waited out rather than an error to be reported.
    /// </returns>
    public async Task<SwitchoverResult> HandOffAsync(
        ISwitchoverPeer target,
        SwitchoverOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new SwitchoverOptions();
        // A zero timeout is a try-acquire. A second handoff or resolve is answered at once instead
        // of queueing behind the first.
        if (!await _handoff.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return SwitchoverResult.Rejected(_state.Epoch, "a handoff is already in progress");
        try
        {
            if (_state.Role != ReplicationRole.Primary)
                return SwitchoverResult.Rejected(_state.Epoch, $"this node is {_state.Role}, not Primary");

            var currentEpoch = _state.Epoch;
            var targetStatus = await target.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            if (targetStatus is null)
                return SwitchoverResult.Rejected(currentEpoch, $"{target.NodeId} is unreachable");
            if (targetStatus.Role != ReplicationRole.Replica || targetStatus.PrimaryId != _nodeId)
                return SwitchoverResult.Rejected(currentEpoch,
                    $"{target.NodeId} is {targetStatus.Role} following {targetStatus.PrimaryId ?? "nobody"}, not a replica of {_nodeId}");

            var latestSeq = LatestSeq;
            // The lag check guards the catch-up wait. For example, with 1,000 entries here, 900 on
            // the target and a limit of 50, the handoff is rejected.
            if (latestSeq > targetStatus.LatestSeq + options.MaxLagToStart)
                return SwitchoverResult.Rejected(currentEpoch,
                    $"{target.NodeId} is {latestSeq - targetStatus.LatestSeq:n0} entries behind (limit {options.MaxLagToStart:n0})");

            // The new epoch must be above every promise either node has made, so neither can
            // already have accepted it. For example, if this node promised 4 and the target
            // promised 6, the proposal is 7.
            var proposedEpoch = Math.Max(_state.PromisedEpoch, targetStatus.PromisedEpoch) + 1;

            // The proposed epoch is promised before the write gate closes, so there is no moment at which
            // this node could accept a write and answer a demotion with an older epoch than the one that
            // demoted it.
            _state.Promise(proposedEpoch);
            _state.Set(currentEpoch, ReplicationRole.HandingOff, _nodeId, target.NodeId);
            RaiseRoleChanged();

            // HoldAsync is the rendezvous — returning from it means an operation that read the gate before
            // it closed has finished.
            var held = System.Diagnostics.Stopwatch.StartNew();
            await Writes.HoldAsync().ConfigureAwait(false);
            // Read after the gate is held, so no write can land past this sequence. The target
            // must reach exactly this point before it promotes.
            var handoffSeq = LatestSeq;

            PromoteResult? result;
            // This uses its own timeout rather than the caller's token. The target may spend up to
            // CatchUpTimeout catching up, and RpcGrace covers the round trip.
            using (var rpcTimeout = new CancellationTokenSource(options.CatchUpTimeout + options.RpcGrace))
            {
                try
                {
                    result = await target.PromoteAsync(
                        new PromoteRequest(proposedEpoch, _nodeId, handoffSeq, (int)options.CatchUpTimeout.TotalMilliseconds),
                        rpcTimeout.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A lost answer, not a refused one — and not the caller's cancellation, so the wait is
                    // bounded by our own clock.
                    result = null;
                }
            }

            // Only an explicit success demotes this node, and it demotes into the epoch the target
            // reports.
            if (result is { Promoted: true })
            {
                CompleteDemotion(result.Epoch, target.NodeId);
                return new SwitchoverResult(SwitchoverOutcome.Completed, result.Epoch, handoffSeq, held.Elapsed);
            }

            // The answer did not arrive, or said no. Neither is believable on its own: the target may have
            // promoted and lost the reply, or may have promoted between the status read and here.
            return await SettleHandoffAsync(target, proposedEpoch, handoffSeq, held, result?.Reason ?? "no answer to the promote request", options)
                .ConfigureAwait(false);
        }
        finally
        {
            _handoff.Release();
        }
    }

    /// <summary>
    /// Settles a handoff this node could not reach the end of, or a demotion whose answer was lost.
    /// </summary>
    /// <param name="peer">The node the handoff was proposed to, asked to confirm or to deny the proposed epoch.</param>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description><b>This node is handing off</b> — the peer is asked to reject the proposed epoch.
    /// If it is primary in that epoch or a later one, this node demotes; if it has promised that epoch, this
    /// node resumes as primary in an epoch above every promise; otherwise the write gate stays closed and
    /// the answer is <see cref="SwitchoverOutcome.Unresolved"/>.</description></item>
    /// <item><description><b>This node is primary</b> — it demotes if the peer is primary in a newer
    /// epoch.</description></item>
    /// </list>
    /// Otherwise, or while another handoff is running, the answer is <see langword="null"/>.
    /// </remarks>
    public async Task<SwitchoverResult?> ResolveAsync(
        ISwitchoverPeer peer,
        SwitchoverOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new SwitchoverOptions();
        if (!await _handoff.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return null;
        try
        {
            switch (_state.Role)
            {
                case ReplicationRole.HandingOff:
                    // The promised epoch is the one a stalled handoff proposed. The current
                    // sequence stands in as the handoff point, because the gate has been held
                    // since then.
                    return await SettleHandoffAsync(peer, _state.PromisedEpoch, LatestSeq,
                            System.Diagnostics.Stopwatch.StartNew(), "settling an unfinished handoff", options)
                        .ConfigureAwait(false);
                case ReplicationRole.Primary:
                    // The demotion answer was lost with the old orchestrator: ask the one node that holds
                    // the answer, and stand down from an epoch this node has not heard of.
                    var status = await peer.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    // This node only stands down for a primary in a strictly newer epoch. A peer
                    // in the same or an older epoch does not demote it.
                    if (status is { Role: ReplicationRole.Primary } && status.Epoch > _state.Epoch)
                    {
                        CompleteDemotion(status.Epoch, peer.NodeId);
                        return new SwitchoverResult(SwitchoverOutcome.Completed, status.Epoch, 0, TimeSpan.Zero,
                            $"{peer.NodeId} is primary in a newer epoch");
                    }
                    return null;
                default:
                    return null;
            }
        }
        finally
        {
            _handoff.Release();
        }
    }

    /// <summary>
    /// Asks the target where the handoff stood, and does what the answer says — including <i>not</i> doing
    /// what it would otherwise have done, when the answer is that nothing did and nothing may yet be lost.
    /// </summary>
    async Task<SwitchoverResult> SettleHandoffAsync(
        ISwitchoverPeer target,
        long proposedEpoch,
        ulong handoffSeq,
        System.Diagnostics.Stopwatch held,
        string reason,
        SwitchoverOptions options)
    {
        ReplicationNodeStatus? status;
        using (var rpcTimeout = new CancellationTokenSource(options.CatchUpTimeout + options.RpcGrace))
        {
            try
            {
                status = await target.RejectEpochAsync(proposedEpoch, rpcTimeout.Token).ConfigureAwait(false);
            }
            catch
            {
                status = null;
            }
        }

        if (status is null)
        {
            // The target's state is unknown, so writes stay refused. Reopening could leave two
            // primaries if the target did promote.
            Writes.Close();
            return new SwitchoverResult(SwitchoverOutcome.Unresolved, _state.Epoch, handoffSeq, held.Elapsed,
                $"{reason}; {target.NodeId} unreachable, so the handoff cannot be settled yet");
        }
        // Any epoch at or above the proposal counts. The target may have gone on to a later epoch
        // after promoting.
        if (status.Role == ReplicationRole.Primary && status.Epoch >= proposedEpoch)
        {
            CompleteDemotion(status.Epoch, target.NodeId);
            return new SwitchoverResult(SwitchoverOutcome.Completed, status.Epoch, handoffSeq, held.Elapsed,
                "the promote answer was lost, but the target took over");
        }
        // The target promised the proposed epoch or a later one but is not primary in it. Any
        // promotion into that epoch is now refused, so this node may safely take writes again.
        if (status.PromisedEpoch >= proposedEpoch)
        {
            // It refused the promotion, so nobody counts a cluster under the proposed epoch. The role
            // resumes one epoch above the highest either node has promised.
            var resumeEpoch = Math.Max(status.PromisedEpoch, _state.PromisedEpoch) + 1;
            ResumeAsPrimary(resumeEpoch);
            return new SwitchoverResult(SwitchoverOutcome.Aborted, resumeEpoch, handoffSeq, held.Elapsed, reason);
        }
        // Same as above: the target has not promised the epoch, so it may still be able to promote
        // into it. The gate stays closed until a later resolve settles the handoff.
        Writes.Close();
        return new SwitchoverResult(SwitchoverOutcome.Unresolved, _state.Epoch, handoffSeq, held.Elapsed,
            $"{reason}; {target.NodeId} did not promise epoch {proposedEpoch}");
    }

    void CompleteDemotion(long epoch, string newPrimaryId)
    {
        // The role is recorded under the lock, and the gate is then closed outside it.
        lock (_gate) _state.Set(epoch, ReplicationRole.Replica, newPrimaryId);
        Writes.Close();
        RaiseRoleChanged();
    }

    void ResumeAsPrimary(long epoch)
    {
        lock (_gate)
        {
            _state.StartEpoch(_db!.GetLatestSequenceNumber() + 1, epoch);
            _state.Set(epoch, ReplicationRole.Primary, _nodeId);
        }
        Writes.OpenGate();
        RaiseRoleChanged();
    }

    /// <summary>
    /// Checks a replica's log against this node's epoch history, for a replica that followed another
    /// primary. See <see cref="ReplicaLogCheck"/>.
    /// </summary>
    public ReplicaLogCheck CheckReplicaLog(ulong replicaLatestSeq, long replicaEpochAtLatest)
    {
        lock (_gate)
        {
            // A replica has no authority over another replica's log, so the check answers as not
            // applicable.
            if (_state.Role == ReplicationRole.Replica)
                return new ReplicaLogCheck(false, false, _state.Epoch, string.Empty);
            // A replica with an empty log (sequence 0) can always follow. Otherwise its last entry
            // must exist here and carry the same epoch in this node's history.
            var reconcilable = replicaLatestSeq == 0
                || (replicaLatestSeq <= _db!.GetLatestSequenceNumber()
                    && _state.GetEpochForSeq(replicaLatestSeq) == replicaEpochAtLatest);
            return new ReplicaLogCheck(true, reconcilable, _state.Epoch, _state.SerializeEpochs());
        }
    }

    /// <summary>
    /// Decides whether a replica may stream entries from <paramref name="primaryId"/> under
    /// <paramref name="primaryEpoch"/>. Called before every batch, not once at connect, so a replica that
    /// was demoted while the stream was open stops applying and stops acknowledging.
    /// </summary>
    /// <returns><see langword="true"/> to apply and acknowledge; <see langword="false"/> to apply nothing.</returns>
    public bool AcceptStream(string primaryId, long primaryEpoch)
    {
        lock (_gate)
        {
            if (_state.Role != ReplicationRole.Replica || _db is null) return false;
            // Streams from an older epoch are refused. Within the same epoch, only the recorded
            // primary may stream.
            if (primaryEpoch < _state.Epoch) return false;
            if (primaryEpoch == _state.Epoch && primaryId != _state.PrimaryId) return false;
            // A newer epoch is adopted as soon as its first batch arrives, so an older primary's
            // later batches are then refused.
            if (primaryEpoch > _state.Epoch)
                _state.Set(primaryEpoch, ReplicationRole.Replica, primaryId);
            return true;
        }
    }

    /// <summary>Handles a promote request from the primary being stepped down.</summary>
    public Task<PromoteResult> HandlePromoteAsync(PromoteRequest request)
    {
        lock (_gate)
        {
            if (_state.Role != ReplicationRole.Replica)
                return Task.FromResult(Refuse($"{_nodeId} is {_state.Role}, not a replica"));
            if (request.FromPrimaryId != _state.PrimaryId)
                return Task.FromResult(Refuse(
                    $"{_nodeId} follows {_state.PrimaryId ?? "nobody"}, not {request.FromPrimaryId}"));
            if (_promotion != null)
                return Task.FromResult(Refuse("a promotion is already in progress"));
            if (_db is null)
                return Task.FromResult(Refuse($"{_nodeId} is rebuilding its database"));
            // Promise fails unless the epoch is above the promised one. A duplicate or stale
            // request is therefore refused.
            if (!_state.Promise(request.Epoch))
                return Task.FromResult(Refuse($"epoch {request.Epoch} is not newer than the promised {_state.PromisedEpoch}"));

            _rejected = false;
            // The catch-up deadline starts here, on this node's clock. DetachDatabase and
            // HandleRejectEpochAsync can cancel it early, and so can ForcePromoteAsync.
            _promotionCts = new CancellationTokenSource(request.CatchUpTimeoutMs);
            // Both the first caller and any waiter in HandleRejectEpochAsync observe this same
            // task.
            _promotion = RunPromotionAsync(request, _promotionCts.Token);
            return _promotion;
        }
    }

    async Task<PromoteResult> RunPromotionAsync(PromoteRequest request, CancellationToken ct)
    {
        // Returns to the caller, which still holds the lock, before the wait begins.
        await Task.Yield();
        var detached = false;
        try
        {
            var spin = new SpinWait();
            while (LatestSeq < request.HandoffSeq)
            {
                if (ct.IsCancellationRequested)
                    return Refuse($"did not catch up to the handoff point {request.HandoffSeq:n0} in time (at {LatestSeq:n0})");
                if (spin.NextSpinWillYield)
                    await Task.Delay(1).ConfigureAwait(false);
                else
                    spin.SpinOnce();
            }
            // Overshooting the handoff point means this node holds entries the primary did not
            // write at that point. Promoting would fork the history.
            if (LatestSeq != request.HandoffSeq)
                return Refuse($"holds {LatestSeq:n0}, past the handoff point {request.HandoffSeq:n0}: the logs diverged");

            // The applier must be stopped and awaited before the epoch is counted, or it could apply an
            // entry stamped with the old epoch after the promotion has sealed one.
            await _detachFromPrimaryAsync(CancellationToken.None).ConfigureAwait(false);
            detached = true;

            lock (_gate)
            {
                // _rejected is set by HandleRejectEpochAsync or ForcePromoteAsync, and _db is cleared by
                // DetachDatabase. Either one stops the epoch from being counted, even after
                // catch-up succeeded.
                if (_rejected || _db is null)
                    return Refuse($"epoch {request.Epoch} was rejected before the promotion completed");
                // The new epoch begins one past the handoff point. For example, a handoff at 100
                // means the epoch starts at 101, and every earlier entry stays in the old epoch.
                _state.StartEpoch(request.HandoffSeq + 1, request.Epoch);
                _state.Set(request.Epoch, ReplicationRole.Primary, _nodeId);
            }
            Writes.OpenGate();
            RaiseRoleChanged();
            return new PromoteResult(true, request.Epoch, ReplicationRole.Primary);
        }
        finally
        {
            // This cleanup runs on every exit path, so a later request can start a new promotion.
            var becameReplica = false;
            lock (_gate)
            {
                _promotion = null;
                _promotionCts?.Dispose();
                _promotionCts = null;
                _rejected = false;
                // Listeners hear about it when the applier was stopped but the promotion did not
                // complete.
                becameReplica = detached && _state.Role == ReplicationRole.Replica;
            }
            if (becameReplica) RaiseRoleChanged();
        }
    }

    /// <summary>Handles a rejection from the primary being stepped down.</summary>
    public async Task<ReplicationNodeStatus> HandleRejectEpochAsync(long epoch)
    {
        Task<PromoteResult>? promotion;
        lock (_gate)
        {
            // The promotion is cancelled and awaited first, so the status returned reflects how it
            // ended rather than a race with it.
            promotion = _promotion;
            if (promotion != null)
            {
                // The promotion must not complete under an epoch the old primary has given up on.
                _rejected = true;
                _promotionCts?.Cancel();
            }
        }
        if (promotion != null)
        {
            try { await promotion.ConfigureAwait(false); }
            catch { }
        }

        lock (_gate)
        {
            // Promised so that no later request promotes into the rejected epoch.
            if (_state.Role == ReplicationRole.Replica)
                _state.Promise(epoch);
            return GetStatus();
        }
    }

    /// <summary>Promotes without a handoff, for when the old primary cannot be asked.</summary>
    /// <remarks>
    /// Every entry the replica applied is strictly below the new epoch's start sequence, so reconciling this
    /// node against another survivor works exactly as it does in a switchover. Entries the dead primary had
    /// written past this node's position are not recoverable from here at all.
    /// </remarks>
    public async Task<long> ForcePromoteAsync()
    {
        long epoch;
        lock (_gate)
        {
            if (_state.Role != ReplicationRole.Replica || _db is null)
                throw new InvalidOperationException($"{_nodeId} is {_state.Role}, not a replica with a database");
            // The node promises one above its own highest promise, taken under the lock so a
            // concurrent promote request cannot reuse it.
            epoch = _state.PromisedEpoch + 1;
            _state.Promise(epoch);
            // A handoff promotion still catching up or detaching must not complete under the older
            // epoch this one supersedes.
            if (_promotion != null)
            {
                _rejected = true;
                _promotionCts?.Cancel();
            }
        }

        await _detachFromPrimaryAsync(CancellationToken.None).ConfigureAwait(false);

        lock (_gate)
        {
            // DetachDatabase may have run while the applier stopped. The node then stays a replica,
            // with the promise kept, as a refused handoff promotion leaves it.
            if (_db is null)
                throw new InvalidOperationException($"{_nodeId} detached its database before the promotion completed");
            // Entries already applied stay below the new epoch's first sequence. For example, at
            // sequence 500 the new epoch starts at 501.
            _state.StartEpoch(_db.GetLatestSequenceNumber() + 1, epoch);
            _state.Set(epoch, ReplicationRole.Primary, _nodeId);
        }
        Writes.OpenGate();
        RaiseRoleChanged();
        return epoch;
    }

    /// <summary>
    /// A refusal reports the promised epoch, so the requester learns what it would have to exceed.
    /// </summary>
    PromoteResult Refuse(string reason) => new(false, _state.PromisedEpoch, _state.Role, reason);

    void RaiseRoleChanged() =>
        RoleChanged?.Invoke(this, new ReplicationRoleChangedEventArgs(_state.Role, _state.Epoch, _state.PrimaryId));
}

/// <summary>What a <see cref="SwitchoverNode"/> would answer another node about itself.</summary>
/// <param name="NodeId">The node's id.</param>
/// <param name="Role">Its role.</param>
/// <param name="Epoch">The epoch of that role.</param>
/// <param name="PromisedEpoch">The highest epoch this node has promised to accept — see <see cref="ReplicationRoleState"/>.</param>
/// <param name="PrimaryId">Who it follows, or <see langword="null"/>.</param>
/// <param name="LatestSeq">Its durable sequence.</param>
/// <param name="Promoting">Whether a promotion has been started here.</param>
public sealed record ReplicationNodeStatus(
    string NodeId,
    ReplicationRole Role,
    long Epoch,
    long PromisedEpoch,
    string? PrimaryId,
    ulong LatestSeq,
    bool Promoting);

/// <summary>Asks a replica to make itself primary.</summary>
/// <param name="Epoch">The epoch to promote into; must be above this node's promised epoch.</param>
/// <param name="FromPrimaryId">The primary being stepped down. A node that follows anyone else refuses.</param>
/// <param name="HandoffSeq">The last sequence the primary wrote. The new epoch starts just after it, and the
/// promotion waits to apply up to it.</param>
/// <param name="CatchUpTimeoutMs">How long this node may take to reach <paramref name="HandoffSeq"/>.</param>
public sealed record PromoteRequest(long Epoch, string FromPrimaryId, ulong HandoffSeq, int CatchUpTimeoutMs);

/// <summary>A node's part in replication. Persisted as its number, so a fresh state is a replica.</summary>
public enum ReplicationRole
{
    /// <summary>Follows a primary and applies its stream; refuses writes.</summary>
    Replica,
    /// <summary>Takes writes.</summary>
    Primary,
    /// <summary>A primary that has closed its writes to hand the role to another node.</summary>
    HandingOff,
}

/// <summary>What became of a handoff.</summary>
public enum SwitchoverOutcome
{
    /// <summary>The target is primary and this node follows it.</summary>
    Completed,
    /// <summary>The target refused the epoch, so this node writes again, in an epoch above every promise.</summary>
    Aborted,
    /// <summary>The target's answer is not known; writes stay closed until a later resolve settles it.</summary>
    Unresolved,
    /// <summary>Refused before anything changed.</summary>
    Rejected,
}

/// <summary>The answer of <see cref="SwitchoverNode.HandOffAsync"/> or <see cref="SwitchoverNode.ResolveAsync"/>.</summary>
/// <param name="Outcome">What became of the role.</param>
/// <param name="Epoch">This node's epoch, or the new primary's, after it.</param>
/// <param name="HandoffSeq">The last sequence written before the handoff; 0 when there was none.</param>
/// <param name="WritesHeld">How long writes were held.</param>
/// <param name="Reason">Why it did not simply complete, or <see langword="null"/>.</param>
public sealed record SwitchoverResult(
    SwitchoverOutcome Outcome,
    long Epoch,
    ulong HandoffSeq,
    TimeSpan WritesHeld,
    string? Reason = null)
{
    /// <summary>A refusal before anything changed: no handoff point, nothing held.</summary>
    public static SwitchoverResult Rejected(long epoch, string reason) =>
        new(SwitchoverOutcome.Rejected, epoch, 0, TimeSpan.Zero, reason);
}

/// <summary>A replica's answer to a <see cref="PromoteRequest"/>.</summary>
/// <param name="Promoted">Whether it became primary.</param>
/// <param name="Epoch">The epoch it promoted into or, refusing, the epoch it has promised.</param>
/// <param name="Role">Its role after the request.</param>
/// <param name="Reason">Why it refused, or <see langword="null"/>.</param>
public sealed record PromoteResult(bool Promoted, long Epoch, ReplicationRole Role, string? Reason = null);

/// <summary>Whether a replica's log can follow the checking node; see <see cref="SwitchoverNode.CheckReplicaLog"/>.</summary>
/// <param name="Applicable">False when the checking node is itself a replica.</param>
/// <param name="Reconcilable">Whether the replica's log can follow this node.</param>
/// <param name="Epoch">This node's epoch.</param>
/// <param name="Epochs">This node's serialized epoch table, for the replica to merge or adopt.</param>
public sealed record ReplicaLogCheck(bool Applicable, bool Reconcilable, long Epoch, string Epochs);
