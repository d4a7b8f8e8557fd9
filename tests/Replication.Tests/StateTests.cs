/*
 * Tests for the persisted role state, the primary write gate and the term table. Each test gets
 * its own temporary directory, deleted on dispose. Persistence is checked by building a second
 * ReplicationRoleState on the same directory, which must read back what the first one wrote.
 */
using RocksDbSharp;

namespace Replication.Tests;

public sealed class StateTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("replication-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task WriteGate_AdmitsRefusesAndHoldsUntilDrained()
    {
        var gate = new PrimaryWriteGate(open: true);
        Assert.True(await gate.TryEnterAsync(TimeSpan.Zero));
        Assert.Equal(1, gate.InFlight);

        // While one writer is still in flight, the hold stays pending and new writers wait instead
        // of entering; the 30 ms attempt gives up with false.
        var hold = gate.HoldAsync();
        await Task.Delay(20);
        Assert.False(hold.IsCompleted); // the writer that entered is still in flight
        Assert.False(await gate.TryEnterAsync(TimeSpan.FromMilliseconds(30))); // the hold outlasts the timeout
        var waiting = gate.TryEnterAsync(TimeSpan.FromSeconds(10)).AsTask();
        // The last writer leaving completes the hold, but the waiting writer stays blocked until
        // OpenGate lifts it.
        gate.Exit();
        await hold;
        Assert.False(waiting.IsCompleted);
        gate.OpenGate();
        Assert.True(await waiting);
        gate.Exit();
        Assert.Equal(0, gate.InFlight);

        // A closed gate refuses at once: the ten-second timeout is never used.
        gate.Close();
        var refused = gate.TryEnterAsync(TimeSpan.FromSeconds(10));
        Assert.True(refused.IsCompleted);
        Assert.False(await refused);
    }

    [Fact]
    public void Set_SurvivesReopenAndRefusesAnEpochGoingBackwards()
    {
        var state = new ReplicationRoleState(_root);
        state.Set(3, ReplicationRole.HandingOff, "a", "b");
        // The refused Set must leave the stored state untouched, which the reopened state
        // confirms.
        Assert.Throws<InvalidOperationException>(() => state.Set(2, ReplicationRole.Primary, "c"));

        var reopened = new ReplicationRoleState(_root);
        Assert.Equal((ReplicationRole.HandingOff, 3L, "a", "b"),
            (reopened.Role, reopened.Epoch, reopened.PrimaryId, reopened.HandoffTarget));
    }

    [Fact]
    public void Promise_TakesOnlyAHigherEpochAndSurvivesReopen()
    {
        var state = new ReplicationRoleState(_root);
        state.Set(5, ReplicationRole.Replica, "a");
        // 5 equals the current epoch and is refused; 7 is taken; 6 is then below the promise of 7.
        Assert.False(state.Promise(5));
        Assert.True(state.Promise(7));
        Assert.False(state.Promise(6));

        var reopened = new ReplicationRoleState(_root);
        // The promise is stored apart from the epoch: the reopened state still has epoch 5 but
        // promise 7.
        Assert.Equal((5L, 7L), (reopened.Epoch, reopened.PromisedEpoch));
        Assert.False(reopened.Promise(7));
        Assert.True(reopened.Promise(8));
    }

    [Fact]
    public void Load_KeepsDefaultsForLinesAShorterFileLacks()
    {
        // A file holding only the epoch and role lines still loads: no primary, and the promise
        // defaults to the epoch.
        File.WriteAllText(Path.Combine(_root, "role.state"), "4\n1\n");
        var state = new ReplicationRoleState(_root);
        Assert.Equal((ReplicationRole.Primary, 4L, null, 4L),
            (state.Role, state.Epoch, state.PrimaryId, state.PromisedEpoch));
    }

    [Fact]
    public void EpochTable_StartMergeAndReplaceSurviveReopen()
    {
        var state = new ReplicationRoleState(_root);
        state.StartEpoch(0, 1);
        state.StartEpoch(100, 2);
        // Starting epoch 3 at 50 cuts off the epoch 2 range from 100: 49 reads 1, while 50 and 100
        // both read 3.
        state.StartEpoch(50, 3);
        Assert.Equal(new long[] { 1, 3, 3 }, new ulong[] { 49, 50, 100 }.Select(state.GetEpochForSeq));
        Assert.Throws<InvalidOperationException>(() => state.StartEpoch(60, 3));
        Assert.Equal(3, new ReplicationRoleState(_root).GetEpochForSeq(100));

        state.MergeEpochs("0 1\n50 3\n200 4\n");
        // The bad second line makes the whole merge fail: the first line's epoch 5 from 300 is not
        // applied, so 300 still reads 4.
        Assert.Throws<FormatException>(() => state.MergeEpochs("300 5\nnot a range\n"));
        Assert.Equal(new long[] { 3, 4 }, new ulong[] { 199, 300 }.Select(new ReplicationRoleState(_root).GetEpochForSeq));

        // Replacing drops every earlier range: 50 now reads 7, not 3.
        state.ReplaceEpochs("0 7\n");
        Assert.Equal(7, new ReplicationRoleState(_root).GetEpochForSeq(50));
    }

    [Fact]
    public void RaftLogTerms_RefusesOlderTermsAndEarlierStartsAndParsesOnlyItsOwnForm()
    {
        var terms = new RaftLogTerms();
        // 20 under term 2 repeats the term and 5 under term 3 starts before 10, so only the first
        // and last records land.
        Assert.True(terms.Record(10, 2));
        Assert.False(terms.Record(20, 2));
        Assert.False(terms.Record(5, 3));
        Assert.True(terms.Record(20, 3));
        Assert.Equal(new long[] { 0, 2, 2, 3, 3 }, new ulong[] { 9, 10, 19, 20, 1000 }.Select(terms.GetTermForSeq));

        Assert.Equal(terms.GetRanges(), RaftLogTerms.Deserialize(terms.Serialize()).GetRanges());
        Assert.Empty(RaftLogTerms.Deserialize("").GetRanges());
        // "10" lacks a term, "x" is not a number, and 5 starts before 10.
        foreach (var malformed in new[] { "10", "x 2", "10 2\n5 3" })
            Assert.Throws<FormatException>(() => RaftLogTerms.Deserialize(malformed));
    }
}
