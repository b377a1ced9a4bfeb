/*
 * Keeps a hired humanoid's settings, posts, patrol points and group link in a tree under
 * WatchedAttributes. Typed properties read and write that tree, and call MarkData so clients see
 * the change; some also copy values into the server-side registry record. On the server each tick
 * records the leader trail, handles doors, counts down alarms, refreshes held-item animations and
 * self-heals. Incoming damage either is dropped as friendly or spreads the attacker as a target
 * through Assist, CallHelp and AlertGroup. On load, CheckRecord then ApplyRecord reconcile the
 * entity with its record, and Die drops gear, updates the registry and tells the owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex;

/// <summary>A hired humanoid. Its own state is kept in its WatchedAttributes,
/// so it survives a load and a client can read it back.</summary>
public class EntitySubject : EntityHumanoid
{
  /// <summary>Where the subject's own data lives in WatchedAttributes.</summary>
  public const string Tree = "lhsubj";

  /// <summary>
  /// Role parsed from the entity code path, cached by Role and used only while no role is stored.
  /// </summary>
  string roleFromCode;

  /// <summary>
  /// Wait used for a patrol point whose stored wait is missing or negative.
  /// </summary>
  public const int DefaultWait = 10;
  /// <summary>
  /// A point whose wait equals this is a pass-through point, per IsPassPoint.
  /// </summary>
  public const int PassWait = 0;

  /// <summary>
  /// Where the current fight began. MarkFight sets it only when a new fight starts, and LeashCenter
  /// uses it while InFight holds.
  /// </summary>
  public Vec3d EngagePos;
  /// <summary>
  /// InFight stays true for this many milliseconds after the last MarkFight.
  /// </summary>
  public const int FightMemoryMs = 8000;
  /// <summary>
  /// Last time MarkFight(target) alerted the group, so alerts go out at most once per 500 ms.
  /// </summary>
  long groupFightMs;

  /// <summary>
  /// When set, MarkFight writes up to three calling frames into FightBy as a "Type.Method&lt;"
  /// chain.
  /// </summary>
  internal static bool TraceFight;
  internal string FightBy;

  /// <summary>
  /// Tick-time accumulators: healing runs every 3 s and held-animation refresh every 0.25 s.
  /// </summary>
  float healAcc;
  float heldAnimAcc;

  /// <summary>
  /// Watched key holding the bow draw stage, which clients turn into the bow's renderVariant.
  /// </summary>
  public const string BowDrawKey = "lhbowdraw";
  /// <summary>
  /// While this animation is active, the right-hand held idle animation is stopped.
  /// </summary>
  public string CombatAnim;

  IdleLife idle;
  /// <summary>
  /// Codes of the held idle animations now started, so SwitchAnim can stop them when the wanted one
  /// changes.
  /// </summary>
  string heldIdleR;
  string heldIdleL;
  EntityBehaviorSubjectInv invBh;

  /// <summary>
  /// Counters for diagnostics: SyncHands calls, blocked friendly hits and a text description of the
  /// last one.
  /// </summary>
  internal static int SyncCount;
  internal static int FriendHitsBlocked;
  internal static string FriendHitLast;
  /// <summary>
  /// Read only in the friendly-hit description, as milliseconds since this value.
  /// </summary>
  internal long LastShotMs;

  /// <summary>
  /// Current assist target; it counts only until assistUntilMs, which each Assist pushes AssistMs
  /// ahead.
  /// </summary>
  Entity assistTarget;
  long assistUntilMs;
  const int AssistMs = 20000;

  /// <summary>
  /// Last thief alarmed about; the same thief cannot raise a new alarm within AlarmRepeatMs.
  /// </summary>
  Entity alarmThief;
  const int AlarmRepeatMs = 10000;
  /// <summary>
  /// Seconds between raising an alarm and acting on it in TickAlarm.
  /// </summary>
  public const float AlarmSec = 1f;

  /// <summary>
  /// Recent ground positions; RecordTrail fills it only for a group leader and clears it otherwise.
  /// </summary>
  public readonly List<Vec3d> Trail = new List<Vec3d>();
  /// <summary>
  /// Start far in the past so time checks such as InFight are false right after spawn.
  /// </summary>
  public long LastFightMs = -100000L;
  readonly DoorOpener doors = new DoorOpener();
  internal long LastHitMs = -100000L;
  long lastCallMs = -100000L;
  /// <summary>
  /// Negative means no alarm is counting down.
  /// </summary>
  float alarmDelay = -1f;
  long lastAlarmMs = -100000L;

  /// <summary>
  /// Precomputed key sets for the five named positions, so GetPos and SetPos don't allocate on each
  /// call.
  /// </summary>
  static readonly Dictionary<string, string[]> PosKeys = new Dictionary<string, string[]>
  {
    ["bed"] = PosKeysOf("bed"),
    ["post"] = PosKeysOf("post"),
    ["station"] = PosKeysOf("station"),
    ["in"] = PosKeysOf("in"),
    ["out"] = PosKeysOf("out")
  };

  /// <summary>
  /// Ordered wait choices, starting with PassWait.
  /// </summary>
  public static readonly int[] WaitSteps = { 0, 3, 10, 30, 60, 180, 600 };
  /// <summary>
  /// Inventory slots searched, in this order, for a healing item.
  /// </summary>
  static readonly int[] HealSlots = { InventorySubject.Gear1, InventorySubject.Gear2 };

  /// <summary>
  /// Never null: a missing tree is created and attached. CreateData marks nothing dirty; the next
  /// MarkData sends it.
  /// </summary>
  public ITreeAttribute Data => WatchedAttributes.GetTreeAttribute(Tree) ?? CreateData();

  ITreeAttribute CreateData()
  {
    ITreeAttribute t = new TreeAttribute();
    WatchedAttributes[Tree] = t;
    return t;
  }

  /// <summary>Tell the client the data changed — attribute writes alone aren't enough:
  /// the modification has to be marked dirty, or it isn't sent.</summary>
  public void MarkData() => WatchedAttributes.MarkPathDirty(Tree);

  /// <summary>Identifies the subject across reloads; the registry keeps the rest.</summary>
  public string Uid => Data.GetString("uid");

  /// <summary>
  /// A stored role wins. Otherwise the second dash-separated part of the code path is used and
  /// cached, so "x-archer-female" gives "archer" and a path with no dash gives "warrior". A null
  /// Code gives "warrior" without caching.
  /// </summary>
  public string Role
  {
    get
    {
      string stored = Data.GetString("role");
      if (stored != null) return stored;
      if (Code == null) return "warrior";
      return roleFromCode ??= RoleFromCode(Code.Path);
    }
  }

  static string RoleFromCode(string path)
  {
    string[] parts = (path ?? "").Split('-');
    return parts.Length <= 1 ? "warrior" : parts[1];
  }

  public string OwnerUid => Data.GetString("owner");

  public string OwnerName => Data.GetString("ownerName", "?");

  /// <summary>
  /// Defaults to "home". The setter also copies the value into the server record, so the registry
  /// matches while the entity is unloaded.
  /// </summary>
  public string Mode
  {
    get => Data.GetString("mode", "home");
    set
    {
      Data.SetString("mode", value);
      MarkData();
      SubjectRecord record = Record;
      if (record != null) record.Mode = value;
    }
  }

  /// <summary>
  /// An unchanged value returns early, so nothing is marked dirty. Null is stored as "".
  /// </summary>
  public string Status
  {
    get => Data.GetString("status", "");
    set
    {
      if (Data.GetString("status", "") == value) return;
      Data.SetString("status", value ?? "");
      MarkData();
      SubjectRecord record = Record;
      if (record != null) record.Status = value ?? "";
    }
  }

  /// <summary>
  /// Null on the client, so the setters there only touch attributes.
  /// </summary>
  public SubjectRecord Record => Api?.Side == EnumAppSide.Server ? Registry.Get(Uid) : null;

  public string GroupUid => Data.GetString("grp");

  public int GroupIndex => Data.GetInt("grpi", 0);

  public string GroupLeaderName => Data.GetString("grpn", "?");

  /// <summary>
  /// A leader's group uid is its own uid, so only other members count as followers.
  /// </summary>
  public bool IsFollower => GroupUid != null && GroupUid != Uid;

  /// <summary>
  /// A null record or a record without a group clears all three group keys. The leader name comes
  /// from the leader's record, or "?" if that record is missing.
  /// </summary>
  public void SyncGroup(SubjectRecord r)
  {
    if (r == null || r.Group == null)
    {
      Data.RemoveAttribute("grp");
      Data.RemoveAttribute("grpi");
      Data.RemoveAttribute("grpn");
    }
    else
    {
      Data.SetString("grp", r.Group);
      Data.SetInt("grpi", r.GroupIndex);
      Data.SetString("grpn", Registry.Get(r.Group)?.Name ?? "?");
    }
    MarkData();
  }

  /// <summary>
  /// Null unless this is a follower whose leader record is active and whose leader entity is
  /// loaded, alive and in the same dimension.
  /// </summary>
  public EntitySubject GroupLeader()
  {
    if (!IsFollower) return null;
    SubjectRecord record = Registry.Get(GroupUid);
    if (record == null || !record.Active) return null;
    EntitySubject leader = World.GetEntityById(record.EntityId) as EntitySubject;
    if (leader == null || !leader.Alive || leader.Pos.Dimension != Pos.Dimension) return null;
    return leader;
  }

  /// <summary>
  /// Only a group leader keeps a trail; ungrouped subjects and followers clear theirs. Points are
  /// skipped while airborne or swimming.
  /// </summary>
  void RecordTrail()
  {
    if (GroupUid == null || IsFollower)
    {
      if (Trail.Count > 0) Trail.Clear();
      return;
    }
    if (!OnGround || Swimming) return;
    RouteLogic.TrailAdd(Trail, Pos.X, Pos.Y, Pos.Z);
  }

  /// <summary>
  /// Copies live state into the registry record so it stays current while the entity is unloaded.
  /// The position is cast to int, which truncates toward zero.
  /// </summary>
  public void Snapshot()
  {
    SubjectRecord record = Record;
    if (record == null) return;
    record.LastX = (int)Pos.X;
    record.LastY = (int)Pos.Y;
    record.LastZ = (int)Pos.Z;
    record.HasLast = true;
    record.Mode = Mode;
    record.Status = Status;
    record.HasPost = PostPos != null;
    record.Points = Points.Count;
    record.WorkReady = StationPos != null && InPos != null && OutPos != null;
  }

  public string SawMode
  {
    get => Data.GetString("sawMode", "planks");
    set { Data.SetString("sawMode", value); MarkData(); }
  }

  /// <summary>
  /// Total game hours. The setter does not call MarkData.
  /// </summary>
  public double LastWorkHours
  {
    get => Data.GetDouble("lastWork", 0);
    set => Data.SetDouble("lastWork", value);
  }

  public BlockPos BedPos => GetPos("bed");
  public BlockPos PostPos => GetPos("post");
  public BlockPos StationPos => GetPos("station");
  public BlockPos InPos => GetPos("in");
  public BlockPos OutPos => GetPos("out");

  /// <summary>
  /// For example "bed" gives bedX, bedY, bedZ and bedD, with D holding the dimension.
  /// </summary>
  static string[] PosKeysOf(string key) => new[] { key + "X", key + "Y", key + "Z", key + "D" };

  static string[] KeysFor(string key) => PosKeys.TryGetValue(key, out string[] keys) ? keys : PosKeysOf(key);

  /// <summary>
  /// Only the X key decides whether a position is set; missing Y, Z or D read as 0.
  /// </summary>
  public BlockPos GetPos(string key)
  {
    string[] keys = KeysFor(key);
    ITreeAttribute data = Data;
    if (!data.HasAttribute(keys[0])) return null;
    return new BlockPos(data.GetInt(keys[0], 0), data.GetInt(keys[1], 0), data.GetInt(keys[2], 0), data.GetInt(keys[3], 0));
  }

  /// <summary>
  /// Null removes all four keys.
  /// </summary>
  public void SetPos(string key, BlockPos p)
  {
    string[] keys = KeysFor(key);
    if (p == null)
    {
      foreach (string k in keys) Data.RemoveAttribute(k);
    }
    else
    {
      Data.SetInt(keys[0], p.X);
      Data.SetInt(keys[1], p.Y);
      Data.SetInt(keys[2], p.Z);
      Data.SetInt(keys[3], p.dimension);
    }
    MarkData();
  }

  /// <summary>
  /// Stored as a flat int array of x,y,z triples with no dimension; reads use the entity's current
  /// dimension and ignore a trailing incomplete triple. Each get builds a new list, so edits only
  /// stick if the list is assigned back.
  /// </summary>
  public List<BlockPos> Points
  {
    get
    {
      List<BlockPos> points = new List<BlockPos>();
      int[] raw = (Data["points"] as IntArrayAttribute)?.value;
      if (raw != null)
      {
        for (int i = 0; i + 2 < raw.Length; i += 3)
          points.Add(new BlockPos(raw[i], raw[i + 1], raw[i + 2], Pos.Dimension));
      }
      return points;
    }
    set
    {
      int[] raw = new int[value.Count * 3];
      for (int i = 0; i < value.Count; i++)
      {
        raw[i * 3] = value[i].X;
        raw[i * 3 + 1] = value[i].Y;
        raw[i * 3 + 2] = value[i].Z;
      }
      Data["points"] = new IntArrayAttribute(raw);
      MarkData();
    }
  }

  /// <summary>
  /// Integer division, so an array of 7 ints gives 2 points.
  /// </summary>
  public int PointCount => ((Data["points"] as IntArrayAttribute)?.value?.Length ?? 0) / 3;

  /// <summary>
  /// Returns null out of range. Point 2 needs raw index 8, so the array must have at least 9 ints.
  /// </summary>
  public BlockPos PointAt(int i)
  {
    int[] raw = (Data["points"] as IntArrayAttribute)?.value;
    if (raw == null || i < 0 || i * 3 + 2 >= raw.Length) return null;
    return new BlockPos(raw[i * 3], raw[i * 3 + 1], raw[i * 3 + 2], Pos.Dimension);
  }

  /// <summary>
  /// Not marked dirty and not bounded; CurrentPatrolPoint wraps it with GameMath.Mod, so index 5 or
  /// -1 with 3 points both give point 2.
  /// </summary>
  public int PatrolIndex
  {
    get => Data.GetInt("pi", 0);
    set => Data.SetInt("pi", value);
  }

  /// <summary>
  /// A stored value outside Pursuit.All falls back by role: archers "hold", everyone else "chase".
  /// </summary>
  public string Pursue
  {
    get
    {
      string stored = Data.GetString("pursue");
      if (Array.IndexOf(Pursuit.All, stored) < 0) return Role == "archer" ? "hold" : "chase";
      return stored;
    }
    set { Data.SetString("pursue", value); MarkData(); }
  }

  /// <summary>
  /// Falls back to "defend". "never" makes Assist ignore players.
  /// </summary>
  public string People
  {
    get
    {
      string stored = Data.GetString("people");
      return Array.IndexOf(PeopleStance.All, stored) < 0 ? "defend" : stored;
    }
    set { Data.SetString("people", value); MarkData(); }
  }

  public bool BreakIn
  {
    get => Data.GetBool("breakin", true);
    set { Data.SetBool("breakin", value); MarkData(); }
  }

  /// <summary>
  /// Only values in FireRanges.All are kept; anything else reads as 24.
  /// </summary>
  public int FireRange
  {
    get
    {
      int stored = Data.GetInt("fireRange", 24);
      return Array.IndexOf(FireRanges.All, stored) < 0 ? 24 : stored;
    }
    set { Data.SetInt("fireRange", value); MarkData(); }
  }

  /// <summary>
  /// Normalised to 1 or -1; a stored 0 reads as 1.
  /// </summary>
  public int PatrolDir
  {
    get => Data.GetInt("pdir", 1) >= 0 ? 1 : -1;
    set => Data.SetInt("pdir", value < 0 ? -1 : 1);
  }

  /// <summary>
  /// Indexed like Points; an empty array means every point uses DefaultWait.
  /// </summary>
  public int[] PointWaits
  {
    get => (Data["pw"] as IntArrayAttribute)?.value ?? new int[0];
    set { Data["pw"] = new IntArrayAttribute(value); MarkData(); }
  }

  /// <summary>
  /// With waits {0, 30}: point 0 is a pass point, point 1 waits 30, and point 2 gets DefaultWait
  /// 10.
  /// </summary>
  public int PointWait(int i)
  {
    int[] waits = PointWaits;
    if (i < 0 || i >= waits.Length || waits[i] < 0) return DefaultWait;
    return waits[i];
  }

  public bool IsPassPoint(int i) => PointWait(i) == PassWait;

  public bool InFight => World.ElapsedMilliseconds - LastFightMs < FightMemoryMs;

  /// <summary>
  /// Besides marking the fight, on the server it alerts the group with fight=true so mates mark
  /// theirs too. This is throttled to once per 500 ms.
  /// </summary>
  public void MarkFight(Entity target)
  {
    MarkFight();
    if (target == null || GroupUid == null || Api?.Side != EnumAppSide.Server) return;
    if (World.ElapsedMilliseconds - groupFightMs < 500) return;
    groupFightMs = World.ElapsedMilliseconds;
    AlertGroup(target, true);
  }

  /// <summary>
  /// EngagePos is reset only when a new fight starts, so it stays fixed while the fight goes on.
  /// Patrolling subjects and followers use where they stand; others use their anchor.
  /// </summary>
  public void MarkFight()
  {
    if (!InFight || EngagePos == null)
      EngagePos = Mode == "patrol" || IsFollower ? Pos.XYZ.Clone() : Anchor();
    LastFightMs = World.ElapsedMilliseconds;
    if (TraceFight)
    {
      StackTrace trace = new StackTrace(1, false);
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < Math.Min(3, trace.FrameCount); i++)
      {
        MethodBase method = trace.GetFrame(i)?.GetMethod();
        sb.Append(method?.DeclaringType?.Name + "." + method?.Name + "<");
      }
      FightBy = sb.ToString();
    }
  }

  /// <summary>
  /// Checked in this order: a fighting follower is leashed to its live leader; any fighting subject
  /// to EngagePos; a non-patrolling non-follower to its anchor. Otherwise it uses its own position,
  /// so nothing pulls it back.
  /// </summary>
  public Vec3d LeashCenter()
  {
    if (InFight && IsFollower && Api?.Side == EnumAppSide.Server)
    {
      EntitySubject leader = GroupLeader();
      if (leader != null) return leader.Pos.XYZ;
    }
    if (InFight && EngagePos != null) return EngagePos;
    if (Mode != "patrol" && !IsFollower) return Anchor();
    return Pos.XYZ;
  }

  public bool IsOwner(IPlayer p) => p != null && p.PlayerUID == OwnerUid;

  /// <summary>
  /// Uses the mode's point and falls back to the bed, then to the current position. A block
  /// position is centred by adding 0.5 on x and z.
  /// </summary>
  public Vec3d Anchor()
  {
    BlockPos anchor = Mode switch
    {
      "stand" => PostPos,
      "patrol" => CurrentPatrolPoint(),
      "work" => StationPos,
      _ => BedPos
    } ?? BedPos;
    return anchor != null ? anchor.ToVec3d().Add(0.5, 0, 0.5) : Pos.XYZ;
  }

  BlockPos CurrentPatrolPoint()
  {
    int count = PointCount;
    if (count == 0) return null;
    return PointAt(GameMath.Mod(PatrolIndex, count));
  }

  /// <summary>
  /// Horizontal only and compared squared: a LeashRange of 20 allows a squared distance of up to
  /// 400.
  /// </summary>
  public bool WithinLeash(Vec3d at)
  {
    float range = SubjectsConfig.Current.LeashRange;
    return at.HorizontalSquareDistanceTo(LeashCenter()) <= range * range;
  }

  /// <summary>
  /// Clients listen for bow draw changes; the server routes every damage event through
  /// SubjectArmor.Apply.
  /// </summary>
  public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
  {
    base.Initialize(properties, api, InChunkIndex3d);
    if (api.Side != EnumAppSide.Server)
    {
      WatchedAttributes.RegisterModifiedListener(BowDrawKey, ApplyBowDraw);
      return;
    }
    EntityBehaviorHealth health = GetBehavior<EntityBehaviorHealth>();
    if (health != null)
      health.onDamaged += (dmg, src) => SubjectArmor.Apply(this, dmg, src);
  }

  /// <summary>
  /// Slot 15 is the right hand. A draw of 0 or less removes renderVariant, so the bow renders
  /// undrawn.
  /// </summary>
  void ApplyBowDraw()
  {
    ItemStack bow = Inv?[InventorySubject.RightHand]?.Itemstack;
    if (bow == null) return;
    int draw = WatchedAttributes.GetInt(BowDrawKey, 0);
    if (draw <= 0)
    {
      bow.TempAttributes.RemoveAttribute("renderVariant");
      return;
    }
    bow.TempAttributes.SetInt("renderVariant", draw);
  }

  public bool AnimOn(string code)
  {
    foreach (AnimationMetaData anim in AnimManager.ActiveAnimationsByAnimCode.Values)
    {
      if (anim.Code == code) return true;
    }
    return false;
  }

  public IdleLife Idle => idle ??= new IdleLife(this);

  /// <summary>
  /// The right-hand idle animation is suppressed while CombatAnim plays; the left hand always
  /// follows its item.
  /// </summary>
  public void UpdateHeldAnims()
  {
    bool combat = CombatAnim != null && AnimManager.IsAnimationActive(CombatAnim);
    ItemSlot right = RightHandItemSlot;
    ItemSlot left = LeftHandItemSlot;
    string wantRight = !combat && right?.Itemstack != null
      ? right.Itemstack.Collectible.GetHeldTpIdleAnimation(right, this, EnumHand.Right)
      : null;
    string wantLeft = left?.Itemstack == null
      ? null
      : left.Itemstack.Collectible.GetHeldTpIdleAnimation(left, this, EnumHand.Left);
    SwitchAnim(ref heldIdleR, wantRight);
    SwitchAnim(ref heldIdleL, wantLeft);
  }

  /// <summary>
  /// Does nothing when unchanged. Otherwise it stops the old animation before starting the new one
  /// and keeps the new code in the field.
  /// </summary>
  void SwitchAnim(ref string cur, string want)
  {
    if (cur == want) return;
    if (cur != null) AnimManager.StopAnimation(cur);
    cur = want;
    if (want != null) AnimManager.StartAnimation(want);
  }

  /// <summary>
  /// Everything after base runs only on the server for a living subject. Healing is checked every 3
  /// s outside fights and only below half health, for example at 9 of 20. It uses the first of
  /// slots 18 and 19 with a positive heal value and consumes one item.
  /// </summary>
  public override void OnGameTick(float dt)
  {
    base.OnGameTick(dt);
    if (Api.Side != EnumAppSide.Server || !Alive) return;
    RecordTrail();
    doors.Tick(this, dt);
    TickAlarm(dt);
    if ((heldAnimAcc += dt) >= 0.25f)
    {
      heldAnimAcc = 0f;
      UpdateHeldAnims();
    }
    if ((healAcc += dt) < 3f) return;
    healAcc = 0f;
    if (InFight) return;
    EntityBehaviorHealth health = GetBehavior<EntityBehaviorHealth>();
    InventorySubject inv = Inv;
    if (health == null || inv == null || health.Health >= health.MaxHealth * 0.5f) return;
    foreach (int index in HealSlots)
    {
      ItemSlot slot = inv[index];
      CollectibleObject collectible = slot.Itemstack?.Collectible;
      float heal = collectible?.GetBehavior<CollectibleBehaviorHealingItem>()?.Health
        ?? collectible?.Attributes?["health"].AsFloat(0f)
        ?? 0f;
      if (heal <= 0f) continue;
      ReceiveDamage(new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.Heal }, heal);
      slot.TakeOut(1);
      slot.MarkDirty();
      World.PlaySoundAt(new AssetLocation("game:sounds/player/poultice-applied"), this, null, true, 32f, 1f);
      return;
    }
  }

  /// <summary>
  /// CheckRecord is queued before ApplyRecord, so a removed copy or dead subject is gone first and
  /// ApplyRecord then returns on !Alive.
  /// </summary>
  public override void OnEntityLoaded()
  {
    base.OnEntityLoaded();
    if (Api.Side == EnumAppSide.Server)
    {
      EnsureLook();
      Api.Event.EnqueueMainThreadTask(CheckRecord, "pelsabex-check");
      Api.Event.EnqueueMainThreadTask(ApplyRecord, "pelsabex-record");
    }
  }

  public override void OnEntitySpawn()
  {
    base.OnEntitySpawn();
    if (Api.Side == EnumAppSide.Server) EnsureLook();
  }

  /// <summary>
  /// The persisted "dressed" flag makes this run once per entity. Female codes also get beard and
  /// mustache set to "none".
  /// </summary>
  public void EnsureLook()
  {
    if (Data.GetBool("dressed", false)) return;
    Data.SetBool("dressed", true);
    MarkData();
    if (Code.Path.EndsWith("-female"))
    {
      EntityBehaviorExtraSkinnable skin = GetBehavior<EntityBehaviorExtraSkinnable>();
      if (skin?.AvailableSkinPartsByCode != null)
      {
        foreach (string part in new[] { "beard", "mustache" })
        {
          if (skin.AvailableSkinPartsByCode.ContainsKey(part))
            skin.selectSkinPart(part, "none", false, false);
        }
      }
    }
    Dress();
  }

  /// <summary>
  /// Picks one random outfit for the role and marks each item as issued, which DropHands and
  /// SwapHand never hand out. An item goes in only when its slot is an empty cloth slot; unknown
  /// item codes are logged and skipped. Returns how many items were placed.
  /// </summary>
  public int Dress()
  {
    InventorySubject inv = Inv;
    string[][] outfits = SubjectsConfig.Current.OutfitsFor(Role);
    if (inv == null || outfits.Length == 0) return 0;
    int dressed = 0;
    foreach (string code in outfits[World.Rand.Next(outfits.Length)])
    {
      Item item = World.GetItem(new AssetLocation(code));
      if (item == null)
      {
        Api.Logger.Warning("[pelsabex] одежда при найме: нет предмета {0}", code);
        continue;
      }
      ItemStack stack = new ItemStack(item, 1);
      stack.Attributes.SetBool("lhsubjIssued", true);
      ItemSlot slot = inv.SlotFor(stack);
      if (slot is ItemSlotSubjectCloth && slot.Empty)
      {
        slot.Itemstack = stack;
        slot.MarkDirty();
        dressed++;
      }
    }
    SyncHands();
    return dressed;
  }

  /// <summary>
  /// The pending mode is cleared before it is checked, so a refused pending mode is dropped.
  /// ModeAllowed returning null means allowed. Patrol restarts at point 0.
  /// </summary>
  void ApplyRecord()
  {
    SubjectRecord record = Record;
    if (!Alive || record == null || !record.Active) return;
    SyncGroup(record);
    string pending = record.PendingMode;
    record.PendingMode = null;
    if (pending != null && SubjectsSystem.ModeAllowed(this, pending) == null)
    {
      if (pending == "patrol") PatrolIndex = 0;
      if (Rules.WorkOrderMovesMark(Mode, pending)) LastWorkHours = World.Calendar.TotalHours;
      Mode = pending;
    }
    Snapshot();
  }

  /// <summary>
  /// Saves a snapshot only when a living subject is unloaded.
  /// </summary>
  public override void OnEntityDespawn(EntityDespawnData despawn)
  {
    if (Api.Side == EnumAppSide.Server && Alive && despawn != null && despawn.Reason == EnumDespawnReason.Unload)
      Snapshot();
    base.OnEntityDespawn(despawn);
  }

  /// <summary>
  /// With no record while the registry is broken, the entity is kept. An active record pointing to
  /// another entity marks this one as a copy, which leaves. A missing, dead or dismissed record
  /// also removes the entity, and a dismissed record is forgotten.
  /// </summary>
  void CheckRecord()
  {
    if (!Alive) return;
    SubjectRecord record = Registry.Get(Uid);
    if (record == null && Registry.Broken) return;
    if (record != null && record.Active && Rules.IsCopy(record.EntityId, EntityId))
    {
      Api.Logger.Warning("[pelsabex] {0}: копия подданного (id {1}, настоящий — {2}) — уходит", record.Name, EntityId, record.EntityId);
      DropHands();
      Die(EnumDespawnReason.Removed, null);
      return;
    }
    if (record == null || !record.Alive || record.Dismissed)
    {
      DropHands();
      if (record != null && record.Dismissed) Registry.Forget(record.Uid);
      Die(EnumDespawnReason.Removed, null);
    }
  }

  /// <summary>
  /// Slot 15 is the right hand.
  /// </summary>
  public override ItemSlot RightHandItemSlot => Inv?[InventorySubject.RightHand];

  /// <summary>
  /// Slot 16 is the left hand, but slot 20 is shown instead when 16 is empty and 20 is not.
  /// </summary>
  public override ItemSlot LeftHandItemSlot
  {
    get
    {
      InventorySubject inv = Inv;
      if (inv == null) return null;
      ItemSlot left = inv[InventorySubject.LeftHand];
      ItemSlot alt = inv[InventorySubject.Carry];
      return !left.Empty || alt.Empty ? left : alt;
    }
  }

  public InventorySubject Inv => (invBh ??= GetBehavior<EntityBehaviorSubjectInv>())?.Inv;

  /// <summary>
  /// Closes open GUIs first, spawns every non-issued stack, empties all slots, drops any Work.Made
  /// product and clears its key, then syncs.
  /// </summary>
  public void DropHands()
  {
    InventorySubject inv = Inv;
    CloseInvForAll();
    if (inv != null)
    {
      foreach (ItemSlot slot in inv)
      {
        if (slot?.Itemstack == null) continue;
        if (!InventorySubject.IsIssued(slot.Itemstack))
          World.SpawnItemEntity(slot.Itemstack, Pos.XYZ);
        slot.Itemstack = null;
        slot.MarkDirty();
      }
    }
    ItemStack made = Work.Made(this);
    if (made != null)
    {
      World.SpawnItemEntity(made, Pos.XYZ);
      Data.RemoveAttribute("made");
      MarkData();
    }
    SyncHands();
  }

  /// <summary>
  /// Iterates over a copy because closing an inventory can change openedByPlayerGUIds.
  /// </summary>
  void CloseInvForAll()
  {
    InventorySubject inv = Inv;
    if (inv?.openedByPlayerGUIds == null || inv.openedByPlayerGUIds.Count == 0) return;
    foreach (string uid in new List<string>(inv.openedByPlayerGUIds))
    {
      World.PlayerByUid(uid)?.InventoryManager.CloseInventory(inv);
    }
    inv.openedByPlayerGUIds.Clear();
  }

  /// <summary>
  /// Stores the inventory into watched attributes and marks "villagerinv" dirty so clients get the
  /// new hands and gear.
  /// </summary>
  public void SyncHands()
  {
    if (Api?.Side != EnumAppSide.Server) return;
    SyncCount++;
    GetBehavior<EntityBehaviorSubjectInv>()?.storeInv();
    WatchedAttributes.MarkPathDirty("villagerinv");
  }

  /// <summary>
  /// wasAlive is read before base.Die changes it, so a second call does nothing. A copy only drops
  /// its gear on a real death. Other removals count as death only when Rules.RemovalCountsAsDeath
  /// says so. The record is then marked dead and leaves its group, the bed vanishes only if it
  /// still belongs to this uid, and the owner is told.
  /// </summary>
  public override void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
  {
    bool wasAlive = Alive;
    base.Die(reason, damageSourceForDeath);
    if (Api.Side != EnumAppSide.Server || !wasAlive) return;
    SubjectRecord record = Registry.Get(Uid);
    if (record != null && Rules.IsCopy(record.EntityId, EntityId))
    {
      if (reason == EnumDespawnReason.Death) DropHands();
      return;
    }
    if (reason != EnumDespawnReason.Death)
    {
      bool unloaded = reason == EnumDespawnReason.Unload || reason == EnumDespawnReason.Disconnect;
      if (record == null || !Rules.RemovalCountsAsDeath(record.Active, record.EntityId, EntityId, unloaded)) return;
      Api.Logger.Notification("[pelsabex] {0} убран из мира ({1}) — как гибель: вещи на землю, койка исчезает", record.Name, reason);
    }
    DropHands();
    if (record == null) return;
    record.Alive = false;
    SubjectsSystem.ApplyGroupChange(World, Registry.Leave(record));
    if (World.BlockAccessor.GetBlockEntity(record.BedPos) is BESubjectBed bed && bed.Uid == record.Uid)
      bed.Vanish();
    SubjectsSystem.TellOwner(World, record.OwnerUid, "msg-died", new object[] { record.Name, Roles.Name(record.Role) });
  }

  /// <summary>
  /// A friendly cause is refused outright and only recorded; an owned subject counts itself as a
  /// friend. Real damage from another entity, other than healing, on the server starts Assist and
  /// CallHelp against the cause.
  /// </summary>
  public override bool ReceiveDamage(DamageSource damageSource, float damage)
  {
    Entity cause = damageSource?.GetCauseEntity();
    if (cause != null && IsFriend(cause))
    {
      FriendHitsBlocked++;
      Entity source = damageSource.SourceEntity;
      FriendHitLast = string.Concat(
        cause == this ? "сам" : cause.Code?.Path,
        " ",
        damageSource.Type.ToString(),
        " ",
        source?.Code?.Path,
        source != null
          ? $" d{source.Pos.DistanceTo(Pos.XYZ):0.0} v{source.Pos.Motion.Length():0.00} y{source.Pos.Y - Pos.Y:0.0} t{World.ElapsedMilliseconds - LastShotMs}"
          : "");
      return false;
    }
    bool received = base.ReceiveDamage(damageSource, damage);
    if (received && Api.Side == EnumAppSide.Server && cause != null && cause.EntityId != EntityId
        && damageSource.Type != EnumDamageType.Heal)
    {
      Assist(cause);
      CallHelp(cause);
    }
    return received;
  }

  /// <summary>
  /// An ownerless subject befriends only players with no PlayerUID. An owned one befriends its
  /// owner, players named in its owner's friend list, and subjects with the same owner or a
  /// friended owner name.
  /// </summary>
  public bool IsFriend(Entity e)
  {
    if (OwnerUid == null) return e is EntityPlayer wild && wild.PlayerUID == null;
    if (e is EntityPlayer plr)
    {
      var (uid, name) = PelsaBex.People.Who(plr.Player);
      if (plr.Player == null) uid = plr.PlayerUID;
      return uid == OwnerUid || PelsaBex.People.IsFriendName(OwnerUid, name);
    }
    return e is EntitySubject other
      && (other.OwnerUid == OwnerUid || PelsaBex.People.IsFriendName(OwnerUid, other.OwnerName));
  }

  public bool IsAssistTarget(Entity e) =>
    assistTarget != null && e != null && e.EntityId == assistTarget.EntityId && assistTarget.Alive
    && World.ElapsedMilliseconds < assistUntilMs;

  /// <summary>
  /// Friends and crafters are ignored, and so are players when People is "never". Each call renews
  /// the 20 s window; "seekEntity" is sent only for a new target while not fighting.
  /// </summary>
  public void Assist(Entity target)
  {
    if (target == null || !target.Alive || IsFriend(target) || Roles.IsCrafter(Role)) return;
    if (target is EntityPlayer && People == "never") return;
    bool fresh = !IsAssistTarget(target);
    assistTarget = target;
    assistUntilMs = World.ElapsedMilliseconds + AssistMs;
    if (fresh && !InFight) Notify("seekEntity", target);
  }

  /// <summary>
  /// Runs at most once every 2 s. It asks friendly subjects within HelpRange, and half that
  /// vertically, to assist, then alerts the group.
  /// </summary>
  public void CallHelp(Entity target)
  {
    float range = SubjectsConfig.Current.HelpRange;
    if (Api?.Side != EnumAppSide.Server || range <= 0f || target == null || !target.Alive || IsFriend(target)) return;
    if (World.ElapsedMilliseconds - lastCallMs < 2000) return;
    lastCallMs = World.ElapsedMilliseconds;
    Entity[] helpers = World.GetEntitiesAround(Pos.XYZ, range, range / 2f,
      x => x is EntitySubject other && other.EntityId != EntityId && other.Alive && IsFriend(other));
    foreach (Entity helper in helpers)
      ((EntitySubject)helper).Assist(target);
    AlertGroup(target, false);
  }

  internal bool AlarmPending => alarmDelay >= 0f;

  /// <summary>
  /// Returns false for the same thief within 10 s. Nearby non-crafter subjects join if friendly or
  /// if their BreakIn is set, even when their owner differs. The owner gets the block name and
  /// local coordinates.
  /// </summary>
  public bool RaiseAlarm(Entity thief, BlockPos pos)
  {
    long now = World.ElapsedMilliseconds;
    if (alarmThief?.EntityId == thief.EntityId && now - lastAlarmMs < AlarmRepeatMs) return false;
    lastAlarmMs = now;
    alarmThief = thief;
    alarmDelay = AlarmSec;
    AnimManager.StartAnimation(Targets.Anim(this, "wave", 1f));
    World.PlaySoundAt(new AssetLocation("game:sounds/voice/trumpet"), this, null, true, 48f, 0.8f);
    float range = SubjectsConfig.Current.AlarmRange;
    Entity[] near = World.GetEntitiesAround(Pos.XYZ, range, range / 2f,
      x => x is EntitySubject other && other.EntityId != EntityId && other.Alive);
    foreach (EntitySubject other in near)
    {
      if (Roles.IsCrafter(other.Role)) continue;
      if (IsFriend(other) || other.BreakIn) other.Assist(thief);
    }
    AlertGroup(thief, false);
    string thiefName = thief is EntityPlayer plr ? plr.Player?.PlayerName ?? "?" : thief.GetName();
    Vec3i local = pos.ToLocalPosition(Api);
    SubjectsSystem.TellOwner(World, OwnerUid, "msg-alarm", new object[]
    {
      GetName(), thiefName, World.BlockAccessor.GetBlock(pos).GetPlacedBlockName(World, pos),
      local.X.ToString(), local.Y.ToString(), local.Z.ToString()
    });
    return true;
  }

  /// <summary>
  /// When the countdown ends it stops the wave and assists. fresh is read before Assist, which
  /// sends "seekEntity" itself when fresh, so it is sent here only in the other case. A refused
  /// Assist ends the alarm without a fight.
  /// </summary>
  void TickAlarm(float dt)
  {
    if (alarmDelay < 0f) return;
    if ((alarmDelay -= dt) >= 0f) return;
    alarmDelay = -1f;
    AnimManager.StopAnimation("wave");
    Entity thief = alarmThief;
    if (thief == null || !thief.Alive) return;
    bool fresh = !IsAssistTarget(thief) && !InFight;
    Assist(thief);
    if (!IsAssistTarget(thief)) return;
    if (!fresh) Notify("seekEntity", thief);
    MarkFight(thief);
  }

  /// <summary>
  /// Mates within 64 blocks (4096 squared) in the same dimension assist. With fight set they also
  /// call MarkFight(), which does not alert further.
  /// </summary>
  public void AlertGroup(Entity target, bool fight = false)
  {
    if (GroupUid == null || target == null || !target.Alive || IsFriend(target)) return;
    Assist(target);
    foreach (SubjectRecord member in Registry.GroupMembers(GroupUid))
    {
      if (member.Uid == Uid) continue;
      if (World.GetEntityById(member.EntityId) is EntitySubject mate && mate.Alive
          && mate.Pos.Dimension == Pos.Dimension && mate.Pos.SquareDistanceTo(Pos.XYZ) <= 4096d)
      {
        mate.Assist(target);
        if (fight) mate.MarkFight();
      }
    }
  }

  /// <summary>
  /// Only groupmates within 16 blocks (256 squared) in the same dimension are included.
  /// </summary>
  public List<Vec3d> GroupmatePositions()
  {
    List<Vec3d> positions = new List<Vec3d>();
    if (GroupUid == null) return positions;
    foreach (SubjectRecord member in Registry.GroupMembers(GroupUid))
    {
      if (member.Uid == Uid) continue;
      if (World.GetEntityById(member.EntityId) is EntitySubject mate && mate.Alive
          && mate.Pos.Dimension == Pos.Dimension && mate.Pos.SquareDistanceTo(Pos.XYZ) <= 256d)
        positions.Add(mate.Pos.XYZ);
    }
    return positions;
  }

  /// <summary>
  /// Only for grouped subjects, while the assist window runs and the target is alive, in the same
  /// dimension and under 32 blocks (1024 squared) away.
  /// </summary>
  public Entity FocusTarget
  {
    get
    {
      if (GroupUid == null || assistTarget == null || !assistTarget.Alive
          || World.ElapsedMilliseconds >= assistUntilMs || assistTarget.Pos.Dimension != Pos.Dimension
          || !(assistTarget.Pos.SquareDistanceTo(Pos.XYZ) < 1024d))
        return null;
      return assistTarget;
    }
  }

  /// <summary>
  /// Non-owners only get a message from the server. On the owner's client a baton sends an order
  /// for non-crafters, sneaking sends a hand swap, and otherwise the GUI opens.
  /// </summary>
  public override void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode)
  {
    if (mode != EnumInteractMode.Interact || byEntity is not EntityPlayer plr || !Alive)
    {
      base.OnInteract(byEntity, slot, hitPosition, mode);
      return;
    }
    IPlayer player = plr.Player;
    if (!IsOwner(player))
    {
      if (Api.Side == EnumAppSide.Server && player is IServerPlayer serverPlayer)
        SubjectsSystem.Tell(serverPlayer, "msg-serves", new object[] { OwnerName });
      return;
    }
    if (Api is not ICoreClientAPI capi) return;
    if (slot?.Itemstack?.Collectible is ItemBaton && !Roles.IsCrafter(Role))
    {
      SubjectsSystem.ClientChannel?.SendPacket(new OrderMsg { Entity = EntityId, Action = "baton" });
      return;
    }
    if (plr.Controls.ShiftKey || plr.Controls.Sneak)
    {
      SubjectsSystem.ClientChannel?.SendPacket(new OrderMsg { Entity = EntityId, Action = "hand" });
      return;
    }
    GuiSubject.Open(capi, this);
  }

  /// <summary>
  /// An item with a dedicated slot merges into a matching stack or replaces what is there; the
  /// replaced stack goes to the player or the ground unless it was issued. Anything else swaps with
  /// the right hand, which gets a clone while the player's slot is emptied.
  /// </summary>
  public void SwapHand(IPlayer player, ItemSlot slot)
  {
    InventorySubject inv = Inv;
    ItemSlot target = slot?.Itemstack != null ? inv?.SlotFor(slot.Itemstack) : null;
    if (target != null)
    {
      if (target.Itemstack != null
          && target.Itemstack.Equals(World, slot.Itemstack, GlobalConstants.IgnoredStackAttributes)
          && slot.TryPutInto(World, target, slot.StackSize) > 0)
      {
        slot.MarkDirty();
        target.MarkDirty();
        SyncHands();
        return;
      }
      ItemStack old = target.Itemstack;
      target.Itemstack = slot.TakeOutWhole();
      slot.MarkDirty();
      if (InventorySubject.IsIssued(old)) old = null;
      if (old != null && !player.InventoryManager.TryGiveItemstack(old, true))
        World.SpawnItemEntity(old, player.Entity.Pos.XYZ);
      target.MarkDirty();
      SyncHands();
      return;
    }
    ItemSlot hand = RightHandItemSlot;
    if (hand == null) return;
    ItemStack held = hand.Itemstack;
    ItemStack given = slot?.Itemstack;
    if (given == null && held == null) return;
    hand.Itemstack = given?.Clone();
    if (given != null)
    {
      slot.Itemstack = null;
      slot.MarkDirty();
    }
    if (held != null && !player.InventoryManager.TryGiveItemstack(held, true))
      World.SpawnItemEntity(held, player.Entity.Pos.XYZ);
    hand.MarkDirty();
    SyncHands();
  }

  /// <summary>
  /// Status is appended as a language key, prefixed "pelsabex:", when not empty.
  /// </summary>
  public override string GetInfoText()
  {
    StringBuilder sb = new StringBuilder(base.GetInfoText());
    sb.AppendLine(Lang.Get("pelsabex:info-role", Roles.Name(Role)));
    sb.AppendLine(Lang.Get("pelsabex:info-owner", OwnerName));
    string status = Status;
    if (!string.IsNullOrEmpty(status)) sb.AppendLine(Lang.Get("pelsabex:" + status));
    return sb.ToString();
  }
}
