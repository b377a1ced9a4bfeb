/*
 * Stand-in for the game's calendar (Vintagestory.API.Common IGameCalendar): the world's time in
 * game hours. It moves when the host's clock ticks, at SpeedOfTime * CalendarSpeedMul game seconds
 * per real second, and when a caller adds hours.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    public partial interface IGameCalendar
    {
        double TotalHours { get; }
        float SpeedOfTime { get; }
        float CalendarSpeedMul { get; }
        /// <summary>Moves the time forward by that many game hours.</summary>
        void Add(float hours);
    }
}

namespace Vintagestory.StandIn
{
    public class GameCalendar : IGameCalendar
    {
        public double TotalHours { get; set; }
        public float SpeedOfTime { get; set; } = 60;
        public float CalendarSpeedMul { get; set; } = 0.5f;

        public void Add(float hours) => TotalHours += hours;

        /// <summary>Real time passed on the host clock, turned into game hours.</summary>
        public void AddRealMilliseconds(long ms) => TotalHours += ms / 1000.0 * SpeedOfTime * CalendarSpeedMul / 3600.0;
    }
}
