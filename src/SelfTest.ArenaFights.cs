/*
 * Runs scripted combat arenas inside the command handler and collects a Bout of statistics from
 * each. Fight ticks the brains and then the motion of subjects, mobs and their arrows at 30 ticks
 * a second. Each tick it records damage per fighter, split into melee and ranged by whether an
 * opponent stood close, plus arrow flight, hits and misses, distance from post and active AI
 * tasks, and it logs a summary at the end. Each arena method clears a 32×32 area, spawns fighters,
 * runs Fight and asserts on the Bout with Check. It must then call Clear so bodies, beds, items
 * and arrows do not leak into the next arena.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace PelsaBex;

public static partial class SelfTest
{
    private sealed partial class ArenaBench
    {
        /// <summary>
        /// Арена: подданные и враг на одной ровной площадке, без игроков. Тики сущностей
        /// крутятся здесь же — в обработчике команды.
        /// stop — досрочный конец; script — сценарий по тикам; frozen — кого держать на месте;
        /// wallX — координата стены для стрел.
        /// </summary>
        internal Bout Fight(string label, IEnumerable<EntitySubject> subs, IEnumerable<Entity> mobs, int maxTicks,
                   Func<int, bool> stop = null, Action<int> script = null, IEnumerable<Entity> frozen = null,
                   double wallX = double.NaN)
        {
            // Subjects are listed before mobs in all, so all[0] is the first subject whenever one
            // is given; with no entities at all the later all[0] lookup throws.
            var b = new Bout();
            var all = new List<Entity>(subs); all.AddRange(mobs);
            // A null frozen list means no one is held.
            var held = new HashSet<long>((frozen ?? Enumerable.Empty<Entity>()).Select(x => x.EntityId));
            foreach (var e in all)
            {
                // Post stays null for mobs, so MaxFromPost is only tracked for subjects.
                var f = new Fighter { E = e, Name = Name(e), Post = (e as EntitySubject)?.PostPos };
                // Both baselines start from spawn health, so damage on the first tick is measured
                // against it.
                f.Hp0 = f.LastHp = f.Hp;
                f.LastPos = e.Pos.XYZ.Clone();
                b.F.Add(f);
            }
            // Centre for adopting projectiles; it is fixed at the start position and does not
            // follow the fighters.
            var spot = all[0].Pos.XYZ.Clone();
            var arrows = new Dictionary<long, Entity>();
            var hit = new HashSet<long>();
            var stuckSeen = new HashSet<long>();
            var inWall = new HashSet<long>();
            // Per arrow: distance to the target's box, height above the target, speed and tick,
            // kept at its nearest approach.
            var closest = new Dictionary<long, (double, double, double, int)>();
            // The counter is static and only grows, so the difference at the end gives this
            // arena's blocked friendly hits.
            int blocked0 = EntitySubject.FriendHitsBlocked;
            for (int t = 0; t < maxTicks; t++)
            {
                var sw = Stopwatch.StartNew();
                // Партиции сущностей — раз в шесть тиков.
                if (arenaTick++ % 6 == 0) partTick?.Invoke(partSys, new object[] { 0.2f });
                // Every live projectile within 80 blocks horizontally is adopted once and ticked
                // from then on, whoever fired it, but only subject-fired ones count as fired.
                foreach (var x in w.LoadedEntities.Values)
                    if (x is IProjectile p && x.Alive && !x.ShouldDespawn && !arrows.ContainsKey(x.EntityId)
                        && x.Pos.HorDistanceTo(spot) < 80)
                    {
                        arrows[x.EntityId] = x;
                        if (p.FiredBy is EntitySubject) b.ArrowsFired++;
                    }
                // The script runs before any ticking, so whatever it changes is seen by this
                // tick's brains.
                script?.Invoke(t);
                foreach (var e in all)
                    if (e.Alive)
                        if (held.Contains(e.EntityId)) e.State = EnumEntityState.Active;
                        else if (e is EntitySubject)
                        {
                            // Only subject brain time is measured: SubjMs over SubjTicks gives the
                            // average, SubjMaxMs the worst tick.
                            var tick = Stopwatch.StartNew();
                            TickSubject(e, 1f / 30);
                            double ms = tick.Elapsed.TotalMilliseconds;
                            b.SubjMs += ms; b.SubjTicks++; b.SubjMaxMs = Math.Max(b.SubjMaxMs, ms);
                        }
                        else TickSubject(e, 1f / 30);
                foreach (var a in arrows.Values)
                    if (a.Alive && !a.ShouldDespawn)
                        TickSubject(a, 1f / 30);
                // Сначала мозги всех, потом передвижение — иначе ИИ мобов видит: цель ушла,
                // а «смотрю дальше» уже случилось («мимо» у дальних лучников).
                foreach (var e in all)
                    if (e.Alive && !held.Contains(e.EntityId))
                        TickPhysics(e, 1f / 30);
                foreach (var a in arrows.Values)
                    if (a.Alive && !a.ShouldDespawn)
                        TickPhysics(a, 1f / 30);
                {
                    // След стрелы: как близко к цели она прошла, на какой высоте и с какой скоростью.
                    var tgt = b.F.FirstOrDefault(x => !(x.E is EntitySubject))?.E;
                    if (tgt != null)
                        foreach (var a in arrows.Values)
                            if (a.Alive && (a as IProjectile)?.FiredBy is EntitySubject)
                            {
                                double d = tgt.CollisionBox.ToDouble().Translate(tgt.Pos.X, tgt.Pos.Y, tgt.Pos.Z)
                                    .ShortestDistanceFrom(a.Pos.XYZ);
                                // A strictly smaller distance replaces the record, so on a tie the
                                // earlier tick is kept.
                                if (!closest.TryGetValue(a.EntityId, out var c) || d < c.Item1)
                                    closest[a.EntityId] = (d, a.Pos.Y - tgt.Pos.Y, a.Pos.Motion.Length(), t);
                            }
                }
                // Промах виден только в момент, когда стрела легла в блок.
                foreach (var a in arrows.Values)
                    if (a.WatchedAttributes.GetBool("stuck", false) && (a as IProjectile)?.FiredBy is EntitySubject fired
                        && !(a is EntityProjectileBase pp && pp.EntityHit) && stuckSeen.Add(a.EntityId))
                    {
                        // stuckSeen makes each stuck arrow report once; arrows with EntityHit are
                        // left out, because they stuck in an entity.
                        var tgt = b.F.FirstOrDefault(x => !(x.E is EntitySubject))?.E;
                        if (tgt != null)
                        {
                            // Horizontal unit direction from the shooter's current position to the
                            // target. Example: shooter at (4,0,16), target at (26,0,16) gives fwd
                            // (1,0,0); an arrow lying at (28,1,17) has off (2,1,1), so along 2.0,
                            // aside 1.0, height 1.0.
                            var fwd = tgt.Pos.XYZ - fired.Pos.XYZ; fwd.Y = 0; fwd.Length(); fwd.Normalize();
                            var off = a.Pos.XYZ - tgt.Pos.XYZ;
                            double along = off.X * fwd.X + off.Z * fwd.Z;     // > 0 — дальше цели лёг
                            double aside = -off.X * fwd.Z + off.Z * fwd.X;    // сбоку от линии выстрела
                            b.Misses.Append($" ({along:0.0};{aside:0.0};{off.Y:0.0})");
                        }
                    }
                // Попал — лёг в цель (EntityHit).
                foreach (var a in arrows.Values)
                    if (a is EntityProjectileBase pb && pb.EntityHit && (a as IProjectile)?.FiredBy is EntitySubject && hit.Add(a.EntityId))
                        b.ArrowsHit++;
                // «Вошла в стену» — по координате стены.
                if (!double.IsNaN(wallX))
                    foreach (var a in arrows.Values)
                        if (!inWall.Contains(a.EntityId) && a.WatchedAttributes.GetBool("stuck", false)
                            && (a as IProjectile)?.FiredBy is EntitySubject)
                        {
                            // Every stuck subject arrow is marked once wherever it landed, but it
                            // counts as in the wall only if its X lies within 1.3 of wallX.
                            inWall.Add(a.EntityId);
                            if (Math.Abs(a.Pos.X - wallX) < 1.3) b.ArrowsInWall++;
                        }
                foreach (var f in b.F)
                {
                    var e = f.E;
                    float hp = f.Hp;
                    // The 0.001 margin ignores float noise; a rise in health updates LastHp
                    // without counting anything.
                    if (hp < f.LastHp - 0.001f)
                    {
                        float dh = f.LastHp - hp;
                        f.Taken += dh; f.Hits++;
                        // A loss counts as ranged when no living fighter of the other side
                        // (subject against non-subject) stands within 3.2 blocks. Example: a wolf
                        // 10 blocks from the archer losing 4 hp adds 4 to RangedTaken.
                        if (!b.F.Any(new Reach { f = f, e = e }.IsFoeInReach))
                        { f.RangedTaken += dh; f.RangedHits++; }
                    }
                    f.LastHp = hp;
                    // Only the first tick at which the fighter is seen dead is stored.
                    if (!e.Alive && f.DiedAt < 0) f.DiedAt = t;
                    if (e.Alive)
                    {
                        // Post is a block position; adding 0.5 on X and Z measures from the block
                        // centre, horizontally only.
                        if (f.Post != null) f.MaxFromPost = Math.Max(f.MaxFromPost, e.Pos.HorDistanceTo(f.Post.ToVec3d().Add(0.5, 0, 0.5)));
                        f.MinY = Math.Min(f.MinY, e.Pos.Y);
                        f.MaxY = Math.Max(f.MaxY, e.Pos.Y);
                        if (e is EntitySubject s)
                        {
                            var tm = s.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager;
                            // Кто сколько времени владелец слота — определяет, кто кого глушит.
                            string who = string.Join("+", tm?.ActiveTasksBySlot?.Where(x => x != null).Select(x => x.Id ?? x.GetType().Name) ?? Enumerable.Empty<string>());
                            if (who.Length == 0) who = "-";
                            f.TaskTicks[who] = f.TaskTicks.TryGetValue(who, out int cnt) ? cnt + 1 : 1;
                            // Once a second: if a seek task is active and the subject moved less
                            // than 0.3 blocks (square 0.09), IdleSeek grows by 30 ticks, otherwise
                            // it resets; IdleSeekMax keeps the longest run.
                            if (t % 30 == 0)
                            {
                                // Стоит, а в задачах всё ещё «seek»?
                                bool seek = tm?.ActiveTasksBySlot?.Any(x => x is AiTaskSubjectSeek) == true;
                                bool stand = e.Pos.XYZ.SquareDistanceTo(f.LastPos) < 0.09;   // движением меньше 0.3
                                f.IdleSeek = seek && stand ? f.IdleSeek + 30 : 0;
                                f.IdleSeekMax = Math.Max(f.IdleSeekMax, f.IdleSeek);
                                f.LastPos = e.Pos.XYZ.Clone();
                            }
                        }
                    }
                }
                // Контроль: где каждый и что держит каждая задача — раз в две секунды.
                if (t % 60 == 0)
                {
                    // t / 30 is whole seconds; positions below are written relative to at.
                    b.Timeline.Append($"[{t / 30}с]");
                    foreach (var f in b.F.Where(x => x.E.Alive))
                    {
                        var p = f.E.Pos;
                        b.Timeline.Append($" {f.Name} {p.X - at.X:0.0},{p.Y - at.Y:0.0},{p.Z - at.Z:0.0} hp{f.Hp:0}");
                        if (f.E is EntitySubject s)
                        {
                            var tm = s.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager;
                            b.Timeline.Append(" " + string.Join("+", tm?.ActiveTasksBySlot?.Where(x => x != null).Select(x => x.Id) ?? Enumerable.Empty<string>()));
                            if (s.InFight) b.Timeline.Append("!" + s.FightBy);
                            var seek = tm != null ? tm.AllTasks.OfType<AiTaskSubjectSeek>().FirstOrDefault() : null;
                            if (seek != null) b.Timeline.Append(" {" + seek.Trace + "}");
                        }
                    }
                    b.Timeline.Append(" |");
                }
                // Set before the stop checks, so Ticks includes the tick that ended the bout.
                b.Ticks = t + 1;
                if (stop?.Invoke(t) == true) break;
                // With an empty side, All returns true and the bout stops after its first tick.
                if (b.F.Where(f => f.E is EntitySubject).All(f => !f.E.Alive)) break;
                if (b.F.Where(f => !(f.E is EntitySubject)).All(f => !f.E.Alive)) break;
                // Тик — раз в 33 мс.
                if (33 - sw.ElapsedMilliseconds is long wait && wait > 0) Thread.Sleep((int)wait);
            }
            b.FriendBlocked = EntitySubject.FriendHitsBlocked - blocked0;
            if (closest.Count > 0)
                b.Misses.Append(" | ближе всего к цели (до коробки; высота; скорость):" +
                    string.Join("", closest.Values.Select(c => $" ({c.Item1:0.00};{c.Item2:0.0};{c.Item3:0.00})")));
            // Leftover live arrows are removed so the next arena does not adopt them.
            foreach (var a in arrows.Values) if (a.Alive) a.Die(EnumDespawnReason.Removed);
            api.Logger.Notification("[pelsabex] арена «{0}»: {1}", label, b.Summary());
            api.Logger.Notification("[pelsabex] арена «{0}» ход: {1}", label, b.Timeline.ToString());
            return b;
        }

        /// <summary>
        /// Снять участников арены — только этой.
        /// </summary>
        internal void Clear(params Entity[] es)
        {
            // Null entries are skipped, so callers may pass entities that were never spawned.
            foreach (var e in es)
                if (e != null)
                {
                    if (e is EntitySubject s)
                    {
                        var r = Registry.Get(s.Uid);
                        // The bed block is set to air only if the block entity at the recorded
                        // BedPos is a BESubjectBed; a missing registry entry skips it.
                        if (r != null && ba.GetBlockEntity(r.BedPos) is BESubjectBed) ba.SetBlock(0, r.BedPos);
                        if (s.Alive) s.Die(EnumDespawnReason.Removed);
                    }
                    else if (e.Alive) e.Die(EnumDespawnReason.Removed);
                    // Raised by 200 blocks even when already dead, so a body no longer lies on the
                    // area.
                    e.Pos.SetPos(e.Pos.X, e.Pos.Y + 200, e.Pos.Z);         // труп — прочь с площадки
                }
            // Предметы и стрелы у площадки — тоже снять, чтобы не попали в следующую арену.
            foreach (var r in w.LoadedEntities.Values.ToList())
                if ((r is EntityItem || r is IProjectile) && r.Alive && r.Pos.HorDistanceTo(at.ToVec3d().Add(16, 0, 16)) < 50)
                    r.Die(EnumDespawnReason.Removed);
            Registry.TakeNotices(CombatOwner);
        }

        // Выбор арен для отладки: только те, чьё имя содержит Only.
        internal void One(string label, Action a) { if (Only == null || label.Contains(Only)) RunArena(label, a); }

        // --- арены -----------------------------------------------------------------------
        internal void SwordVsWolf()
        {
            // Spawn offsets end in .5 to stand on block centres; the fighters start 8 blocks apart
            // on one line.
            var at = Site(32, 32);
            var warrior = Hire("warrior", at, new Vec3d(10.5, 0, 16.5), sword);
            var wolf = Mob(wolfT, at, new Vec3d(18.5, 0, 16.5));
            Check(Hostility.IsEnemy(wolf), "арена: волк — враг подданных");
            // Read before the fight; if the sword is gone afterwards durAfter is 0 and the wear
            // check is skipped.
            int durBefore = sword.GetRemainingDurability(warrior.RightHandItemSlot.Itemstack);
            var b = Fight("меч против волка", new[] { warrior }, new[] { wolf }, 45 * 30);
            var after = warrior.RightHandItemSlot.Itemstack;
            int durAfter = after == null ? 0 : sword.GetRemainingDurability(after);
            if (after != null) Check(durAfter < durBefore,
                $"арена: меч изнашивается от ударов, как у игрока ({durBefore} → {durAfter})");
            // These counters are not reset here, so they sum over every sword-against-wolf run.
            wolfBouts++; wolfDmg += b[wolf].Taken; if (!wolf.Alive && warrior.Alive) wolfWins++;
            Check(b[warrior].Taken > 0, $"арена: волк нападает на ратника сам ({b[warrior].Taken:0.#})");
            // The leash from config is allowed 2.5 blocks of overshoot.
            Check(b[warrior].MaxFromPost <= SubjectsConfig.Current.LeashRange + 2.5,
                $"арена: за волком — не дальше поводка ({b[warrior].MaxFromPost:0.0})");
            // 150 ticks is 5 seconds at 30 ticks a second.
            Check(b[warrior].IdleSeekMax < 150,
                $"арена: не стоит в погоне дольше 5 с ({b[warrior].IdleSeekMax / 30.0:0.0})");
            Clear(warrior, wolf);
        }

        // Без оружия — бьёт кулаком.
        internal void NoArmsVsWolf()
        {
            var at = Site(32, 32);
            var warrior = Hire("warrior", at, new Vec3d(10.5, 0, 16.5), null);
            var wolf = Mob(wolfT, at, new Vec3d(18.5, 0, 16.5));
            var b = Fight("без оружия против волка", new[] { warrior }, new[] { wolf }, 45 * 30);
            // Passes on any damage to the wolf, whoever dealt it.
            Check(b[wolf].Taken > 0, $"арена: без оружия — кулаком ранит ({b[wolf].Taken:0.#})");
            Clear(warrior, wolf);
        }

        // Копьё против дрифтера.
        internal void SpearVsDrifter()
        {
            var at = Site(32, 32);
            var warrior = Hire("warrior", at, new Vec3d(10.5, 0, 16.5), spear);
            var drifter = Mob(drifterT, at, new Vec3d(18.5, 0, 16.5));
            var b = Fight("копьё против дрифтера", new[] { warrior }, new[] { drifter }, 45 * 30);
            Check(b[drifter].Taken > 0, $"арена: копейщик ранит дрифтера ({b[drifter].Taken:0.#})");
            Clear(warrior, drifter);
        }

        // Медведь: если напал — ратник должен ответить.
        internal void BearVsSword()
        {
            var at = Site(32, 32);
            var warrior = Hire("warrior", at, new Vec3d(10.5, 0, 16.5), sword);
            var bear = Mob(bearT, at, new Vec3d(16.5, 0, 16.5));
            api.Logger.Notification("[pelsabex] арена: медведь {0} — враг: {1}", bear.Code, Hostility.IsEnemy(bear));
            var b = Fight("меч против медведя", new[] { warrior }, new[] { bear }, 40 * 30);
            // Nothing is asserted when the bear never hurt the warrior.
            if (b[warrior].Taken > 0) Check(b[bear].Taken > 0, $"арена: медведь напал — ратник отвечает ({b[bear].Taken:0.#})");
            Clear(warrior, bear);
        }

        // Лучник против волка: стрелы тратятся, попадают, лучник не сходит с места.
        internal void BowVsWolf()
        {
            var at = Site(32, 32);
            // Twenty arrows, with the wolf 22 blocks away.
            var archer = Hire("archer", at, new Vec3d(4.5, 0, 16.5), bow, 20);
            var wolf = Mob(wolfT, at, new Vec3d(26.5, 0, 16.5));
            var b = Fight("лучник против волка", new[] { archer }, new[] { wolf }, 45 * 30);
            // Slot 17 holds the arrows; fired must equal arrows used up, which means one arrow per
            // shot.
            int left = archer.Inv[InventorySubject.Ammo].StackSize;
            Check(b.ArrowsFired > 0 && b.ArrowsFired == 20 - left,
                $"арена: стрелы тратятся из ячейки 17 по одной (выпущено {b.ArrowsFired}, осталось {left})");
            Check(b[wolf].RangedHits > 0, $"арена: стрелы попадают ({b[wolf].RangedHits} из {b.ArrowsFired})");
            // Stricter than the leash check: the archer must stay within 2 blocks of its post
            // centre.
            Check(b[archer].MaxFromPost < 2.0, $"арена: лучник «держит место» — не сходит ({b[archer].MaxFromPost:0.0})");
            Clear(archer, wolf);
        }

        // Без стрел лучник бьёт вблизи.
        internal void BowNoArrowsVsWolf()
        {
            var at = Site(32, 32);
            var archer = Hire("archer", at, new Vec3d(4.5, 0, 16.5), bow, 2);   // две стрелы
            var wolf = Mob(wolfT, at, new Vec3d(14.5, 0, 16.5), 200f);
            var b = Fight("стрелы кончились", new[] { archer }, new[] { wolf }, 30 * 30);
            Check(archer.Inv[InventorySubject.Ammo].Empty && b.ArrowsFired == 2, $"арена: две стрелы — два выстрела ({b.ArrowsFired})");
            // Whatever damage is not counted as ranged counts as melee, so this is the damage
            // dealt up close.
            Check(b[wolf].Taken - b[wolf].RangedTaken > 0,
                $"арена: без стрел лучник бьёт вблизи ({b[wolf].Taken - b[wolf].RangedTaken:0.#})");
            Clear(archer, wolf);
        }

        // Группа (ратник и лучник) против двух волков и дрифтера.
        internal void PackVsWolf()
        {
            var at = Site(32, 32);
            var warrior = Hire("warrior", at, new Vec3d(8.5, 0, 16.5), sword);
            var archer = Hire("archer", at, new Vec3d(5.5, 0, 17.5), bow, 20);
            // Join returns null on success; only then is the group change applied, and the Check
            // that follows records the outcome.
            var join = Registry.Join(Registry.Get(warrior.Uid), Registry.Get(archer.Uid), out var m);
            if (join == null) SubjectsSystem.ApplyGroupChange(w, m);
            Check(join == null, $"арена: лучник в группе ратника ({join})");
            var w1 = Mob(wolfT, at, new Vec3d(20.5, 0, 12.5));
            var d1 = Mob(drifterT, at, new Vec3d(16.5, 0, 16.5));
            var w2 = Mob(wolfT, at, new Vec3d(20.5, 0, 21.5));
            // Arrow distance and miss statistics follow only w1, the first mob passed in.
            var b = Fight("группа против двух волков и дрифтера", new[] { warrior, archer }, new[] { w1, d1, w2 }, 70 * 30);
            int dead = new[] { w1, d1, w2 }.Count(x => !x.Alive);
            // dead only feeds the message; the check passes on any damage to the three mobs.
            Check(b[w1].Taken + b[d1].Taken + b[w2].Taken > 0, $"арена: группа бьёт дрифтеров (убито {dead} из 3)");
            Clear(warrior, archer, w1, d1, w2);
        }
    }
}
