namespace RocksDbSharp;

/// <summary>
/// Whether a primary may run write operations (Put/Write/Delete/merges).
///
/// The gate is Closed, Open or Holding. While Holding, writers wait for the next transition (bounded by a
/// timeout) instead of being rejected outright.
///
/// Enter/Exit are the hot path: Enter is one interlocked increment plus a volatile read of the state, no locks.
/// Every transition completes the current signal, so writers waiting in TryEnterAsync wake at once and
/// re-check the state. Hold is two-phase - seal new Enters, then drain the ones already past them.
/// </summary>
public sealed class PrimaryWriteGate
{
    private const int Closed = 0;
    private const int Open = 1;
    private const int Holding = 2;

    private int _state;
    private int _inFlight;
    private TaskCompletionSource<bool> _changed = NewSignal();
    private readonly object _transition = new();

    public PrimaryWriteGate(bool open = false) => _state = open ? Open : Closed;

    public bool IsOpen => Volatile.Read(ref _state) == Open;
    public bool IsHolding => Volatile.Read(ref _state) == Holding;
    public int InFlight => Volatile.Read(ref _inFlight);

    /// <summary>
    /// Tries to enter the gate. Returns true when the gate is open; the caller must then call Exit.
    ///
    /// While the gate is Holding, waits for the next transition and re-checks, until holdTimeout elapses.
    /// Returns false on a closed gate, or when the hold did not clear within holdTimeout.
    /// </summary>
    public async ValueTask<bool> TryEnterAsync(TimeSpan holdTimeout, CancellationToken cancellationToken = default)
    {
        var deadline = Environment.TickCount64 + (long) holdTimeout.TotalMilliseconds;
        while (true)
        {
            // Read the signal before the state. A transition after the state read completes this
            // signal, so the wakeup cannot be missed.
            var signal = Volatile.Read(ref _changed).Task;
            // Count in before reading the state. With Transition's write and HoldAsync's read of
            // _inFlight, an entry that sees Open is counted before the drain checks for zero.
            Interlocked.Increment(ref _inFlight);
            var state = Volatile.Read(ref _state);
            if (state == Open) return true;
            // Not entered, so undo the count and a drain does not wait on it. Exit must not be
            // called for this attempt.
            Interlocked.Decrement(ref _inFlight);
            if (state == Closed) return false;

            // Holding: wait on the transition signal, re-check on any flip.
            var remaining = deadline - Environment.TickCount64;
            // A zero or negative holdTimeout fails at once. Cancellation ends the delay, so this
            // returns false rather than throwing.
            if (remaining <= 0 || await Task.WhenAny(signal, Task.Delay((int) remaining, cancellationToken))
                   .ConfigureAwait(false) != signal)
                return false;
        }
    }

    public void Exit() => Interlocked.Decrement(ref _inFlight);

    /// <summary>Resume: opens the gate and wakes any blocked TryEnterAsync callers.</summary>
    public void OpenGate() => Transition(Open);

    public void Close() => Transition(Closed);

    /// <summary>
    /// Switches to Holding, then drains the ops already past Enter: when the returned task completes,
    /// no op is in flight. In-flight ops are expected to be short; the yield loop is the backstop for rare
    /// slowness, not the common path.
    /// </summary>
    public async Task HoldAsync(CancellationToken cancellationToken = default)
    {
        Transition(Holding);
        var spin = new SpinWait();
        // While Holding, a new Enter backs its count out again, so a zero here is not undone by
        // later entries.
        while (Volatile.Read(ref _inFlight) != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (spin.NextSpinWillYield)
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            else
                spin.SpinOnce();
        }
    }

    private void Transition(int state)
    {
        TaskCompletionSource<bool> old;
        lock (_transition)
        {
            // State is written before the signal is swapped, so a waiter woken by the old signal
            // reads the new state.
            Interlocked.Exchange(ref _state, state);
            old = Interlocked.Exchange(ref _changed, NewSignal());
        }
        // Waiters re-read the state after waking, so completing the replaced signal is sufficient.
        old.TrySetResult(true);
    }

    // RunContinuationsAsynchronously: resumed waiters must not run inline inside the transition.
    private static TaskCompletionSource<bool> NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
