/*
 * Stand-in for the game's event API (Vintagestory.API.Common IEventAPI, Vintagestory.API.Server
 * IServerEventAPI): tick listeners, delayed callbacks and main-thread tasks, and the server's
 * world, player and block events. HostTimers runs the timers over a clock that only moves when
 * the host calls Tick; the server events are raised by ServerApi's Raise methods.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public partial interface IEventAPI
    {
        /// <summary>Calls onGameTick every interval with the seconds since its last call; returns its id.</summary>
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        /// <summary>Calls the action once after the delay; returns its id.</summary>
        long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay);
        /// <summary>Runs the action on the main thread at the next tick.</summary>
        void EnqueueMainThreadTask(Action action, string code);
    }
}

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling);

    /// <summary>The stages a starting server passes, in order.</summary>
    public enum EnumServerRunPhase { GameReady, WorldReady }

    public partial interface IServerEventAPI : IEventAPI
    {
        event Action SaveGameLoaded;
        event Action GameWorldSave;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event BlockBreakDelegate BreakBlock;
        /// <summary>Runs the handler when the server reaches that phase.</summary>
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
    }
}

namespace Vintagestory.StandIn
{
    /// <summary>Timers over a clock in milliseconds that Tick moves forward.</summary>
    public class HostTimers : IEventAPI
    {
        class Timer
        {
            public long Id, Due, Last;
            public int Interval;
            public Action<float> Action;
        }

        readonly World world;
        readonly List<Timer> timers = new();
        readonly Queue<Action> tasks = new();
        long nextId = 1;

        public HostTimers(World world) { this.world = world; }

        /// <summary>The clock; the world's ElapsedMilliseconds follows it.</summary>
        public long Now { get; private set; }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var t = new Timer { Id = nextId++, Action = onGameTick, Interval = Math.Max(1, millisecondInterval), Last = Now };
            t.Due = Now + t.Interval + initialDelayOffsetMs;
            timers.Add(t);
            return t.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => timers.RemoveAll(t => t.Id == listenerId);

        public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay)
        {
            var t = new Timer { Id = nextId++, Action = OnTimePassed, Interval = 0, Last = Now, Due = Now + Math.Max(0, millisecondDelay) };
            timers.Add(t);
            return t.Id;
        }

        public void EnqueueMainThreadTask(Action action, string code) { lock (tasks) tasks.Enqueue(action); }

        /// <summary>
        /// Moves the clock ms forward, running every timer that falls due on the way in time order
        /// (a listener as often as its interval fits) and the queued main-thread tasks between them.
        /// </summary>
        public void Tick(int ms)
        {
            long end = Now + ms;
            RunTasks();
            while (true)
            {
                var t = timers.Where(x => x.Due <= end).OrderBy(x => x.Due).ThenBy(x => x.Id).FirstOrDefault();
                if (t == null) break;
                Advance(Math.Max(Now, t.Due));
                float dt = (Now - t.Last) / 1000f;
                t.Last = Now;
                if (t.Interval > 0) t.Due = Now + t.Interval;
                else timers.Remove(t);
                t.Action(dt);
                RunTasks();
            }
            Advance(end);
        }

        void Advance(long to)
        {
            world.HostCalendar.AddRealMilliseconds(to - Now);
            Now = to;
            world.ElapsedMilliseconds = to;
        }

        void RunTasks()
        {
            while (true)
            {
                Action a;
                lock (tasks) { if (tasks.Count == 0) return; a = tasks.Dequeue(); }
                world.TaskClock = System.Diagnostics.Stopwatch.StartNew();
                try { a(); } finally { world.TaskClock = null; }
            }
        }
    }
}
