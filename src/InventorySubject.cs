/*
 * Holds a subject's twenty-one gear slots and loads saves in both the current layout and an
 * earlier eight-slot layout. On the server it gates player access on the subject's owner,
 * liveness, presence and distance. Static checks mark stacks as issued, arrows, shields or bows,
 * and SlotFor uses them to route incoming items to their proper slot before the base search runs.
 * The entity behaviour builds one inventory per entity and links it back to the subject. On the
 * server it resyncs the subject's hands whenever a slot changes.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace PelsaBex;

// Slots 0..11 are clothing, then armour, both hands, ammunition, two gear slots and the carry slot.
public class InventorySubject : InventoryBase
{
    /// <summary>
    /// Clothes is a count, not a slot: indices below it are clothing, and it equals Head because
    /// armour starts right after.
    /// </summary>
    public const int Clothes = 12;
    public const int Head = 12;
    public const int Body = 13;
    public const int Legs = 14;
    public const int RightHand = 15;
    public const int LeftHand = 16;
    public const int Ammo = 17;
    public const int Gear1 = 18;
    public const int Gear2 = 19;
    public const int Carry = 20;
    public const int Size = 21;
    public const string IssuedKey = "lhsubjIssued";
    public const double AccessRange = 10d;

    // Slot positions of the earlier eight-slot layout.
    private static readonly int[] OldLayout = new int[] { RightHand, LeftHand, Head, Body, Legs, Ammo, Gear1, Gear2 };

    private readonly ItemSlot[] slots;
    public EntitySubject Subject;

    public InventorySubject(string inventoryID, ICoreAPI api) : base(inventoryID, api)
    {
        slots = new ItemSlot[Size];
        for (int i = 0; i < Size; i++)
        {
            slots[i] = NewSlot(i);
        }
    }

    protected override ItemSlot NewSlot(int i)
    {
        // The index is cast straight to a dress type, so clothing slot i holds the dress type
        // whose enum value is i.
        if (i < Clothes) return new ItemSlotSubjectCloth((EnumCharacterDressType)i, this);
        switch (i)
        {
            case Head: return new ItemSlotCharacter(EnumCharacterDressType.ArmorHead, this);
            case Body: return new ItemSlotCharacter(EnumCharacterDressType.ArmorBody, this);
            case Legs: return new ItemSlotCharacter(EnumCharacterDressType.ArmorLegs, this);
            case RightHand: return new ItemSlot(this);
            case LeftHand: return new ItemSlotOffhand(this) { BackgroundIcon = "left_hand" };
            case Ammo: return new ItemSlotAmmo(this);
            case Carry: return new ItemSlotCarry(this);
            // Gear1 and Gear2 reach this default as plain slots with a basket icon.
            default: return new ItemSlot(this) { BackgroundIcon = "basket" };
        }
    }

    public override int Count => slots.Length;

    public ItemSlot[] Slots => slots;

    public override ItemSlot this[int slotId]
    {
        get
        {
            if (slotId >= 0 && slotId < slots.Length) return slots[slotId];
            return null;
        }
        // Assignments through the indexer are ignored; the slot array is fixed once built.
        set { }
    }

    public override void FromTreeAttributes(ITreeAttribute tree)
    {
        if (tree == null) return;
        // A count of zero or missing, or one of full size or larger, goes to the standard loader.
        int count = tree.GetInt("qslots", 0);
        if (count <= 0 || count >= Size)
        {
            SlotsFromTreeAttributes(tree, slots, null);
            return;
        }
        // A count of one to eight is read as the old layout; nine to twenty keeps the indices as
        // saved.
        bool oldLayout = count <= OldLayout.Length;
        ITreeAttribute stored = tree.GetTreeAttribute("slots");
        foreach (ItemSlot slot in slots)
        {
            // Every slot is emptied first so that slots absent from the save don't keep items.
            slot.Itemstack = null;
        }
        for (int i = 0; i < count; i++)
        {
            ItemStack stack = stored?.GetItemstack(i.ToString(), null);
            if (stack == null) continue;
            // Stacks that fail to resolve are dropped; with no world available they are kept
            // unresolved.
            if (Api?.World == null || stack.ResolveBlockOrItem(Api.World))
            {
                slots[oldLayout ? OldLayout[i] : i].Itemstack = stack;
            }
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        SlotsToTreeAttributes(slots, tree);
    }

    public override bool CanPlayerAccess(IPlayer player, EntityPos position) => AccessOk(player, position);

    public override bool CanPlayerModify(IPlayer player, EntityPos position) => AccessOk(player, position) && HasOpened(player);

    private bool AccessOk(IPlayer player, EntityPos position)
    {
        EntitySubject subject = Subject;
        // Checks run only on the server with a linked subject; everywhere else access is allowed.
        if (subject == null || Api == null || Api.Side != EnumAppSide.Server) return true;
        if (player == null) return false;
        EntityPos playerPos = player.Entity?.Pos;
        bool present = subject.State != EnumEntityState.Despawned && subject.World?.GetEntityById(subject.EntityId) == subject;
        // A player with no position is passed double.MaxValue as the squared distance.
        return Rules.InvAccess(subject.Alive, subject.IsOwner(player), present,
            playerPos != null && playerPos.Dimension == subject.Pos.Dimension,
            playerPos == null ? double.MaxValue : playerPos.SquareDistanceTo(subject.Pos.XYZ),
            AccessRange);
    }

    public override object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
    {
        // Moves by a player who may not modify are refused with null before the base handles them.
        if (op?.ActingPlayer != null && !CanPlayerModify(op.ActingPlayer, op.ActingPlayer.Entity?.Pos)) return null;
        return base.ActivateSlot(slotId, sourceSlot, ref op);
    }

    public static bool IsIssued(ItemStack st)
    {
        if (st == null) return false;
        return st.Attributes?.GetBool(IssuedKey, false) ?? false;
    }

    public ItemSlot SlotFor(ItemStack st)
    {
        if (st == null) return null;
        if (IsArrow(st)) return slots[Ammo];
        // Slots 0 to Legs are all ItemSlotCharacter, so the cast holds; the first matching dress
        // type wins.
        for (int i = 0; i <= Legs; i++)
        {
            if (ItemSlotCharacter.IsDressType(st, ((ItemSlotCharacter)slots[i]).Type)) return slots[i];
        }
        if (IsShield(st)) return slots[LeftHand];
        return null;
    }

    public override WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
    {
        ItemSlot target = SlotFor(sourceSlot?.Itemstack);
        if (target != null && (skipSlots == null || !skipSlots.Contains(target)) && target.CanTakeFrom(sourceSlot))
        {
            // The routed slot gets weight 4 only when it is empty or holds an equal stack,
            // ignoring the globally ignored attributes; otherwise the base search decides.
            if (target.Empty || target.Itemstack.Equals(Api.World, sourceSlot.Itemstack, GlobalConstants.IgnoredStackAttributes))
            {
                return new WeightedSlot { slot = target, weight = 4f };
            }
        }
        return base.GetBestSuitedSlot(sourceSlot, op, skipSlots);
    }

    public static bool IsArrow(ItemStack st)
    {
        if (st == null) return false;
        // Only items, not blocks, whose code path starts with "arrow-" count as arrows.
        return (st.Collectible?.Code?.Path?.StartsWith("arrow-") ?? false) && st.Class == EnumItemClass.Item;
    }

    public static bool IsShield(ItemStack st)
    {
        if (st == null) return false;
        return st.ItemAttributes?["shield"].Exists ?? false;
    }

    public static bool IsBow(ItemStack st)
    {
        if (st?.Collectible is ItemBow) return true;
        if (st == null) return false;
        return st.Collectible?.Code?.Path?.StartsWith("bow") ?? false;
    }
}

public class EntityBehaviorSubjectInv : EntityBehaviorTexturedClothing
{
    private InventorySubject inv;

    public EntityBehaviorSubjectInv(Entity entity) : base(entity) { }

    public override InventoryBase Inventory => inv;

    public override string InventoryClassName => "villagerinv";

    public InventorySubject Inv => inv;

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        Api = entity.World.Api;
        // The id includes the entity id, so each entity gets its own inventory.
        inv = new InventorySubject("villagerinv-" + entity.EntityId, Api) { Subject = entity as EntitySubject };
        loadInv();
        base.Initialize(properties, attributes);
        if (entity.World.Side == EnumAppSide.Server)
        {
            inv.SlotModified += OnSlotModified;
        }
    }

    public override string PropertyName() => "pelsabex.inventory";

    // Held items, ammunition and the carried item are not drawn as worn gear.
    protected override bool ShouldAddGearToShape(ItemSlot slot)
    {
        // With no inventory yet, or a slot from elsewhere, the index is -1 and the slot is drawn.
        int index = inv == null ? -1 : Array.IndexOf(inv.Slots, slot);
        return index != InventorySubject.RightHand && index != InventorySubject.LeftHand && index != InventorySubject.Ammo && index != InventorySubject.Carry;
    }

    private void OnSlotModified(int slotId)
    {
        (entity as EntitySubject)?.SyncHands();
    }
}
