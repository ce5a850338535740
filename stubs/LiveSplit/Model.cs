// Stand-in for LiveSplit's timer model: only what CoenzymeAutoSplit and the ASL stand-in call.
using System;
using System.Collections.Generic;
using LiveSplit.Model.Comparisons;
using LiveSplit.Model.Input;

namespace LiveSplit.Model.Input
{
public delegate void EventHandlerT<T>(object sender, T value);
}

namespace LiveSplit.Model.Comparisons
{
public class StandardComparisonGeneratorsFactory
{
}
}

namespace LiveSplit.Model
{
public enum TimerPhase { NotRunning, Running, Ended, Paused }

public struct Time
{
    public TimeSpan? GameTime;
}

public class Segment
{
    public string Name;
    public Time SplitTime;
    public Segment(string name)
    {
        Name = name;
    }
}

public class Run : List<Segment>
{
    public string GameName;
    public string CategoryName;
    /// <summary>
    /// The factory is ignored here, while LiveSplit's Run uses it to set up its comparison
    /// generators.
    /// </summary>
    public Run(StandardComparisonGeneratorsFactory factory)
    {
    }
}

public class TimeStamp
{
    DateTime value;
    public static TimeStamp Now
    {
        get { return new TimeStamp { value = DateTime.UtcNow }; }
    }
    public static TimeStamp operator -(TimeStamp stamp, TimeSpan span)
    {
        return new TimeStamp { value = stamp.value - span };
    }
}

public class LiveSplitState
{
    public Run Run;
    public TimerPhase CurrentPhase;
    public int CurrentSplitIndex = -1;
    public TimeStamp AdjustedStartTime;
    public TimeStamp StartTimeWithOffset;
    public bool IsGameTimePaused;
    public Time CurrentTime;
    public EventHandler OnStart, OnSplit, OnSkipSplit, OnUndoSplit;
    public EventHandlerT<TimerPhase> OnReset;
    /// <summary>
    /// Only the run is stored; the form, layout and settings arguments are discarded, unlike
    /// LiveSplit, which keeps them on the state.
    /// </summary>
    public LiveSplitState(Run run, object form, object layout, object layoutSettings, object settings)
    {
        Run = run;
    }
    public void SetGameTime(TimeSpan? gameTime)
    {
        CurrentTime.GameTime = gameTime;
    }
}

public class TimerModel
{
    public LiveSplitState CurrentState;
    public void Start()
    {
        LiveSplitState state = CurrentState;
        if (state.CurrentPhase != TimerPhase.NotRunning)
            return;
        state.CurrentPhase = TimerPhase.Running;
        state.CurrentSplitIndex = 0;
        state.AdjustedStartTime = TimeStamp.Now;
        state.OnStart?.Invoke(this, null);
    }
    public void Split()
    {
        Next(CurrentState.CurrentTime, CurrentState.OnSplit);
    }
    public void SkipSplit()
    {
        Next(new Time(), CurrentState.OnSkipSplit);
    }
    void Next(Time time, EventHandler done)
    {
        LiveSplitState state = CurrentState;
        if (state.CurrentPhase != TimerPhase.Running && state.CurrentPhase != TimerPhase.Paused)
            return;
        state.Run[state.CurrentSplitIndex].SplitTime = time;
        if (++state.CurrentSplitIndex == state.Run.Count)
            state.CurrentPhase = TimerPhase.Ended;
        done?.Invoke(this, null);
    }
    public void UndoSplit()
    {
        LiveSplitState state = CurrentState;
        if (state.CurrentPhase == TimerPhase.NotRunning || state.CurrentSplitIndex <= 0)
            return;
        state.Run[--state.CurrentSplitIndex].SplitTime = new Time();
        if (state.CurrentPhase == TimerPhase.Ended)
            state.CurrentPhase = TimerPhase.Running;
        state.OnUndoSplit?.Invoke(this, null);
    }
    /// <summary>
    /// The updateSplits argument is ignored here. In LiveSplit, true also records the attempt in
    /// history and best times before the splits are cleared.
    /// </summary>
    public void Reset(bool updateSplits)
    {
        LiveSplitState state = CurrentState;
        TimerPhase phase = state.CurrentPhase;
        if (phase == TimerPhase.NotRunning)
            return;
        state.CurrentPhase = TimerPhase.NotRunning;
        state.CurrentSplitIndex = -1;
        foreach (Segment segment in state.Run)
            segment.SplitTime = new Time();
        state.SetGameTime(null);
        state.OnReset?.Invoke(this, phase);
    }
}
}
