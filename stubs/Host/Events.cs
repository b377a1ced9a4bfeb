/*
 * Stand-in for the game's event API (Vintagestory.API.Common.IEventAPI): tick listeners that run
 * every so many milliseconds of world time, and tasks queued to run on the main thread. The
 * host's tick loop drives them through EventApi.Tick.
 */
namespace Vintagestory.API.Common
{
    public partial interface IEventAPI
    {
        /// <summary>Calls the listener with the seconds since its last call, every interval ms; returns its id.</summary>
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        /// <summary>Runs the action on the next tick of the main thread.</summary>
        void EnqueueMainThreadTask(Action action, string code);
    }
}

namespace Vintagestory.StandIn
{
    using Vintagestory.API.Common;

    /// <summary>Tick listeners and queued tasks, run by Tick at the given world time.</summary>
    public partial class EventApi : IEventAPI
    {
        class Listener { public Action<float> Action; public int Interval; public long Last, Next; }

        readonly Dictionary<long, Listener> listeners = new();
        readonly Queue<Action> queued = new();
        long nextId = 1, now;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            listeners[nextId] = new Listener { Action = onGameTick, Interval = millisecondInterval, Last = now, Next = now + millisecondInterval + initialDelayOffsetMs };
            return nextId++;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

        public void EnqueueMainThreadTask(Action action, string code) => queued.Enqueue(action);

        /// <summary>Runs the queued tasks, then every listener that is due at nowMs.</summary>
        public void Tick(long nowMs)
        {
            now = nowMs;
            while (queued.Count > 0) queued.Dequeue()();
            foreach (var (id, l) in listeners.ToList())
            {
                if (!listeners.ContainsKey(id) || l.Next > nowMs) continue;
                float dt = (nowMs - l.Last) / 1000f;
                l.Last = nowMs;
                l.Next = nowMs + l.Interval;
                l.Action(dt);
            }
        }
    }
}
