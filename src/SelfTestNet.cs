/*
 * Runs a networking self-test on the server: fake players send order, remote, buy and inventory
 * requests through the mod system's real handlers, and each outcome goes to a caller-supplied
 * check callback. Run hires four subjects at fixed offsets from a base position, then hands
 * everything to Body as parameters and delegates. Body walks numbered stages in a fixed order, and
 * later stages depend on state left by earlier ones: the warrior dies in stage 8 and is then used
 * as a dead group leader. Run's finally block kills every hired subject and removes the dropped
 * items on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LHCore;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex
{
    /// <summary>
    /// Drives the server's network handlers (OnOrder/OnRemote/OnBuy) with fake
    /// players: the owner's honest commands must work, and every malformed or
    /// foreign attempt must change nothing and throw nothing.
    /// </summary>
    internal static class SelfTestNet
    {
        /// <summary>
        /// Entry point. The check callback receives a pass flag and a message per assertion, and
        /// the hired subjects are cleaned up however Body exits. Changes made to
        /// SubjectsConfig.Current inside Body are restored only where Body does so itself.
        /// </summary>
        public static void Run(ICoreServerAPI api, BlockPos basePos, Action<bool, string> check)
        {
            // Null-tolerant kill helper used only by the cleanup. The Die call has the same form
            // as the in-test death in stage 8.
            void Kill(EntitySubject e)
            {
                e?.Die(EnumDespawnReason.Death,
                    new DamageSource {Source = EnumDamageSource.Suicide, Type = EnumDamageType.BluntAttack});
            }
            // These locals are captured by the local functions below and then passed on to Body.
            var w = api.World;
            var ba = w.BlockAccessor;
            var sys = api.ModLoader.GetModSystem<SubjectsSystem>();
            var cfg = SubjectsConfig.Current;

            // The owner plus a second player who must be refused anywhere.
            var A = new FakePlayer(api, "selftest-net", "Хозяин");
            var B = new FakePlayer(api, "selftest-net-other", "Чужой");

            // Places a role-specific bed block and hires through the bed, the same path a real
            // hire takes. The chain is bed Uid, then registry record, then entity id, then loaded
            // entity. It returns null if any link fails, including a block entity that is not a
            // BESubjectBed.
            EntitySubject HireAt(BlockPos p, string role, string ownerUid)
            {
                var bed = w.GetBlock(new AssetLocation("pelsabex", "bed-" + role + "-north"));
                ba.SetBlock(bed.Id, p);
                var b = ba.GetBlockEntity(p) as BESubjectBed;
                if (b == null) return null;
                b.Role = role;
                // The owner uid is passed for both of the first two arguments. The rest of the
                // test treats the owner uid as the subject's owner.
                b.Hire(ownerUid, ownerUid, null);
                var rec = Registry.Get(b.Uid);
                return rec == null ? null : w.GetEntityById(rec.EntityId) as EntitySubject;
            }
            // Sends one order packet as player p. An eid of -1 (the default) means "use the
            // subject's own id", and a null subject then becomes id 0. Any eid of 0 or more is
            // sent as is, which lets stage 0 forge ids such as 0 and long.MaxValue.
            void OrderX(FakePlayer p, EntitySubject s, string action, int x = 0, int y = 0, int z = 0, int value = 0,
                long eid = -1)
            {
                sys.OnOrder(p.Player, new OrderMsg
                {
                    Entity = eid >= 0 ? eid : s?.EntityId ?? 0,
                    Action = action, X = x, Y = y, Z = z, Value = value
                });
            }
            // An exception escaping a client-driven handler counts as a failure
            // of its own: it is logged and reported to the caller.
            bool Throws(Action a)
            {
                // Every exception is caught here. A failing handler is therefore reported as one
                // failed check, and the remaining stages still run.
                try
                {
                    a();
                    return false;
                }
                catch (Exception e)
                {
                    api.Logger.Warning("[pelsabex] самопроверка сети: исключение {0}", e);
                    return true;
                }
            }

            // The beds sit four blocks apart along x at z-14. The foreign archer belongs to the
            // second player, which gives the cross-owner checks a real target.
            var war = HireAt(basePos.AddCopy(0, 0, -14), "warrior", "selftest-net");
            var war2 = HireAt(basePos.AddCopy(4, 0, -14), "warrior", "selftest-net");
            var foreign = HireAt(basePos.AddCopy(8, 0, -14), "archer", "selftest-net-other");
            var miller = HireAt(basePos.AddCopy(12, 0, -14), "miller", "selftest-net");
            // Subjects hired during the check itself; removed in the finally below.
            var extra = new List<EntitySubject>();
            try
            {
                // A missing subject aborts the test, but the finally below still kills the ones
                // that were hired.
                if (war == null || war2 == null || foreign == null || miller == null)
                {
                    check(false, "сеть: подданные для проверки не наняты");
                    return;
                }
                // Body receives the helpers as delegates rather than capturing Run's locals. Its
                // own OrderX wrapper exists only to restore the optional parameters.
                Body(api, w, ba, sys, cfg, A, B, war, war2, foreign, miller, extra,
                    "selftest-net", "selftest-net-other", basePos, check, HireAt, OrderX, Throws);
            }
            finally
            {
                // The checked subjects die on every path out, and the items their
                // deaths dropped are removed too.
                foreach (var s in extra.Concat(new[] {war, war2, foreign, miller}).Where(e => e != null && e.Alive))
                    Kill(s);
                // Only war's position is used to find drops, within 40 blocks horizontally and 10
                // vertically. The other beds lie within 12 blocks of war's bed in x and 6 in z, so
                // their drops fall inside that box, as do the extras hired 6 blocks further along
                // z.
                if (war != null)
                {
                    // These removals take out the items dropped by the cleanup kills and by the
                    // stage 8 death.
                    foreach (var item in w.GetEntitiesAround(war.Pos.XYZ, 40, 10, e => e is EntityItem))
                        item.Die(EnumDespawnReason.Removed);
                }
                Registry.TakeNotices("selftest-net");
                Registry.TakeNotices("selftest-net-other");
            }
        }

        /// <summary>
        /// Runs the stages in order against subjects that are already hired. Several stages return
        /// early or skip on missing content. Anything Body changes on the subjects is left to Run's
        /// cleanup.
        /// </summary>
        private static void Body(ICoreServerAPI api, IWorldAccessor w, IBlockAccessor ba, SubjectsSystem sys,
            SubjectsConfig cfg, FakePlayer A, FakePlayer B, EntitySubject war, EntitySubject war2,
            EntitySubject foreign, EntitySubject miller, List<EntitySubject> extra, string owner, string other,
            BlockPos basePos, Action<bool, string> check, Func<BlockPos, string, string, EntitySubject> HireAt,
            Action<FakePlayer, EntitySubject, string, int, int, int, int, long> orderX, Func<Action, bool> Throws)
        {
            // A delegate invocation cannot use optional parameters, so this local function
            // supplies the same defaults as Run's OrderX, including -1 for "use the subject's id".
            void OrderX(FakePlayer p, EntitySubject s, string action, int x = 0, int y = 0, int z = 0, int value = 0,
                long eid = -1)
            {
                orderX(p, s, action, x, y, z, value, eid);
            }

            // Both players stand near the warrior.
            var wp = war.Pos.XYZ;
            // The owner and the other player stand 1.5 blocks either side of the warrior. Both are
            // in reach, so any refusal comes from ownership and not from distance.
            SetP(A, wp.AddCopy(1.5, 0, 0));
            SetP(B, wp.AddCopy(-1.5, 0, 0));

            // 0. Malformed packets of either kind: what a modified client can do by itself.
            check(!Throws(delegate
            {
                // A null message, a zero entity id, a huge entity id, a null, unknown or empty
                // action, an empty RemoteMsg, a join without a leader, and buys that name a
                // non-recruiter or an unknown role. None of these may throw.
                sys.OnOrder(A.Player, null);
                OrderX(A, null, "home", 0, 0, 0, 0, 0);
                OrderX(A, null, "home", 0, 0, 0, 0, long.MaxValue);
                OrderX(A, war, null);
                OrderX(A, war, "нет-такого");
                OrderX(A, war, "");
                sys.OnRemote(A.Player, null);
                sys.OnRemote(A.Player, new RemoteMsg());
                sys.OnRemote(A.Player, new RemoteMsg {Action = "join", Uid = war.Uid});
                sys.OnRemote(A.Player, new RemoteMsg {Action = "нет-такого", Uid = war.Uid});
                sys.OnBuy(A.Player, null);
                // Here the recruiter is the warrior itself, which is why stage 1 expects nothing
                // to have been given to the owner.
                sys.OnBuy(A.Player, new BuyMsg {Role = "warrior", Recruiter = war.EntityId});
                sys.OnBuy(A.Player, new BuyMsg {Role = "king", Recruiter = 0});
            }), "сеть: пустые и неизвестные пакеты (нет сущности, нет действия, мусор) — без исключений");

            // 1. Buying a subject at a non-recruiter gives nothing.
            check(A.Given.Count == 0,
                "сеть: покупка у «вербовщика», который не вербовщик, — ничего не дала");

            // 2. Routing orders are the owner's alone.
            war.Mode = "home";
            // The foreign player tries three routing orders and a remote "post". The check after
            // them compares the mode, post and points against the "home" mode set just before.
            OrderX(B, war, "patrol");
            OrderX(B, war, "stand");
            OrderX(B, war, "addpoint");
            sys.OnRemote(B.Player, new RemoteMsg {Action = "post", Uid = war.Uid});
            check(war.Mode == "home" && war.PostPos == null && war.Points.Count == 0,
                "сеть: чужой игрок приказывает моему подданному (окно и издалека) — отказ");
            // The owner ordering the other player's archer must be refused as well, in the
            // opposite direction.
            OrderX(A, foreign, "stand");
            check(foreign.PostPos == null, "сеть: приказ чужому подданному — отказ");
            OrderX(A, war, "stand");
            check(war.PostPos != null && war.Mode == "stand",
                "сеть: честный «Пост здесь» — пост встал");

            // 3. A post is only accepted within the work radius around the bed.
            float rw = cfg.WorkRadius;
            // The work radius is forced to 8 so that standing 20 blocks away is outside it for
            // certain. The config object is shared, so the finally restores the old value even if
            // a check throws.
            cfg.WorkRadius = 8;
            try
            {
                // Clears the post set by the honest "stand" above. Otherwise the null check below
                // could not tell a refusal apart.
                war.SetPos("post", null);
                SetP(A, wp.AddCopy(20, 0, 0));
                OrderX(A, war, "stand");
                check(war.PostPos == null, "сеть: «Пост здесь» дальше рабочего радиуса от койки — отказ");
            }
            finally { cfg.WorkRadius = rw; }

            SetP(A, wp.AddCopy(1.5, 0, 0));
            // Patrol points are marked with the staff only.
            war.Points = new List<BlockPos>();
            war.PointWaits = Array.Empty<int>();
            // The "addpoint" order must add nothing even with a valid wait of 30. Points come only
            // from the staff orders in stage 4.
            OrderX(A, war, "addpoint", 0, 0, 0, 30);
            check(war.Points.Count == 0, "сеть: «Точка здесь» (addpoint) — отказ, точки только жезлом");

            // 4. The staff orders: the point limit, wait values, distance and out-of-world coordinates.
            int lim = cfg.MaxPatrolPoints;
            var far0 = war.Pos.AsBlockPos;
            // Fills the list to the limit with points 50 blocks above the subject. The pointat two
            // blocks away therefore matches no stored point. It is an add attempt, and not the
            // removal seen later, so the count must stay at lim.
            war.Points = Enumerable.Range(0, lim).Select(i => far0.AddCopy(i, 50, 0)).ToList();
            war.PointWaits = Enumerable.Repeat(10, lim).ToArray();
            OrderX(A, war, "pointat", far0.X + 2, far0.Y, far0.Z);
            check(war.Points.Count == lim && war.PointWaits.Length == lim,
                "сеть: точек не больше " + lim + " (жезлом сверх предела)");
            // Index -1 and index lim (one past the end) are both out of range. The third call uses
            // a valid index with a wait of 999. All three must leave wait 0 at the 10 it was
            // filled with.
            OrderX(A, war, "pointwait", -1, 0, 0, 30);
            OrderX(A, war, "pointwait", lim, 0, 0, 30);
            OrderX(A, war, "pointwait", 0, 0, 0, 999);
            check(war.PointWait(0) == 10 && war.PointWaits.Length == lim,
                "сеть: время точки с неверным номером или значением — отказ");
            // A wait of 60 at index 0 is accepted, so the valid range includes 60 and excludes
            // 999.
            OrderX(A, war, "pointwait", 0, 0, 0, 60);
            check(war.PointWait(0) == 60, "сеть: честное время точки — записано");
            war.Points = new List<BlockPos>();
            war.PointWaits = Array.Empty<int>();
            var ground = war.Pos.AsBlockPos;
            OrderX(A, war, "pointat", ground.X + 2, ground.Y, ground.Z);
            check(war.Points.Count == 1, "сеть: точка жезлом рядом — встала");
            // The owner stands about 1.5 blocks from the subject, so a target 40 blocks along x is
            // far past the 8-block reach. Neither pointat nor pointtype may add it.
            OrderX(A, war, "pointat", ground.X + 40, ground.Y, ground.Z);
            OrderX(A, war, "pointtype", ground.X + 40, ground.Y, ground.Z);
            check(war.Points.Count == 1, "сеть: точка жезлом дальше 8 блоков от игрока — отказ");
            check(!Throws(delegate
                  {
                      // Extreme ints, a negative Y and a Y of 100000 are all outside the world.
                      // None may throw or add a point, and the one nearby point must survive.
                      OrderX(A, war, "pointat", int.MaxValue, int.MaxValue, int.MaxValue);
                      OrderX(A, war, "pointat", int.MinValue, -5, int.MinValue);
                      OrderX(A, war, "pointtype", ground.X, -100, ground.Z);
                      OrderX(A, war, "pointat", ground.X, 100000, ground.Z);
                  }) && war.Points.Count == 1,
                "сеть: точка жезлом с координатами вне мира — без исключений и без точки");
            // A pointat on a position that already holds a point removes it. The point added at
            // ground+2 goes, and the list becomes empty.
            OrderX(A, war, "pointat", ground.X + 2, ground.Y, ground.Z);
            check(war.Points.Count == 0, "сеть: жезлом по стоящей точке — убрана");
            // Patrol needs at least two points, and there are none now.
            OrderX(A, war, "patrol");
            check(war.Mode != "patrol", "сеть: «В патруль» без двух точек — отказ");
            check(!Throws(delegate
                  {
                      // Two removals on an empty list must both be no-ops.
                      OrderX(A, war, "removelast");
                      OrderX(A, war, "removelast");
                  }) && war.Points.Count == 0,
                "сеть: «− Последняя» без точек — без исключений");

            // 5. Binding the staff: only in hand, only to the owner's own warrior.
            A.Active.Itemstack = null;
            check(!Throws(delegate { OrderX(A, war, "baton"); }),
                "сеть: «baton» без жезла в руке — без исключений");
            // The staff is found by type among all registered items. Without it, stage 5 reports a
            // failure and is skipped.
            var batonItem = w.Items.FirstOrDefault(i => i is ItemBaton);
            if (batonItem != null)
            {
                A.Active.Itemstack = new ItemStack(batonItem);
                // The miller is a craftsman. BoundEntity staying 0 shows that nothing was bound.
                OrderX(A, miller, "baton");
                check(ItemBaton.BoundEntity(A.Active.Itemstack) == 0,
                    "сеть: привязать жезл к ремесленнику — отказ");
                // The other player sends the order, but the staff checked is still the owner's
                // stack. It must stay unbound.
                OrderX(B, war, "baton");
                check(ItemBaton.BoundEntity(A.Active.Itemstack) == 0,
                    "сеть: чужой привязывает свой жезл к моему ратнику — отказ");
                OrderX(A, war, "baton");
                check(ItemBaton.BoundEntity(A.Active.Itemstack) == war.EntityId,
                    "сеть: жезл в руке — привязан к ратнику");
                // The hand is emptied again so that the staff stack does not leak into the later
                // "hand" and counting stages.
                A.Active.Itemstack = null;
            }
            else
            {
                check(false, "сеть: нет жезла");
            }

            // 6. Work bindings: a station and chests, checked by shape, distance and land claim.
            var millBase = w.Blocks.FirstOrDefault(b => b?.Code != null && Work.IsStation("miller", b));
            var chestBlock = w.GetBlock(new AssetLocation("game", "chest-east"));
            var millPos = miller.Pos.AsBlockPos;
            // These three positions lie within three blocks of the miller, inside the 8-block
            // reach once the owner stands next to the miller.
            var stationPos = millPos.AddCopy(2, 0, 2);      // station
            var inChestPos = millPos.AddCopy(-2, 0, 2);     // chest offered as a station, then bound as input
            var outChestPos = millPos.AddCopy(0, 0, 3);     // chest for the output
            if (millBase != null && chestBlock != null)
            {
                ba.SetBlock(millBase.Id, stationPos);
                ba.SetBlock(chestBlock.Id, inChestPos);
                ba.SetBlock(chestBlock.Id, outChestPos);
                // The owner moves beside the miller so that distance is not the reason for the
                // refusals that follow.
                SetP(A, miller.Pos.XYZ.AddCopy(0, 0, 1));
                // The station is valid, but the warrior is the target, and warriors take no
                // station.
                OrderX(A, war, "bind-station", stationPos.X, stationPos.Y, stationPos.Z);
                check(war.StationPos == null, "сеть: станок ратнику — отказ");
                OrderX(A, miller, "stand");
                OrderX(A, miller, "addpoint");
                OrderX(A, miller, "patrol");
                check(miller.PostPos == null && miller.Points.Count == 0 && miller.Mode != "patrol",
                    "сеть: пост, точки, патруль ремесленнику — отказ");
                OrderX(A, miller, "bind-station", inChestPos.X, inChestPos.Y, inChestPos.Z);
                check(miller.StationPos == null, "сеть: сундук вместо станка — отказ");
                // Five blocks above the station there is no block, so the input binding must stay
                // null.
                OrderX(A, miller, "bind-in", stationPos.X, stationPos.Y + 5, stationPos.Z);   // no block there
                check(miller.InPos == null, "сеть: «сундук» в воздухе — отказ");
                // With no station, input or output bound, work mode must be refused.
                OrderX(A, miller, "work");
                check(miller.Mode != "work", "сеть: «Работать» без станка и сундуков — отказ");
                OrderX(A, miller, "bind-station", stationPos.X, stationPos.Y, stationPos.Z);
                OrderX(A, miller, "bind-in", inChestPos.X, inChestPos.Y, inChestPos.Z);
                // The last three messages sent to the owner are added to the text to help diagnose
                // a failed honest binding.
                check(miller.StationPos != null && miller.StationPos.Equals(stationPos)
                      && miller.InPos != null,
                    "сеть: честная привязка станка и сундука сырья (" + millBase.Code.ToString()
                    + "; ответы: " + string.Join(" | ", A.Messages.TakeLast(3)) + ")");
                // At 30 blocks the owner is past the 8-block reach, so the output chest is refused
                // on distance alone.
                SetP(A, miller.Pos.XYZ.AddCopy(30, 0, 0));
                OrderX(A, miller, "bind-out", outChestPos.X, outChestPos.Y, outChestPos.Z);
                check(miller.OutPos == null, "сеть: сундук дальше 8 блоков от игрока — отказ");
                // The same chest on another player's land claim is refused.
                SetP(A, miller.Pos.XYZ.AddCopy(0, 0, 1));
                // The claim belongs to the other uid. Its area covers the output chest's column
                // from one block below to two above.
                var claim = new LandClaim {OwnedByPlayerUid = other, LastKnownOwnerName = "Чужой", Description = "selftest"};
                claim.Areas.Add(new Cuboidi(outChestPos.X, outChestPos.Y - 1, outChestPos.Z,
                    outChestPos.X + 1, outChestPos.Y + 2, outChestPos.Z + 1));
                // Adding a claim might throw. In that case the claim check is reported as not set
                // up, and the honest binding below still runs.
                if (!Throws(delegate { w.Claims.Add(claim); }))
                {
                    OrderX(A, miller, "bind-out", outChestPos.X, outChestPos.Y, outChestPos.Z);
                    check(miller.OutPos == null, "сеть: сундук на чужом участке — отказ");
                    // The claim is removed before the honest bind, because that bind reuses the
                    // same chest.
                    w.Claims.Remove(claim);
                }
                else check(false, "сеть: участок для проверки не создан");
                OrderX(A, miller, "bind-out", outChestPos.X, outChestPos.Y, outChestPos.Z);
                check(miller.OutPos != null, "сеть: сундук готового — привязан");
                // The other player's work order comes after all three bindings are valid, so
                // ownership is the only reason left to refuse it.
                OrderX(B, miller, "work");
                check(miller.Mode != "work", "сеть: «Работать» чужим — отказ");
                OrderX(A, miller, "work");
                check(miller.Mode == "work", "сеть: «Работать» хозяином — работает");
                // Saw mode, fire range and combat behaviour belong to other professions.
                OrderX(A, miller, "sawmode", 0, 0, 0, 2);
                OrderX(A, miller, "firerange", 0, 0, 0, 8);
                OrderX(A, miller, "pursue", 0, 0, 0, 1);
                check(miller.SawMode == "planks" && miller.Data.GetString("pursue") == null
                      && !miller.Data.HasAttribute("fireRange"),
                    "сеть: режим пилы, дальность огня и бой — не своей профессии — отказ");
                // 99 is not a valid pursuit choice. After the order, war.Pursue must still be one
                // of Pursuit.All.
                OrderX(A, war, "pursue", 0, 0, 0, 99);
                check(Array.IndexOf(Pursuit.All, war.Pursue) >= 0,
                    "сеть: поведение в бою с неверным значением — остаётся из списка");
                OrderX(A, war, "firerange", 0, 0, 0, 8);
                check(!war.Data.HasAttribute("fireRange"), "сеть: дальность огня ратнику — отказ");
            }
            else
            {
                check(false, "сеть: нет жёрнова или сундука");
            }

            // 7. Wages: capped per order, never negative, owner only.
            if (cfg.DailyWage > 0 && !Coins.Available)
            {
                var rec = Registry.Get(war.Uid);
                // PaidThrough is compared before and after in hours, so 30 days is 720. Example:
                // ordering 100000 days may raise it by at most 720 hours, plus a small tolerance,
                // and must raise it by some amount.
                double through0 = Registry.PaidThrough(rec, cfg.DailyWage);
                OrderX(A, war, "wage", 0, 0, 0, 100000);
                // A huge order is cut down to 30 days (in hours).
                double through = Registry.PaidThrough(rec, cfg.DailyWage);
                check(through - through0 <= 720.000001 && through > through0,
                    "сеть: жалованье больше чем на 30 суток за раз — урезано до 30 ("
                    + ((through - through0) / 24).ToString("0.#") + ")");
                // A negative day count may add at most 24 hours and must never lower the
                // paid-through value.
                OrderX(A, war, "wage", 0, 0, 0, -5);
                double through2 = Registry.PaidThrough(rec, cfg.DailyWage);
                check(through2 - through <= 24.000001 && through2 >= through,
                    "сеть: жалованье с отрицательным числом суток — не списывает назад");
                // The other player's payment must leave the value exactly as it was.
                OrderX(B, war, "wage", 0, 0, 0, 5);
                check(Registry.PaidThrough(rec, cfg.DailyWage) == through2, "сеть: жалованье чужим — отказ");
            }
            else api.Logger.Notification("[pelsabex] самопроверка сети: «Монеты» есть — жалованье поддельным игроком не проверяется");

            // 8. Equipment: opened and changed by the owner only, nearby and in the same dimension.
            var wp2 = war.Pos.XYZ;
            // Both players are moved back next to the warrior, because stages 3 to 6 left the
            // owner elsewhere.
            SetP(A, wp2.AddCopy(1.5, 0, 0));
            SetP(B, wp2.AddCopy(-1.5, 0, 0));
            var inv = war.Inv;
            // Falls back to a stick if no game sword blade exists. Flint also falls back to a
            // stick.
            var sword = w.Items.FirstOrDefault(i =>
                            i?.Code != null && i.Code.Domain == "game"
                            && i.Code.Path.StartsWith("blade-")
                            && i.Tool == EnumTool.Sword)
                        ?? w.GetItem(new AssetLocation("game", "stick"));
            var flint = w.GetItem(new AssetLocation("game", "flint")) ?? w.GetItem(new AssetLocation("game", "stick"));
            var bow = w.Items.FirstOrDefault(i => i is ItemBow);

            // How many of an item exist among the subject's slots, both players and the drops nearby.
            int CountItem(CollectibleObject c)
            {
                int In(ItemSlot x) => x.Itemstack?.Collectible == c ? x.StackSize : 0;
                return inv.Sum(x => In(x)) + A.Bag.Sum(x => In(x)) + B.Bag.Sum(x => In(x))
                       + In(A.Mouse) + In(B.Mouse) + In(A.Active)
                       + A.Given.Concat(B.Given).Sum(x => x.Collectible == c ? x.StackSize : 0)
                       + w.GetEntitiesAround(war.Pos.XYZ, 6, 4,
                               e => e is EntityItem ei && ei.Alive && ei.Itemstack?.Collectible == c)
                           .Sum(e => ((EntityItem)e).Itemstack.StackSize);
            }

            // An early return still leaves the cleanup to Run's finally.
            if (inv == null || sword == null || flint == null)
            {
                check(false, "сеть: нет снаряжения или предметов");
                return;
            }

            // Another player cannot open it; the owner can, while near.
            OrderX(B, war, "openinv");
            // Both sides are checked: the inventory's opened set and the player's inventory map.
            check(!inv.HasOpened(B.Player) && !B.Inventories.ContainsKey(inv.InventoryID),
                "сеть: чужой открывает снаряжение — отказ");
            // At 12 blocks, opening is refused, while 1.5 blocks in the same dimension succeeds
            // below.
            SetP(A, wp2.AddCopy(12, 0, 0));
            OrderX(A, war, "openinv");
            check(!inv.HasOpened(A.Player), "сеть: открыть снаряжение издалека (12 бл.) — отказ");
            // Same coordinates, but dimension 1. Position alone is not enough to open the window.
            SetP(A, wp2.AddCopy(1.5, 0, 0), 1);
            OrderX(A, war, "openinv");
            check(!inv.HasOpened(A.Player), "сеть: открыть снаряжение из другого измерения — отказ");
            SetP(A, wp2.AddCopy(1.5, 0, 0));
            OrderX(A, war, "openinv");
            check(inv.HasOpened(A.Player) && A.Inventories.ContainsKey(inv.InventoryID),
                "сеть: хозяин рядом открыл снаряжение");
            A.Bag[0].Itemstack = new ItemStack(sword, 1);
            A.Bag[0].MarkDirty();
            int sword0 = CountItem(sword);
            // Slot 15 is the subject's hand. The sword count must not change, since the stack only
            // moves.
            var okDress = A.Move(A.Bag, 0, inv, InventorySubject.RightHand, 1);
            check(okDress && inv[InventorySubject.RightHand].Itemstack?.Collectible == sword
                  && A.Bag[0].Empty && CountItem(sword) == sword0,
                "сеть: меч из сумки в руку подданного — переложен, меч один");

            // The other player with the same window: move, click and flip must all be refused.
            B.Inventories[inv.InventoryID] = inv;
            bool dragged = B.Move(inv, InventorySubject.RightHand, B.Bag, 0, 1);
            // Op builds the click operation passed by reference to ActivateSlot.
            var forged = B.Op(EnumMouseButton.Left, 1);
            inv.ActivateSlot(InventorySubject.RightHand, B.Mouse, ref forged);
            // Drag, click and flip must all fail. The sword must still be in slot 15, with B's bag
            // slot and mouse empty.
            bool flipped = B.Flip(inv, InventorySubject.RightHand, B.Bag, 0);
            check(!dragged && !flipped
                  && B.Bag[0].Empty && B.Mouse.Empty
                  && inv[InventorySubject.RightHand].Itemstack?.Collectible == sword,
                "сеть: второй игрок (не хозяин) в том же снаряжении — забрать меч перетаскиванием, щелчком, обменом нельзя");
            B.Inventories.Remove(inv.InventoryID);

            // The owner takes the sword by a click; a move out of the now empty slot moves nothing.
            var forgeTake = A.Op(EnumMouseButton.Left, 1);
            inv.ActivateSlot(InventorySubject.RightHand, A.Mouse, ref forgeTake);
            // After the click, slot 15 is empty and the sword is on the owner's mouse. A move from
            // the empty slot must return false. The count stays the same because CountItem
            // includes the mouse slot.
            bool fromASlot = A.Move(inv, InventorySubject.RightHand, A.Bag, 1, 1);
            check(A.Mouse.Itemstack?.Collectible == sword && !fromASlot && CountItem(sword) == sword0,
                "сеть: меч взят щелчком, повторный перенос из пустой ячейки — ничего (мечей "
                + CountItem(sword) + ")");
            // A second left click with the sword on the mouse puts it back into slot 15.
            var forge = A.Op(EnumMouseButton.Left, 1);
            inv.ActivateSlot(InventorySubject.RightHand, A.Mouse, ref forge);
            check(inv[InventorySubject.RightHand].Itemstack?.Collectible == sword && A.Mouse.Empty,
                "сеть: меч положен обратно щелчком");

            // The window is still open, but at 12 blocks both the move and the click must leave
            // slot 15 alone.
            SetP(A, wp2.AddCopy(12, 0, 0));
            bool farMove = A.Move(inv, InventorySubject.RightHand, A.Bag, 1, 1);
            var forgeFar = A.Op(EnumMouseButton.Left, 1);
            inv.ActivateSlot(InventorySubject.RightHand, A.Mouse, ref forgeFar);
            check(!farMove && A.Mouse.Empty
                  && inv[InventorySubject.RightHand].Itemstack?.Collectible == sword,
                "сеть: снаряжение открыто, игрок ушёл за " + 12.0.ToString()
                + " бл. — ячейки не трогаются");

            SetP(A, wp2.AddCopy(1.5, 0, 0), 1);
            bool farMove2 = A.Move(inv, InventorySubject.RightHand, A.Bag, 1, 1);
            check(!farMove2,
                "сеть: снаряжение открыто, игрок в другом измерении — ячейки не трогаются");
            SetP(A, wp2.AddCopy(9, 0, 0));
            // At 9 blocks, past the 8 used for orders, modification is still allowed, while 12 is
            // refused. The message calls this a margin for desync.
            check(inv.CanPlayerModify(A.Player, A.Entity.Pos),
                "сеть: на краю доступа (" + 9.0.ToString() + " бл.) — ячейки доступны (запас на рассинхрон)");
            SetP(A, wp2.AddCopy(1.5, 0, 0));

            // Wrong items into special slots and slot numbers outside the inventory.
            A.Bag[2].Itemstack = new ItemStack(flint, 5);
            A.Bag[2].MarkDirty();
            // The flint stack stays in the bag because each move is refused. Slot 20 is the hidden
            // "carries" slot and slot 17 is the arrow slot.
            check(!A.Move(A.Bag, 2, inv, InventorySubject.Carry, 5)
                  && inv[InventorySubject.Carry].Empty,
                "сеть: положить в скрытую ячейку «несёт» перетаскиванием — отказ");
            check(!A.Move(A.Bag, 2, inv, InventorySubject.Ammo, 5)
                  && inv[InventorySubject.Ammo].Empty,
                "сеть: не стрелы в ячейку стрел — отказ");
            check(!Throws(delegate
                  {
                      // Slot 99, slot -1 and slot 500 are outside the inventory. None may throw,
                      // and all 5 flints must stay.
                      A.Move(A.Bag, 2, inv, 99, 1);
                      A.Move(A.Bag, 2, inv, -1, 1);
                      A.Flip(A.Bag, 2, inv, 500);
                  }) && A.Bag[2].StackSize == 5,
                "сеть: номер ячейки вне снаряжения — без исключений, ничего не сдвинулось");

            // Issued clothing never leaves the window by the owner's ordinary moves.
            int xSlot = Enumerable.Range(0, InventorySubject.Clothes).FirstOrDefault(i => InventorySubject.IsIssued(inv[i].Itemstack), -1);
            if (xSlot >= 0)
            {
                // The stack reference is kept so that the checks can prove the same object stayed
                // in place, not just an equal item.
                var dressed = inv[xSlot].Itemstack;
                check(!A.Move(inv, xSlot, A.Bag, 3, 1) && A.Bag[3].Empty,
                    "сеть: выданную одежду перетащить в сумку — отказ");
                var forge2 = A.Op(EnumMouseButton.Left, 1);
                inv.ActivateSlot(xSlot, A.Mouse, ref forge2);
                forge2 = A.Op(EnumMouseButton.Right, 1);
                inv.ActivateSlot(xSlot, A.Mouse, ref forge2);
                // Both left and right clicks must leave the mouse empty and the issued stack in
                // its slot.
                check(A.Mouse.Empty && inv[xSlot].Itemstack == dressed,
                    "сеть: выданную одежду взять щелчком (левым, правым) — отказ");
                check(!A.Flip(inv, xSlot, A.Bag, 3) && A.Bag[3].Empty,
                    "сеть: выданную одежду обменять на пустую ячейку сумки — отказ");
                // Two subjects, two open windows: issued items cannot be swapped between them.
                var inv2 = war2.Inv;
                SetP(A, war2.Pos.XYZ.AddCopy(1.5, 0, 0));
                OrderX(A, war2, "openinv");
                // Prefers a slot where the second warrior already has an issued item. If there is
                // none and its window opened, a clone of the first warrior's issued stack is
                // placed there, so there is something to swap.
                var theirSlot = inv2 != null && InventorySubject.IsIssued(inv2[xSlot].Itemstack)
                    ? xSlot : -1;
                if (theirSlot < 0 && inv2 != null && inv2.HasOpened(A.Player))
                {
                    inv2[xSlot].Itemstack = dressed.Clone();
                    inv2[xSlot].MarkDirty();
                    theirSlot = xSlot;
                }
                if (theirSlot >= 0 && inv2.HasOpened(A.Player))
                {
                    var their = inv2[theirSlot].Itemstack;
                    // The owner stands at the midpoint between the two warriors, whose beds are
                    // four blocks apart. Both windows are then close enough that distance cannot
                    // explain a refusal.
                    SetP(A, war.Pos.XYZ.Clone().Add(war2.Pos.XYZ).Mul(0.5));
                    A.Flip(inv2, theirSlot, inv, xSlot);  // their piece comes here
                    A.Flip(inv, xSlot, inv2, theirSlot);  // to us again
                    // Success is judged by reference: each slot must still hold its own original
                    // stack.
                    check(inv2[theirSlot].Itemstack == their
                          && inv[xSlot].Itemstack == dressed,
                        "сеть: выданную вещь одного подданного обменять на выданную другого (два окна) — отказ");
                }
                else check(false, "сеть: второе снаряжение не открылось");
                // The second window is closed explicitly before moving on.
                OrderX(A, war2, "closeinv");
                check(inv2 == null || !inv2.HasOpened(A.Player), "сеть: «closeinv» — окно второго закрыто");
                SetP(A, wp2.AddCopy(1.5, 0, 0));
            }
            else check(false, "сеть: у ратника нет выданной одежды");

            // The arrow slot takes arrows only.
            if (bow != null)
            {
                A.Bag[4].Itemstack = new ItemStack(bow, 1);
                A.Bag[4].MarkDirty();
                // A bow is not an arrow, so slot 17 must stay empty.
                check(!A.Move(A.Bag, 4, inv, InventorySubject.Ammo, 1)
                      && inv[InventorySubject.Ammo].Empty,
                    "сеть: лук в ячейку стрел — отказ");
                A.Bag[4].Itemstack = null;
            }

            // Shift+right click: the held item goes into the subject's hand, the old one back to the owner.
            A.Active.Itemstack = new ItemStack(flint, 3);
            // From 13 blocks, the held flint must stay at 3 and the sword must stay in the hand
            // slot.
            SetP(A, wp2.AddCopy(13, 0, 0));
            OrderX(A, war, "hand");
            check(A.Active.StackSize == 3
                  && inv[InventorySubject.RightHand].Itemstack?.Collectible == sword,
                "сеть: Shift+ПКМ издалека — отказ");
            SetP(A, wp2.AddCopy(1.5, 0, 0), 1);
            OrderX(A, war, "hand");
            check(A.Active.StackSize == 3, "сеть: Shift+ПКМ из другого измерения — отказ");
            SetP(A, wp2.AddCopy(1.5, 0, 0));
            // The other player holds a single flint, and both its hand and the subject's hand must
            // stay unchanged.
            B.Active.Itemstack = new ItemStack(flint, 1);
            OrderX(B, war, "hand");
            check(inv[InventorySubject.RightHand].Itemstack?.Collectible == sword
                  && B.Active.StackSize == 1, "сеть: Shift+ПКМ чужим — отказ");
            B.Active.Itemstack = null;
            // The flint baseline is taken after B's flint is cleared, so that stack is not
            // counted.
            int fl0 = CountItem(flint);
            OrderX(A, war, "hand");
            // The honest swap puts the flint in the subject's hand, empties the owner's hand and
            // hands the sword back through Given. Both item totals must match their baselines.
            check(inv[InventorySubject.RightHand].Itemstack?.Collectible == flint
                  && A.Active.Empty
                  && A.Given.Any(g => g.Collectible == sword)
                  && CountItem(sword) == sword0 && CountItem(flint) == fl0,
                "сеть: Shift+ПКМ хозяином — кремень в руке, меч вернулся хозяину, ничего не задвоилось");

            // A death drops everything and closes an open window.
            OrderX(A, war, "openinv");
            // Given is cleared and the counts are taken again just before death. A second sword in
            // slot 18 means the drop must include it too.
            A.Given.Clear();
            inv[InventorySubject.Gear1].Itemstack = new ItemStack(sword, 1);
            inv[InventorySubject.Gear1].MarkDirty();
            int sword1 = CountItem(sword), fl1 = CountItem(flint);
            bool wasOpen = inv.HasOpened(A.Player);
            war.Die(EnumDespawnReason.Death,
                new DamageSource {Source = EnumDamageSource.Suicide, Type = EnumDamageType.BluntAttack});
            // After death the window must be closed, every slot empty, and both item counts equal
            // their baselines, counting the drops around the warrior.
            check(wasOpen && !inv.HasOpened(A.Player)
                  && CountItem(sword) == sword1 && CountItem(flint) == fl1
                  && inv.All(x => x.Empty),
                "сеть: погиб с открытым снаряжением — окно закрыто, вещи на земле, ни одна не пропала и не задвоилась (мечей "
                + CountItem(sword) + "/" + sword1 + ")");
            // An old window on the dead subject accepts nothing.
            A.Inventories[inv.InventoryID] = inv;
            inv.Open(A.Player);
            A.Bag[5].Itemstack = new ItemStack(flint, 2);
            A.Bag[5].MarkDirty();
            bool undeadMove = A.Move(A.Bag, 5, inv, InventorySubject.Gear2, 2);
            check(!undeadMove && A.Bag[5].StackSize == 2
                  && inv[InventorySubject.Gear2].Empty,
                "сеть: мёртвому в старое окно положить вещь — отказ (вещь не пропала)");
            // The dead subject's point count is the baseline, so orders to it must leave it
            // unchanged.
            var pointsBefore = war.Points.Count;
            check(!Throws(delegate
            {
                OrderX(A, war, "openinv");
                OrderX(A, war, "stand");
                OrderX(A, war, "hand");
                OrderX(A, war, "addpoint");
            }) && war.Points.Count == pointsBefore,
                "сеть: приказы мёртвому — без исключений, ничего не меняют");
            inv.Close(A.Player);
            A.Inventories.Remove(inv.InventoryID);

            // 9. Groups: only the owner's own living fighters, up to the size limit.
            var war2Rec = Registry.Get(war2.Uid);
            var foreignRec = Registry.Get(foreign.Uid);
            var millerRec = Registry.Get(miller.Uid);
            // The foreign archer as leader must leave both records without a group.
            sys.OnRemote(A.Player, new RemoteMsg {Action = "join", Uid = war2.Uid, Leader = foreign.Uid});
            check((war2Rec == null || war2Rec.Group == null) && foreignRec?.Group == null,
                "сеть: в группу к чужому подданному — отказ");
            sys.OnRemote(B.Player, new RemoteMsg {Action = "join", Uid = foreign.Uid, Leader = war2.Uid});
            check((war2Rec == null || war2Rec.Group == null) && foreignRec?.Group == null,
                "сеть: чужой ставит своего в мою группу — отказ");
            // Joining a subject to itself must be refused.
            sys.OnRemote(A.Player, new RemoteMsg {Action = "join", Uid = war2.Uid, Leader = war2.Uid});
            check(war2Rec?.Group == null, "сеть: в группу к самому себе — отказ");
            // A craftsman cannot join a warrior's group.
            sys.OnRemote(A.Player, new RemoteMsg {Action = "join", Uid = miller.Uid, Leader = war2.Uid});
            check((millerRec == null || millerRec.Group == null) && war2Rec?.Group == null,
                "сеть: ремесленника в группу — отказ");
            sys.OnRemote(A.Player, new RemoteMsg
                {Action = "join", Uid = war2.Uid, Leader = war.Uid});   // the leader is dead
            check(war2Rec?.Group == null, "сеть: в группу к погибшему — отказ");
            // Hires MaxGroupSize + 1 extra warriors for the owner, three blocks apart at z-20.
            // Those that are hired are added to extra and later cleaned up by Run.
            for (int li = 0; li < cfg.MaxGroupSize + 1; li++)
                extra.Add(HireAt(basePos.AddCopy(li * 3, 0, -20), "warrior", owner));
            foreach (var e2 in extra.Where(e => e != null))
                sys.OnRemote(A.Player, new RemoteMsg
                    {Action = "join", Uid = e2.Uid, Leader = war2.Uid});
            // Expected size is MaxGroupSize but at least 2. Example: with a limit of 4, five
            // extras ask to join war2's group, and the group must end up with exactly 4 members.
            int inGroup0 = war2Rec?.Group == null ? 0 : Registry.GroupOf(war2Rec.Group).Count;
            check(inGroup0 == Math.Max(2, cfg.MaxGroupSize),
                "сеть: группа не больше " + cfg.MaxGroupSize + " (послали "
                + (extra.Count + 1) + ", вышло " + inGroup0 + ")");
            // Only the owner can take one out of a group or change its leader.
            sys.OnRemote(B.Player, new RemoteMsg {Action = "leave", Uid = war2.Uid});
            // Neither a leave nor a lead request from the other player may change the group. war2
            // must stay grouped at index 0, the leader.
            sys.OnRemote(B.Player, new RemoteMsg {Action = "lead", Uid = extra[0]?.Uid});
            check(war2Rec?.Group != null && war2Rec.GroupIndex == 0,
                "сеть: чужой выводит из моей группы / меняет ведущего — отказ");
            // The owner's lead order moves extra[0] to index 0.
            sys.OnRemote(A.Player, new RemoteMsg {Action = "lead", Uid = extra[0]?.Uid});
            check(Registry.Get(extra[0]?.Uid)?.GroupIndex == 0,
                "сеть: «Сделать ведущим» хозяином — ведёт");
            // A remote patrol order for the other player's archer must set neither its mode nor a
            // pending mode.
            sys.OnRemote(A.Player, new RemoteMsg {Action = "patrol", Uid = foreign.Uid});
            check(foreign.Mode != "patrol" && Registry.Get(foreign.Uid)?.PendingMode == null,
                "сеть: приказ издалека чужому — отказ");
            // war2 is a warrior, so "work" is refused. "post" is refused because war2 has no post.
            sys.OnRemote(A.Player, new RemoteMsg {Action = "work", Uid = war2.Uid});
            check(war2.Mode != "work", "сеть: «За работу» ратнику издалека — отказ");
            sys.OnRemote(A.Player, new RemoteMsg {Action = "post", Uid = war2.Uid});
            check(war2.Mode != "stand", "сеть: «На пост» издалека без поста — отказ");

            // 10. The owner's list shows only his own living subjects.
            int rows = SubjectsSystem.BuildRows(w, owner).Count;
            int rowsOther = SubjectsSystem.BuildRows(w, other).Count;
            check(rows == 2 + extra.Count(e => e != null)
                  && rowsOther == 1,
                "сеть: список «Мои подданные» — только свои живые (" + rows + ", у чужого " + rowsOther + ")");
        }

        /// <summary>
        /// Moves a fake player's entity and sets its dimension. The default 0 is the dimension
        /// every other position in the test uses.
        /// </summary>
        internal static void SetP(FakePlayer p, Vec3d v, int dim = 0)
        {
            p.Entity.Pos.SetPos(v);
            p.Entity.Pos.Dimension = dim;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the player type FakePlayer.cs emits skip access checks against the named assembly. The
    /// runtime honours it by name, and the BCL declares no public one. It stands here because
    /// FakePlayer.cs has a file-scoped namespace and so cannot hold a second one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
