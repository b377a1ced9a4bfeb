/*
 * A per-creature helper whose Tick takes the frame time. Every 0.2 s it opens at most one door
 * just ahead on the active path and records it with an age. A recorded door is closed once it is
 * older than 1.5 s, the creature has moved away and the doorway is empty. Records are forgotten
 * after 30 s.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Essentials;
using Vintagestory.GameContent;
using Entity = Vintagestory.API.Common.Entities.Entity;

namespace PelsaBex
{
    // Открывает дверь на пути существа и позже закрывает те, что открыл сам.
    // Проверка — раз в 0.2 с.
    public class DoorOpener
    {
        // открывал сам — закроет сам, как только будет свободен проход
        readonly List<(BlockPos pos, float age)> mine = new();

        /// <summary>
        /// Time since the last check; any overshoot past 0.2 s is discarded on reset.
        /// </summary>
        float acc;

        public void Tick(EntityAgent e, float dt)
        {
            // возраст своих открытых дверей растёт каждый кадр
            for (int i = 0; i < mine.Count; i++) mine[i] = (mine[i].pos, mine[i].age + dt);

            if ((acc += dt) < 0.2f) return;
            acc = 0;

            var w = e.World;
            TryOpenAhead(e, w);

            // закрывает за собой; старше 30 с — забывает
            for (int i = mine.Count - 1; i >= 0; i--)
            {
                var (p, age) = mine[i];
                // Records are dropped after 30 s whether the door is open or shut.
                if (age > 30f) { mine.RemoveAt(i); continue; }
                // только что открыл или ещё рядом — не закрывает
                if (age < 1.5f) continue;
                double dx = p.X + 0.5 - e.Pos.X, dz = p.Z + 0.5 - e.Pos.Z;
                // Example: a door centre 1.5 blocks away horizontally gives 2.25 < 4.84, so the
                // door stays open.
                if (dx * dx + dz * dz < 2.2 * 2.2 && System.Math.Abs(p.Y - e.Pos.Y) < 3) continue;

                // An occupied doorway keeps its record and is retried at the next check.
                if (Occupied(w, p)) continue;         // в проёме кто-то стоит
                if (Doors.IsOpen(w, p)) Doors.Set(w, p, false, Owner(e));
                // The record is removed whether or not Set succeeded, so a door someone else
                // already shut is simply dropped.
                mine.RemoveAt(i);
            }
        }

        // Владелец — для проверки ригеля
        static string Owner(EntityAgent e) => (e as EntitySubject)?.OwnerUid;

        // в проёме живое существо
        static bool Occupied(IWorldAccessor w, BlockPos p)
        {
            var center = new Vec3d(p.X + 0.5, p.Y + 0.5, p.Z + 0.5);
            // Any living agent within 1.1 blocks horizontally and 1.5 vertically of the cell
            // centre counts.
            return w.GetNearestEntity(center, 1.1f, 1.5f, x => x.Alive && x is EntityAgent) != null;
        }

        // Дверь впереди по ходу пути: в соседней клетке к цели пути или в своей.
        // Только у самой грани клетки и когда тело её пересекает.
        void TryOpenAhead(EntityAgent e, IWorldAccessor w)
        {
            var pt = e.GetBehavior<EntityBehaviorTaskAI>()?.PathTraverser;
            if (pt is not { Active: true }) return;
            var target = pt.CurrentTarget;
            if (target is null) return;

            double dx = target.X - e.Pos.X, dz = target.Z - e.Pos.Z;
            // When the path target is within 0.1 blocks horizontally, there is no direction to
            // look ahead in.
            if (dx * dx + dz * dz < 0.01) return;

            var cur = new BlockPos((int)Math.Floor(e.Pos.X), (int)Math.Floor(e.Pos.Y + 0.01), (int)Math.Floor(e.Pos.Z), e.Pos.Dimension);
            // The cell ahead lies along the dominant horizontal axis, and ties go to X.
            var ahead = Math.Abs(dx) >= Math.Abs(dz) ? cur.AddCopy(Math.Sign(dx), 0, 0) : cur.AddCopy(0, 0, Math.Sign(dz));
            // расстояние до грани клетки по ходу движения
            double face = Math.Abs(dx) >= Math.Abs(dz) ? (dx > 0 ? cur.X + 1 : cur.X) - e.Pos.X
                                                        : (dz > 0 ? cur.Z + 1 : cur.Z) - e.Pos.Z;
            // Example: moving +X at X = 10.05 gives face 0.95, so it waits; at X = 10.3, face is
            // 0.7 and it proceeds.
            if (Math.Abs(face) > 0.9) return;

            var ba = Ground.Of(w.BlockAccessor);
            if (!Ground.BodyCrosses(ba, cur, ahead)) return;

            // The cell ahead is tried before the creature's own cell, and the loop stops after the
            // first door opened.
            foreach (var inCell in new[] { ahead, cur })
            {
                var door = Doors.Usable(w, inCell, Owner(e));
                if (door is null || Doors.IsOpen(w, door) || !Doors.Set(w, door, true, Owner(e))) continue;
                mine.Add((door, 0f));
                return;
            }
        }
    }
}
