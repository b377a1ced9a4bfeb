/*
 * Stand-in for the game's land claims (Vintagestory.API.Common IClaimAPI, LandClaim): a list of
 * claims, each over a few boxes. A player may do anything outside every claim, and inside one only
 * if they own it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.MathTools
{
    /// <summary>A box of whole cells; the start corner is inside, the end corner just outside.</summary>
    public partial class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
        }

        public bool Contains(BlockPos pos)
            => pos.X >= X1 && pos.X < X2 && pos.Y >= Y1 && pos.Y < Y2 && pos.Z >= Z1 && pos.Z < Z2;
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>Land owned by one player.</summary>
    public partial class LandClaim
    {
        public List<Cuboidi> Areas = new();
        public string OwnedByPlayerUid;
        public string LastKnownOwnerName;
        public string Description;
    }

    public partial interface IClaimAPI
    {
        List<LandClaim> All { get; }
        void Add(LandClaim claim);
        bool Remove(LandClaim claim);
        /// <summary>Whether the player may do that at the position.</summary>
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }
}

namespace Vintagestory.StandIn
{
    public class ClaimList : IClaimAPI
    {
        public List<LandClaim> All { get; } = new();

        public void Add(LandClaim claim) => All.Add(claim);
        public bool Remove(LandClaim claim) => All.Remove(claim);

        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
            => All.Where(c => c.Areas.Any(a => a.Contains(pos))).All(c => c.OwnedByPlayerUid == player?.PlayerUID);
    }
}
