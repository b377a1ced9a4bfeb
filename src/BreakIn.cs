/*
 * Runs on a server block break to set off alarms at reinforced blocks. Creative and spectator
 * players, unreinforced blocks, the reinforcement's owner and, in some cases, its group members
 * are skipped. For the rest, Report asks nearby workers to raise an alarm. A worker must be alive,
 * have BreakIn set, not be a crafter or a friend of the thief, share the thief's dimension and see
 * either the thief or the block. Alarms keeps a running total over all calls.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex;

public static class BreakIn
{

    internal static int Alarms;

    public static void OnBreakBlock(IServerPlayer byPlayer, BlockSelection sel, ref float dropMul, ref EnumHandling handling)
    {
        if (byPlayer?.Entity == null || sel?.Position == null) return;
        EnumGameMode? mode = byPlayer.WorldData?.CurrentGameMode;
        if (mode == EnumGameMode.Creative || mode == EnumGameMode.Spectator) return;

        IWorldAccessor w = byPlayer.Entity.World;
        BlockReinforcement rf = w.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>(true)?.GetReinforcment(sel.Position);
        // Blocks without reinforcement or with zero strength raise nothing.
        if (rf == null || rf.Strength <= 0) return;

        // The owner check uses the uid from People.Who rather than always the player's uid;
        // group membership is only honoured when that uid equals the player's uid.
        string pid = People.Who(byPlayer).Uid;
        bool actingAsOther = pid != byPlayer.PlayerUID;

        if (rf.PlayerUID != null && rf.PlayerUID == pid) return;
        if (!actingAsOther && rf.GroupUid != 0 && byPlayer.GetGroup(rf.GroupUid) != null) return;

        Report(w, byPlayer.Entity, sel.Position);
    }

    public static int Report(IWorldAccessor w, Entity thief, BlockPos pos)
    {
        float rad = SubjectsConfig.Current.AlarmRange;
        // An AlarmRange of zero or below disables alarms.
        if (rad <= 0f || thief == null || !thief.Alive) return 0;

        int n = 0;
        Vec3d at = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
        // The search box is rad wide and half as tall, e.g. AlarmRange 16 gives 16 horizontally
        // and 8 vertically.
        foreach (Entity e in w.GetEntitiesAround(at, rad, rad / 2f, x => x is EntitySubject))
        {
            if (e is not EntitySubject s || !s.Alive || !s.BreakIn) continue;
            if (Roles.IsCrafter(s.Role)) continue;
            if (s.IsFriend(thief)) continue;
            if (s.Pos.Dimension != thief.Pos.Dimension) continue;
            if (!(Sees(s, thief) || SeesBlock(s, pos))) continue;
            // Only alarms that RaiseAlarm accepts are counted.
            if (s.RaiseAlarm(thief, pos)) n++;
        }

        Alarms += n;
        return n;
    }

    /// <summary>
    /// Casts a ray from the worker's eye to the block centre that stops on any block with collision
    /// boxes and ignores entities. The block counts as seen if nothing is hit, or if the hit is in
    /// the same column within one height, e.g. target (10,64,10) and hit (10,65,10) pass, while hit
    /// (11,64,10) fails.
    /// </summary>
    public static bool SeesBlock(EntityAgent self, BlockPos pos)
    {
        Vec3d from = self.Pos.XYZ.Add(0, self.LocalEyePos.Y, 0);
        Vec3d to = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
        BlockSelection hit = null;
        EntitySelection skipEs = null;
        IBlockAccessor ba = self.World.BlockAccessor;
        self.World.RayTraceForSelection(
            from, to, ref hit, ref skipEs,
            (p, b) => { Cuboidf[] cs = b.GetCollisionBoxes(ba, p); return cs != null && cs.Length > 0; },
            x => false);
        BlockPos h = hit?.Position;
        return h == null || (h.X == pos.X && h.Z == pos.Z && System.Math.Abs(h.Y - pos.Y) <= 1);
    }

    public static bool Sees(EntityAgent self, Entity target)
    {
        Vec3d from = self.Pos.XYZ.Add(0, self.LocalEyePos.Y, 0);
        // Aims at the target's eye height, or 80% of its collision box height when that eye height
        // is zero.
        Vec3d to = target.Pos.XYZ.Add(0, target.LocalEyePos.Y > 0 ? target.LocalEyePos.Y : target.CollisionBox.Y2 * 0.8, 0);
        BlockSelection hit = null;
        EntitySelection skipEs = null;
        IBlockAccessor ba = self.World.BlockAccessor;
        self.World.RayTraceForSelection(
            from, to, ref hit, ref skipEs,
            (p, b) => { Cuboidf[] cs = b.GetCollisionBoxes(ba, p); return cs != null && cs.Length > 0; },
            x => false);
        // Only an unobstructed ray counts as seeing; any solid block in between blocks sight.
        return hit == null;
    }

}
