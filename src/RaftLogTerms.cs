using System.Text;

namespace RocksDbSharp;

/// <summary>
/// Which term (epoch) owns each range of log sequences: ranges start at increasing sequences under
/// increasing terms, and each runs up to the next one's start.
/// </summary>
public sealed class RaftLogTerms
{
    private readonly List<(ulong Start, long Term)> _ranges = new();

    /// <summary>
    /// Adds a range from <paramref name="startSeq"/> under <paramref name="term"/>. Returns false and changes
    /// nothing unless the term is newer than the last one and the range does not start before the last one.
    /// </summary>
    public bool Record(ulong startSeq, long term)
    {
        // An empty table counts as term 0 from sequence 0, the term GetTermForSeq answers for no range.
        var (lastStart, lastTerm) = _ranges.Count > 0 ? _ranges[^1] : (0UL, 0L);
        if (term <= lastTerm || startSeq < lastStart) return false;
        _ranges.Add((startSeq, term));
        return true;
    }

    /// <summary>The term of the last range starting at or before <paramref name="seq"/>; 0 when none does.</summary>
    public long GetTermForSeq(ulong seq)
    {
        for (var i = _ranges.Count - 1; i >= 0; i--)
            if (_ranges[i].Start <= seq)
                return _ranges[i].Term;
        return 0;
    }

    /// <summary>The ranges as (start, term) pairs, in order.</summary>
    public IReadOnlyList<(ulong Start, long Term)> GetRanges() => _ranges.ToArray();

    /// <summary>One "start term" line per range, in order; an empty table is an empty string.</summary>
    public string Serialize()
    {
        var sb = new StringBuilder();
        foreach (var (start, term) in _ranges)
            sb.Append(start).Append(' ').Append(term).Append('\n');
        return sb.ToString();
    }

    /// <summary>Reads what <see cref="Serialize"/> wrote. Throws <see cref="FormatException"/> on malformed
    /// text, including ranges out of order.</summary>
    public static RaftLogTerms Deserialize(string text)
    {
        var terms = new RaftLogTerms();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ');
            if (parts.Length != 2 || !ulong.TryParse(parts[0], out var start)
                || !long.TryParse(parts[1], out var term) || !terms.Record(start, term))
                throw new FormatException($"malformed epoch table line '{line}'");
        }
        return terms;
    }
}
