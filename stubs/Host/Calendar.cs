/*
 * Stand-in for the game's calendar (Vintagestory.API.Common IGameCalendar): the world's time in
 * game hours. It moves when the host's clock ticks, at SpeedOfTime * CalendarSpeedMul game seconds
 * per real second, and when a caller adds hours. As in the game, a new world starts on the first
 * day of May of its first year (24-hour days, 9 days a month by default); a loaded save keeps its
 * own time.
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
        /// <summary>The game's default world config: 24 hours a day, 9 days a month; May is the fifth month.</summary>
        public const int HoursPerDay = 24, DaysPerMonth = 9, StartMonth = 5;

        public double TotalHours { get; set; } = (StartMonth - 1) * DaysPerMonth * HoursPerDay;
        public float SpeedOfTime { get; set; } = 60;
        public float CalendarSpeedMul { get; set; } = 0.5f;

        public void Add(float hours) => TotalHours += hours;

        /// <summary>Real time passed on the host clock, turned into game hours.</summary>
        public void AddRealMilliseconds(long ms) => TotalHours += ms / 1000.0 * SpeedOfTime * CalendarSpeedMul / 3600.0;
    }
}
