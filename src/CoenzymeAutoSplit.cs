using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using LiveSplit.ASL;
using LiveSplit.Model;
using LiveSplit.Model.Comparisons;
using LiveSplit.Model.Input;

/// <summary>
/// Runs ASL scripts inside LiveSplit's own engine.
///
/// Protocol over stdin/stdout, one JSON object per line: each snapshot read
/// is applied to the timer model, the script is updated, and the actions the
/// script took are written back. The timer's event handlers record what the
/// script did.
/// </summary>
class CoenzymeAutoSplit
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly List<object> Actions = new List<object>();
    static bool syncing;
    public class ScriptContext
    {
        public string game_name;
        public string category_name;
        public string[] segments;
    }
    public class Snapshot
    {
        public int segments;
        public string phase;
        public int index;
        public ulong time;
        public bool loading;
        public bool manual_reset;
        public List<ulong?> splits;
    }
    static void Emit(string action)
    {
        if (!syncing)
            Actions.Add(new { kind = action });
    }
    static void SetTime(LiveSplitState state, ulong micros)
    {
        // Clamps to long.MaxValue / 10 so the conversion to 100 ns ticks cannot overflow; for
        // example, 1,500,000 µs becomes 15,000,000 ticks, which is 1.5 s.
        TimeSpan elapsed = TimeSpan.FromTicks((long)Math.Min(micros, 922337203685477580UL) * 10L);
        // Backdates the start so that real time elapsed since the start equals the snapshot time.
        state.AdjustedStartTime = TimeStamp.Now - elapsed;
        state.StartTimeWithOffset = state.AdjustedStartTime;
        state.SetGameTime(elapsed);
    }
    static void Sync(LiveSplitState state, TimerModel model, Snapshot snap)
    {
        // While this is set, timer events caused by replaying the snapshot are not reported as
        // script actions.
        syncing = true;
        try
        {
            // The run always keeps at least one segment.
            int want = Math.Max(1, snap.segments);
            while (state.Run.Count < want)
                state.Run.Add(new Segment("Segment " + (state.Run.Count + 1)));
            while (state.Run.Count > want)
                state.Run.RemoveAt(state.Run.Count - 1);

            if (snap.manual_reset)
                model.Reset(false);

            if (snap.phase == "not_running")
            {
                model.Reset(false);
                return;
            }
            if (state.CurrentPhase == TimerPhase.NotRunning)
                model.Start();

            // An index equal to the segment count means every split has been made.
            int target = Math.Min(snap.index, want);
            while (state.CurrentSplitIndex > target)
                model.UndoSplit();
            List<ulong?> known = snap.splits;
            while (state.CurrentSplitIndex < target)
            {
                // A split missing from the list, or null, is replayed as a skip.
                ulong? micros = state.CurrentSplitIndex < known.Count ? known[state.CurrentSplitIndex] : null;
                if (!micros.HasValue)
                    model.SkipSplit();
                else
                {
                    SetTime(state, Math.Max(1UL, micros.Value));
                    model.Split();
                }
            }

            // Set after the splits are replayed, because each replayed split moves the clock to
            // its own time.
            SetTime(state, snap.time);
            state.IsGameTimePaused = snap.loading;
        }
        finally
        {
            syncing = false;
        }
    }
    public static int Main(string[] args)
    {
        try
        {
            bool check = args.Length > 0 && args[0] == "--check";
            // With --check, only the script in args[1] is parsed, and the program exits with 0 if
            // parsing succeeds.
            ASLScript script = ASLParser.Parse(File.ReadAllText(args[check ? 1 : 0]));
            if (check)
                return 0;

            Run run = new Run(new StandardComparisonGeneratorsFactory());
            if (args.Length > 1)
            {
                ScriptContext context = Json.Deserialize<ScriptContext>(args[1]);
                run.GameName = context.game_name;
                run.CategoryName = context.category_name;
                foreach (string name in context.segments)
                    run.Add(new Segment(name));
            }
            if (run.Count == 0)
                run.Add(new Segment("Finish"));

            LiveSplitState state = new LiveSplitState(run, null, null, null, null);
            TimerModel model = new TimerModel { CurrentState = state };
            bool hasGameTime = HasGameTime(script);
            state.OnStart += (s, e) => Emit("start");
            state.OnSplit += (s, e) => {
                if (!syncing && hasGameTime)
                {
                    // The index has already advanced here, so subtracting one gives the segment
                    // just split.
                    TimeSpan? split = state.Run[state.CurrentSplitIndex - 1].SplitTime.GameTime;
                    if (split.HasValue)
                        Actions.Add(new { kind = "set_game_time", value = Math.Max(0L, split.Value.Ticks / 10L) });
                }
                Emit("split");
            };
            state.OnReset += (s, phase) => Emit("reset");
            state.OnUndoSplit += (s, e) => Emit("undo");
            state.OnSkipSplit += (s, e) => Emit("skip");

            script.RunStartup(state);
            try
            {
                string line;
                DateTime nextTick = DateTime.MinValue;
                while ((line = Console.ReadLine()) != null)
                {
                    Snapshot snap = Json.Deserialize<Snapshot>(line);
                    Actions.Clear();
                    Sync(state, model, snap);

                    // Taken before the update so that a loading change made by the script can be
                    // detected.
                    bool wasLoading = state.IsGameTimePaused;
                    // Updates are throttled to the script's refresh rate, and a snapshot that
                    // arrives sooner still gets a reply.
                    if (DateTime.UtcNow >= nextTick)
                    {
                        script.Update(state);
                        double refresh = script.RefreshRate;
                        // An unusable rate falls back to 60 Hz; the interval is kept between 1 and
                        // 1000 ms, so 60 Hz gives about 16.7 ms and 0.5 Hz gives 1000 ms.
                        if (double.IsNaN(refresh) || double.IsInfinity(refresh) || refresh <= 0)
                            refresh = 60;
                        nextTick = DateTime.UtcNow.AddMilliseconds(
                            Math.Max(1, Math.Min(1000, 1000 / refresh)));
                    }
                    if (wasLoading != state.IsGameTimePaused)
                        Actions.Add(new { kind = "set_loading", value = state.IsGameTimePaused });
                    if (hasGameTime)
                    {
                        Time now = state.CurrentTime;
                        if (now.GameTime.HasValue)
                            Actions.Add(new {
                                kind = "set_game_time",
                                value = Math.Max(0L, now.GameTime.Value.Ticks / 10L)
                            });
                    }

                    Console.WriteLine("CE_ASL " + Json.Serialize(new {
                        actions = Actions,
                        attached = Attached(script),
                        refresh_hz = script.RefreshRate
                    }));
                    // Flushed on every line so the reader receives each reply without waiting for
                    // a buffer to fill.
                    Console.Out.Flush();
                }
            }
            finally
            {
                script.RunShutdown(state);
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
    }
    static bool Attached(ASLScript script)
    {
        // Uses the first non-public Process field; if there is none, the result is false.
        foreach (FieldInfo field in typeof(ASLScript).GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic))
        {
            Process attached = field.GetValue(script) as Process;
            if (attached != null)
                return !attached.HasExited;
        }
        return false;
    }
    static bool HasGameTime(ASLScript script)
    {
        foreach (FieldInfo field in typeof(ASLScript).GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic))
        {
            ASLScript.Methods block = field.GetValue(script) as ASLScript.Methods;
            if (block != null)
                return !block.gameTime.IsEmpty;
        }
        return false;
    }
}
