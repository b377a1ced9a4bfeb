/*
 * Manages the head part of a hire bed and the one worker tied to it. Hire creates a registry
 * record and spawns the worker entity beside the bed. The record's Uid is stored on the bed and in
 * the entity's data. On server load, Initialize checks the bed against its record: a bed whose
 * record belongs to another position is unlinked, and a bed whose worker is gone is removed
 * through Vanish. Breaking or otherwise removing the bed goes through Dismiss, which drops the
 * stored coin balance and despawns the worker or flags the record. Uid, role, name and owner name
 * persist through the tree attributes.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelsaBex;

public class BESubjectBed : BlockEntity
{

    /// <summary>
    /// Links the bed, its registry record and the entity's "uid" data entry; null means the bed has
    /// no worker, and Hire only runs while it is null.
    /// </summary>
    public string Uid;
    public string Role;

    string name, ownerName;
    public string Name { get { return name; } }
    public string OwnerName { get { return ownerName; } }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // Falls back to the block's "role" variant when no role came from the tree attributes.
        if (Role == null) Role = Block?.Variant?["role"];
        if (api.Side != EnumAppSide.Server || Uid == null) return;

        SubjectRecord r = Registry.Get(Uid);
        // A missing record only counts as a lost worker when the registry is not Broken; otherwise
        // the bed is left as it is.
        if (r == null && Registry.Broken) return;
        // A live record whose bed is at another position means this block is a copy: it is
        // unlinked and its shown names cleared, and MarkDirty(true) resends that to clients.
        if (r != null && r.Alive && !SameBed(r))
        {
            Api.Logger.Warning("[pelsabex] койка {0} — копия (настоящая в {1}), отвязана", Pos, r.BedPos);
            Uid = null;
            name = null;
            ownerName = null;
            MarkDirty(true);
            return;
        }
        // The removal is deferred through a 50 ms callback rather than replacing the block inside
        // Initialize.
        if (r == null || !r.Alive) RegisterDelayedCallback(_ => Vanish(), 50);
    }

    bool SameBed(SubjectRecord r)
    {
        // All four coordinates must match, including the dimension.
        return r.BedX == Pos.X && r.BedY == Pos.Y && r.BedZ == Pos.Z && r.BedDim == Pos.dimension;
    }

    public void Hire(IServerPlayer by)
    {
        if (by != null) Hire(by.PlayerUID, by.PlayerName, by);
    }
    public void Hire(string ownerUid, string ownerNameIn, IServerPlayer notify)
    {
        // Refuses a second hire on an already linked bed and an ownerless hire.
        if (Uid != null || ownerUid == null) return;
        IWorldAccessor w = Api.World;
        string gender = w.Rand.Next(2) == 0 ? "male" : "female";
        // The entity code is built from role and a random gender, e.g. role r and "female" give
        // pelsabex:elvalio-r-female; a missing type aborts before any state changes.
        EntityProperties type = w.GetEntityType(new AssetLocation("pelsabex", "elvalio-" + Role + "-" + gender));
        if (type == null)
        {
            Api.Logger.Error("[pelsabex] нет типа elvalio-{0}-{1}", Role, gender);
            return;
        }

        // The "N" format gives 32 hex digits without hyphens.
        Uid = Guid.NewGuid().ToString("N");
        name = RandomName(w, gender);
        ownerName = ownerNameIn;

        // PaidUntil starts 24 game hours after the calendar's current TotalHours.
        SubjectRecord rec = new()
        {
            Uid = Uid, Role = Role,
            OwnerUid = ownerUid, OwnerName = ownerNameIn,
            Name = name,
            BedX = Pos.X, BedY = Pos.Y, BedZ = Pos.Z, BedDim = Pos.dimension,
            PaidUntil = w.Calendar.TotalHours + 24,
        };
        // The record is registered before spawning; its EntityId is only filled in after
        // SpawnEntity assigns one.
        Registry.Add(rec);

        EntitySubject e = (EntitySubject)w.ClassRegistry.CreateEntity(type);
        Vec3d spot = FreeSpot(w);
        e.Pos.SetPos(spot);
        e.Pos.Yaw = (float)(w.Rand.NextDouble() * GameMath.TWOPI);
        // The wage is copied from the config at hire time, so later config changes do not reach
        // this entity's data.
        ITreeAttribute d = e.Data;
        d.SetString("uid", Uid);
        d.SetString("role", Role);
        d.SetString("owner", ownerUid);
        d.SetString("ownerName", ownerNameIn);
        d.SetString("mode", "home");
        d.SetLong("wage", SubjectsConfig.Current.DailyWage);
        d.SetDouble("paidUntil", rec.PaidUntil);
        e.SetPos("bed", Pos);

        e.WatchedAttributes
            .GetOrAddTreeAttribute("nametag")
            .SetString("name", name);

        w.SpawnEntity(e);
        rec.EntityId = e.EntityId;

        // Health is set after spawning: max health from the config, current health filled to that
        // maximum.
        EntityBehaviorHealth hb = e.GetBehavior<EntityBehaviorHealth>();
        if (hb != null)
        {
            hb.BaseMaxHealth = SubjectsConfig.Current.Health;
            hb.UpdateMaxHealth();
            hb.Health = hb.MaxHealth;
        }

        // Resends the new name and owner so clients can show them in the block info.
        MarkDirty(true);
        SubjectsSystem.Tell(notify, "msg-hired", name, Roles.Name(Role));
    }

    /// <summary>
    /// Checks the four horizontal neighbours in BlockFacing.HORIZONTALS order and takes the first
    /// whose own and upper cells have no collision boxes and whose lower cell has some, returning
    /// the centre of that cell at floor height. If none fits, the worker goes on the bed centre,
    /// raised 0.3.
    /// </summary>
    Vec3d FreeSpot(IWorldAccessor w)
    {
        foreach (BlockFacing f in BlockFacing.HORIZONTALS)
        {
            BlockPos p = Pos.AddCopy(f);
            Block foot = w.BlockAccessor.GetBlock(p);
            Block head = w.BlockAccessor.GetBlock(p.UpCopy());
            Block floor = w.BlockAccessor.GetBlock(p.DownCopy());
            if (foot.CollisionBoxes == null && head.CollisionBoxes == null && floor.CollisionBoxes != null)
                return p.ToVec3d().Add(0.5, 0, 0.5);
        }
        return Pos.ToVec3d().Add(0.5, 0.3, 0.5);
    }

    static string RandomName(IWorldAccessor w, string gender)
    {
        // The lang entry is a comma list; blank parts are dropped and names trimmed, so "a, ,b"
        // yields two names, and an empty list yields "?".
        string[] names = Lang.Get("pelsabex:names-" + gender).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return names.Length == 0 ? "?" : names[w.Rand.Next(names.Length)];
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        if (Api.Side == EnumAppSide.Server && Uid != null)
        {
            SubjectRecord rec = Dismiss();
            if (rec != null)
            {
                if (byPlayer is IServerPlayer sp) SubjectsSystem.Tell(sp, "msg-dismissed", rec.Name);
                // The owner is told separately unless the breaker is the owner; a null breaker
                // always triggers this message.
                if (byPlayer?.PlayerUID != rec.OwnerUid) SubjectsSystem.TellOwner(Api.World, rec.OwnerUid, "msg-dismissed", rec.Name);
            }
        }
        base.OnBlockBroken(byPlayer);
    }

    /// <summary>
    /// Covers removal without a break. Dismiss and Vanish clear Uid first, so this path only runs
    /// when neither has run, and only if the live record still belongs to this position.
    /// </summary>
    public override void OnBlockRemoved()
    {
        if (Api?.Side == EnumAppSide.Server && Uid != null)
        {
            SubjectRecord rec = Registry.Get(Uid);
            if (rec != null && rec.Alive && SameBed(rec))
            {
                Api.Logger.Notification("[pelsabex] койку {0} убрали без поломки — {1} уходит", Pos, rec.Name);
                Dismiss();
                SubjectsSystem.TellOwner(Api.World, rec.OwnerUid, "msg-dismissed", rec.Name);
            }
        }
        base.OnBlockRemoved();
    }

    SubjectRecord Dismiss()
    {
        SubjectRecord rec = Registry.Get(Uid);
        if (rec != null)
        {
            // Coins drop at the bed centre and the balance is zeroed, so the same balance is never
            // dropped twice.
            Coins.Drop(Api.World, Pos.ToVec3d().Add(0.5, 0.5, 0.5), rec.Balance);
            rec.Balance = 0;
            SubjectsSystem.ApplyGroupChange(Api.World, Registry.Leave(rec));
            // With the entity loaded, its held items drop, the record is forgotten and the entity
            // despawned; otherwise the record stays in the registry flagged Dismissed.
            EntitySubject e = FindSubject();
            if (e != null)
            {
                e.DropHands();
                Registry.Forget(Uid);
                e.Die(EnumDespawnReason.Removed);
            }
            else
            {
                rec.Dismissed = true;
            }
        }
        // Cleared even when there was no record, so later break or removal hooks skip this bed.
        Uid = null;
        return rec;
    }

    /// <summary>
    /// Uid is cleared before SetBlock(0), so the OnBlockRemoved that follows finds no link and does
    /// not dismiss again.
    /// </summary>
    public void Vanish()
    {
        if (Api == null || Api.Side != EnumAppSide.Server) return;
        SubjectRecord rec = Registry.Get(Uid);
        if (rec != null)
        {
            Coins.Drop(Api.World, Pos.ToVec3d().Add(0.5, 0.5, 0.5), rec.Balance);
            rec.Balance = 0;
        }
        Registry.Forget(Uid);
        Uid = null;
        Api.World.BlockAccessor.SetBlock(0, Pos);
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null);
    }

    public EntitySubject FindSubject()
    {
        SubjectRecord rec = Registry.Get(Uid);
        // Returns the entity only if it is loaded, is an EntitySubject and carries this bed's Uid;
        // an entity under that id with another Uid is ignored.
        return rec != null && Api.World.GetEntityById(rec.EntityId) is EntitySubject e && e.Uid == Uid ? e : null;
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (Uid != null) tree.SetString("uid", Uid);
        if (Role != null) tree.SetString("role", Role);
        if (name != null) tree.SetString("name", name);
        if (ownerName != null) tree.SetString("ownerName", ownerName);
    }

    /// <summary>
    /// Absent keys read back as null, except Role, which keeps its current value.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        Uid = tree.GetString("uid");
        Role = tree.GetString("role", Role);
        name = tree.GetString("name");
        ownerName = tree.GetString("ownerName");
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        if (name == null)
        {
            dsc.AppendLine(Lang.Get("pelsabex:bed-empty"));
            return;
        }
        dsc.AppendLine(Lang.Get("pelsabex:bed-info", name, Roles.Name(Role), ownerName));
    }
}
