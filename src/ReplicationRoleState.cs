using System.Text;

namespace RocksDbSharp;

/// <summary>
/// Persistent per-node replication role and epoch (fencing token). Survives restart; the epoch only increases.
///
/// The role, primary, handoff target, epoch and promised epoch are stored in one state file; the table of
/// which epoch owns each log range is stored in a separate file. Both are written atomically.
/// </summary>
public sealed class ReplicationRoleState
{
    private readonly string _statePath;
    private readonly string _epochsPath;
    private long _epoch;
    private long _promisedEpoch;   // highest epoch promised in an election
    private ReplicationRole _role;
    private string? _primaryId;
    private string? _handoffTarget;
    private readonly object _gate = new();

    // Which epoch owns each log range.
    private RaftLogTerms _epochs = new();

    public ReplicationRoleState(string directory)
    {
        Directory.CreateDirectory(directory);
        _statePath = Path.Combine(directory, "role.state");
        _epochsPath = Path.Combine(directory, "role.epochs");
        // Checked before Load, which keeps the defaults when the file is absent.
        IsFresh = !File.Exists(_statePath);
        Load();
    }

    /// <summary>True if no persisted state existed before this open (first-ever open of this directory).</summary>
    public bool IsFresh { get; }

    public long Epoch
    {
        get
        {
            lock (_gate) return _epoch;
        }
    }

    /// <summary>
    /// max(Epoch, highest epoch promised in an election). Always &gt;= Epoch.
    /// </summary>
    public long PromisedEpoch
    {
        get
        {
            lock (_gate) return Math.Max(_epoch, _promisedEpoch);
        }
    }

    public ReplicationRole Role
    {
        get
        {
            lock (_gate) return _role;
        }
    }

    /// <summary>The current primary's id, or null.</summary>
    public string? PrimaryId
    {
        get
        {
            lock (_gate) return _primaryId;
        }
    }

    public string? HandoffTarget
    {
        get
        {
            lock (_gate) return _handoffTarget;
        }
    }

    /// <summary>Epoch owning a log seq, as recorded in the epoch table.</summary>
    public long GetEpochForSeq(ulong seq)
    {
        lock (_gate) return _epochs.GetTermForSeq(seq);
    }

    /// <summary>Serializes the epoch table under the lock it mutates under.</summary>
    public string SerializeEpochs()
    {
        lock (_gate) return _epochs.Serialize();
    }

    /// <summary>Set the current role/epoch. Epoch may only stay equal or increase.</summary>
    public void Set(long epoch, ReplicationRole role, string primaryId, string? handoffTarget = null)
    {
        lock (_gate)
        {
            // An equal epoch is allowed, so role, primary and handoff target can change within one
            // epoch.
            if (epoch < _epoch)
                throw new InvalidOperationException($"epoch may not go backwards ({_epoch} -> {epoch})");
            _epoch = epoch;
            _role = role;
            _primaryId = primaryId;
            _handoffTarget = handoffTarget;
            Persist();
        }
    }

    /// <summary>
    /// Promises epoch in an election. Only a promise for an epoch higher than both Epoch and every epoch
    /// already promised is honored (one vote per term): returns false and changes nothing otherwise.
    /// Persisted so a restart cannot re-promise the same epoch; Epoch itself is left unchanged.
    /// </summary>
    public bool Promise(long epoch)
    {
        lock (_gate)
        {
            // An equal epoch is refused too. With Epoch 5 and promise 7, Promise(7) returns false
            // and Promise(8) returns true.
            if (epoch <= Math.Max(_epoch, _promisedEpoch))
                return false;
            _promisedEpoch = epoch;
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Records that this node writes log seqs from startSeq on under epoch, replacing any
    /// coverage the epoch table had for seqs at or past startSeq.
    /// </summary>
    public void StartEpoch(ulong startSeq, long epoch)
    {
        lock (_gate)
        {
            // Built aside and swapped in only after Record succeeds, so a rejected epoch leaves
            // the table untouched. Example: ranges from 0 under 1 and from 100 under 2, then
            // StartEpoch(50, 3), give 0 under 1 and 50 under 3.
            var next = new RaftLogTerms();
            foreach (var (rangeStart, rangeEpoch) in _epochs.GetRanges())
                if (rangeStart < startSeq)
                    next.Record(rangeStart, rangeEpoch);

            if (!next.Record(startSeq, epoch))
                throw new InvalidOperationException(
                    $"epoch {epoch} is not newer than the epochs already recorded");

            _epochs = next;
            RaftPersistentState.AtomicWrite(_epochsPath, _epochs.Serialize());
        }
    }

    /// <summary>
    /// Folds a serialized epoch table into this node's own, range by range. Persists only if
    /// anything changed.
    /// </summary>
    public void MergeEpochs(string serialized)
    {
        // Parsed outside the lock, so malformed input throws before the table is touched.
        var incoming = RaftLogTerms.Deserialize(serialized);
        lock (_gate)
        {
            var changed = false;
            foreach (var (start, epoch) in incoming.GetRanges())
                changed |= _epochs.Record(start, epoch);
            if (changed)
                RaftPersistentState.AtomicWrite(_epochsPath, _epochs.Serialize());
        }
    }

    /// <summary>
    /// Adopts a serialized epoch table wholesale, discarding what this node had. Persists atomically.
    /// </summary>
    public void ReplaceEpochs(string serialized)
    {
        lock (_gate)
        {
            _epochs = RaftLogTerms.Deserialize(serialized);
            RaftPersistentState.AtomicWrite(_epochsPath, _epochs.Serialize());
        }
    }

    private void Persist()
    {
        var sb = new StringBuilder();
        // Line order is the file format that Load reads by index. Null ids are written as empty
        // lines and read back as null.
        sb.Append(_epoch).Append('\n');
        sb.Append((int) _role).Append('\n');
        sb.Append(_primaryId ?? string.Empty).Append('\n');
        sb.Append(_handoffTarget ?? string.Empty).Append('\n');
        sb.Append(_promisedEpoch).Append('\n');
        RaftPersistentState.AtomicWrite(_statePath, sb.ToString());
    }

    private void Load()
    {
        if (File.Exists(_statePath))
        {
            var lines = File.ReadAllLines(_statePath);
            // Missing or unparsable lines keep the field's default, so shorter files still load.
            if (lines.Length >= 1 && long.TryParse(lines[0], out var epoch))
                _epoch = epoch;
            if (lines.Length >= 2 && int.TryParse(lines[1], out var role))
                _role = (ReplicationRole) role;
            if (lines.Length >= 3)
                _primaryId = string.IsNullOrEmpty(lines[2]) ? null : lines[2];
            if (lines.Length >= 4)
                _handoffTarget = string.IsNullOrEmpty(lines[3]) ? null : lines[3];
            // Last line, so a file without it loads with no promise recorded.
            if (lines.Length >= 5 && long.TryParse(lines[4], out var promised))
                _promisedEpoch = promised;
        }

        // No epochs file means an empty table.
        if (File.Exists(_epochsPath))
            _epochs = RaftLogTerms.Deserialize(File.ReadAllText(_epochsPath));
    }
}
