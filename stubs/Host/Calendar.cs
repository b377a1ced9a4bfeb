/*
 * Stand-in for the game's calendar (Vintagestory.API.Common.IGameCalendar): the world's total
 * hours, advanced by the host's tick loop.
 */
namespace Vintagestory.API.Common
{
    public partial interface IGameCalendar
    {
        /// <summary>In-game hours since the world began.</summary>
        double TotalHours { get; }
    }
}

namespace Vintagestory.StandIn
{
    public partial class GameCalendar : Vintagestory.API.Common.IGameCalendar
    {
        public double TotalHours { get; set; }
    }
}
