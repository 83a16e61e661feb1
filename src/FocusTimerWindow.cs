/*
 * Runs a focus countdown whose progress is measured on a monotonic clock. Elapsed time is kept as
 * a banked amount plus the start mark of the current run. Each public operation first calls
 * Update, which moves a run that has reached its total to Completed and raises the event. Snapshot
 * reports the state, the remaining time clamped at zero, the total and the cycle count.
 */
using Microsoft.Web.WebView2.WinForms;

namespace Zenvora.Desktop;

internal enum FocusTimerState { Ready, Running, Paused, Completed }

internal sealed class FocusTimerStatusEventArgs(FocusTimerState state, TimeSpan remaining,
    TimeSpan total, int cycle) : EventArgs
{
    public FocusTimerState State { get; } = state;
    public TimeSpan Remaining { get; } = remaining;
    public TimeSpan Total { get; } = total;
    public int Cycle { get; } = cycle;
}

/// <summary>Pencereden bağımsız monotonik odak zamanlayıcısı. Anlık durum yalnız oturumda tutulur.</summary>
internal sealed class FocusTimerModel
{
    private readonly Func<TimeSpan> clock;
    /// <summary>
    /// Time banked from earlier runs; while Running, clock() minus startedAt is added on top of it.
    /// </summary>
    private TimeSpan elapsed;
    private TimeSpan startedAt;
    public FocusTimerState State { get; private set; } = FocusTimerState.Ready;
    public TimeSpan Total { get; private set; } = TimeSpan.FromMinutes(25);
    public int Cycle { get; private set; }
    public event EventHandler? Completed;

    /// <summary>
    /// The clock can be supplied by the caller; otherwise it defaults to a Stopwatch started at
    /// construction.
    /// </summary>
    public FocusTimerModel(Func<TimeSpan>? monotonicClock = null)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        clock = monotonicClock ?? (() => watch.Elapsed);
    }

    public FocusTimerStatusEventArgs Snapshot()
    {
        Update();
        return new(State, TimeSpan.FromTicks(Math.Max(0, (Total - CurrentElapsed()).Ticks)), Total, Cycle);
    }

    public bool Configure(int minutes)
    {
        // Accepts only 1 to 180 minutes. While a session is running or paused, it returns false
        // and keeps the current total.
        if (minutes is < 1 or > 180) throw new ArgumentOutOfRangeException(nameof(minutes));
        Update();
        if (State is FocusTimerState.Running or FocusTimerState.Paused) return false;
        Total = TimeSpan.FromMinutes(minutes);
        elapsed = TimeSpan.Zero;
        State = FocusTimerState.Ready;
        return true;
    }

    public void Start()
    {
        Update();
        if (State == FocusTimerState.Running) return;
        // Starting from Ready or Completed resets elapsed and counts a new cycle; resuming from
        // Paused keeps the banked time.
        if (State is FocusTimerState.Ready or FocusTimerState.Completed) { elapsed = TimeSpan.Zero; Cycle++; }
        startedAt = clock();
        State = FocusTimerState.Running;
    }

    public void Pause()
    {
        Update();
        if (State != FocusTimerState.Running) return;
        elapsed = CurrentElapsed();
        State = FocusTimerState.Paused;
    }

    public void Reset()
    {
        Update();
        elapsed = TimeSpan.Zero;
        State = FocusTimerState.Ready;
    }

    public void Update()
    {
        // Completion is detected only when something calls Update. Example: with a 25-minute
        // total, 20 minutes banked and a run started 6 minutes ago, elapsed is 26, which is at
        // least 25. Elapsed is clamped to 25, and the event fires once because the state leaves
        // Running.
        if (State != FocusTimerState.Running || CurrentElapsed() < Total) return;
        elapsed = Total;
        State = FocusTimerState.Completed;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A negative clock difference is clamped to zero.
    /// </summary>
    private TimeSpan CurrentElapsed() => State == FocusTimerState.Running
        ? elapsed + TimeSpan.FromTicks(Math.Max(0, (clock() - startedAt).Ticks))
        : elapsed;
}
