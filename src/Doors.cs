/*
 * Decides whether a creature may operate a door, and toggles the door on the server. Check rejects
 * doors that are not hand-openable, story-locked, marked as traps or locked by reinforcement. It
 * covers both behaviour-based doors and legacy BlockBaseDoor blocks, whose open methods are
 * reached by reflection. Set repeats that check, acts only when the state must change, and counts
 * each success in Opened or Closed.
 */
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Entity = Vintagestory.API.Common.Entities.Entity;

namespace PelsaBex
{
    // Открытие и закрытие дверей существами: учитывает ригель, сюжетные замки и ловушки.
    public static class Doors
    {
        /// <summary>
        /// Counters of successful Set calls, split by direction; nothing here resets them.
        /// </summary>
        internal static int Opened, Closed;

        // старые двери (BlockBaseDoor) — через отражение
        readonly static MethodInfo legacyOpen = typeof(BlockBaseDoor).GetMethod("Open",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// Toggles the connected door of a pair. The field may be null, hence the ?.Invoke in Set.
        /// </summary>
        readonly static MethodInfo legacyPair = typeof(BlockBaseDoor).GetMethod("TryOpenConnectedDoor",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        // Дверь в самой клетке или клеткой ниже.
        public static BlockPos Usable(IWorldAccessor w, BlockPos p, string ownerUid)
        {
            if (w is null || p is null) return null;
            // Tries dy 0 and then -1, returning the first cell that passes, so a door in the cell
            // itself wins over one below.
            for (int dy = 0; dy >= -1; dy--)
            {
                var hit = p.AddCopy(0, dy, 0);
                if (Check(w, hit, ownerUid)) return hit;
            }
            return null;
        }

        static bool Check(IWorldAccessor w, BlockPos p, string ownerUid)
        {
            var block = w.BlockAccessor.GetBlock(p);
            if (block is null || block.Id == 0) return false;

            // Reinforcement is checked at both bh.Pos and p, since the asked cell need not be the
            // behaviour's own position.
            var bh = BlockBehaviorDoor.getDoorAt(w, p);
            if (bh is not null)
            {
                if (bh.doorBh is not null && !bh.doorBh.handopenable) return false;
                if (bh.StoryLockedCode is not null) return false; // сюжетный замок
                // When the attribute is missing, the lifted comparison is false, so the door is
                // allowed.
                if (bh.Block?.Attributes?["breakOnTriggerChance"].AsFloat() > 0) return false; // срабатывающая ловушка
                return !Locked(w, bh.Pos, ownerUid) && !Locked(w, p, ownerUid);
            }

            if (block is BlockBaseDoor legacy)
            {
                if (legacyOpen is null) return false;        // метод не найден — двери не трогаем
                if (legacy.Attributes?["breakOnTriggerChance"].AsFloat() > 0) return false; // срабатывающая ловушка
                return !Locked(w, p, ownerUid);
            }
            return false;
        }

        static bool Locked(IWorldAccessor w, BlockPos p, string ownerUid)
        {
            var rein = w.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>()?.GetReinforcment(p);
            // A missing or unlocked reinforcement never blocks; a locked one blocks unless
            // DoorGroups.Allows accepts the owner.
            return rein is not null && rein.Locked && !DoorGroups.Allows(ownerUid, rein.GroupUid);
        }

        public static bool IsOpen(IWorldAccessor w, BlockPos p)
        {
            var bh = BlockBehaviorDoor.getDoorAt(w, p);
            if (bh is not null) return bh.Opened;
            return w.BlockAccessor.GetBlock(p) is BlockBaseDoor d && d.IsOpened();
        }

        // Открывает или закрывает дверь; только на сервере.
        public static bool Set(IWorldAccessor w, BlockPos p, bool open, string ownerUid)
        {
            // Server only. A false result means nothing was changed.
            if (w is null || w.Side != EnumAppSide.Server || p is null) return false;
            if (!Check(w, p, ownerUid) || IsOpen(w, p) == open) return false;

            try
            {
                var bh = BlockBehaviorDoor.getDoorAt(w, p);
                if (bh is not null) { bh.ToggleDoorState(null, open); }
                else if (w.BlockAccessor.GetBlock(p) is BlockBaseDoor d)
                {
                    // The same Open method is invoked for both directions; the IsOpen guard above
                    // ensures a call only when the state must flip. The sound comes from
                    // triggerSound in the block's domain and carries 32 blocks.
                    legacyOpen.Invoke(d, new object[] { w, null, p });   // ригель уже проверен в Locked
                    w.PlaySoundAt(AssetLocation.Create(d.Attributes?["triggerSound"].AsString("sounds/block/door") ?? "sounds/block/door", d.Code.Domain),
                        p, 0, null, true, 32);
                    // Blocks whose first code part is roughhewnfencegate skip the paired-door
                    // toggle.
                    if (d.FirstCodePart() != "roughhewnfencegate") legacyPair?.Invoke(d, new object[] { w, null, p });
                }
                else return false;
            }
            catch (Exception e)
            {
                // A thrown toggle is logged and not counted.
                w.Logger.Warning("[pelsabex] дверь {0}: {1}", p, e.Message);
                return false;
            }

            if (open) Opened++; else Closed++;
            return true;
        }
    }
}
