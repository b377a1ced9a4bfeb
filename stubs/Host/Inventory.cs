/*
 * Stand-in for the game's inventories (Vintagestory.API.Common): slots holding one stack each,
 * inventories of slots, and the move operation that carries a stack from slot to slot. A click
 * on a slot moves between it and the player's mouse slot; on a client it only makes the packet
 * the client sends, and the server makes the move.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.StandIn;

namespace Vintagestory.API.Common;

public partial class ItemSlot
{
    public ItemStack Itemstack;
    public InventoryBase Inventory;

    public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

    public bool Empty => Itemstack == null;

    public virtual bool CanHold(ItemSlot sourceSlot) => true;
    public virtual bool CanTake() => true;
    public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => CanHold(sourceSlot);

    /// <summary>Swaps the two slots' stacks when each may hold the other's.</summary>
    public virtual bool TryFlipWith(ItemSlot itemSlot)
    {
        if (!CanHold(itemSlot) || !itemSlot.CanHold(this) || !CanTake() || !itemSlot.CanTake()) return false;
        (Itemstack, itemSlot.Itemstack) = (itemSlot.Itemstack, Itemstack);
        MarkDirty();
        itemSlot.MarkDirty();
        return true;
    }

    public virtual void MarkDirty() => Inventory?.DidModifyItemSlot(this);

    /// <summary>
    /// A left click on the slot, the source being the mouse slot: an empty mouse takes the slot's
    /// stack, the mouse's stack goes into an empty slot or onto a like stack, unlike stacks are
    /// exchanged; each as the slots allow.
    /// </summary>
    public virtual void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
    {
        if (Empty && sourceSlot.Empty) return;
        if (sourceSlot.Empty) { op.RequestedQuantity = StackSize; TryPutInto(sourceSlot, ref op); }
        else if (Empty || Itemstack.Equals(op.World, sourceSlot.Itemstack, GlobalConstants.IgnoredStackAttributes))
        {
            op.RequestedQuantity = sourceSlot.StackSize;
            sourceSlot.TryPutInto(this, ref op);
        }
        else TryFlipWith(sourceSlot);
    }
}

/// <summary>A slot outside any inventory.</summary>
public class DummySlot : ItemSlot
{
    public DummySlot() : base(null) { }
    public DummySlot(ItemStack stack) : base(null) { Itemstack = stack; }
}

public partial class ItemSlotCharacter : ItemSlot
{
    public EnumCharacterDressType Type;

    public ItemSlotCharacter(EnumCharacterDressType type, InventoryBase inventory) : base(inventory) { Type = type; }

    /// <summary>Only clothing of the slot's dress type.</summary>
    public override bool CanHold(ItemSlot sourceSlot) => base.CanHold(sourceSlot) && IsDressType(sourceSlot?.Itemstack, Type);
}

public class WeightedSlot
{
    public ItemSlot slot;
    public float weight;
}

public class ItemStackMoveOperation
{
    public IWorldAccessor World;
    public int RequestedQuantity;
    public int MovedQuantity;
    public IPlayer ActingPlayer;

    public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton mouseButton, EnumModifierKey modifiers, EnumMergePriority currentPriority, int requestedQuantity = 0)
    {
        World = world; RequestedQuantity = requestedQuantity;
    }
}

[Flags]
public enum EnumModifierKey { SHIFT = 2 }

public partial interface IInventory : IEnumerable<ItemSlot>
{
    string InventoryID { get; }
    bool RemoveOnClose { get; }
    int Count { get; }
    ItemSlot this[int slotId] { get; set; }
    object Open(IPlayer player);
    object Close(IPlayer player);
    bool HasOpened(IPlayer player);
    bool TryMoveItemStack(IPlayer player, string[] invIds, int[] slotIds, ref ItemStackMoveOperation op);
}

/// <summary>An inventory of slots, with the players who have it open.</summary>
public abstract partial class InventoryBase : IInventory
{
    public ICoreAPI Api;
    public readonly HashSet<string> openedByPlayerGUIds = new();
    public string className, instanceID;

    protected InventoryBase(string className, string instanceID, ICoreAPI api)
    {
        this.className = className; this.instanceID = instanceID; Api = api;
    }

    public virtual string InventoryID => className + "-" + instanceID;
    public virtual bool RemoveOnClose => true;
    public abstract int Count { get; }
    public abstract ItemSlot this[int slotId] { get; set; }
    public abstract void FromTreeAttributes(ITreeAttribute tree);
    public abstract void ToTreeAttributes(ITreeAttribute tree);

    /// <summary>Called whenever a slot's content changed.</summary>
    public event Action<int> SlotModified;

    public virtual void DidModifyItemSlot(ItemSlot slot) => SlotModified?.Invoke(GetSlotId(slot));

    public int GetSlotId(ItemSlot slot)
    {
        for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
        return -1;
    }

    protected virtual ItemSlot NewSlot(int i) => new ItemSlot(this);

    public virtual object Open(IPlayer player) { openedByPlayerGUIds.Add(player.PlayerUID); return null; }
    public virtual object Close(IPlayer player) { openedByPlayerGUIds.Remove(player.PlayerUID); return null; }
    public virtual bool HasOpened(IPlayer player) => openedByPlayerGUIds.Contains(player.PlayerUID);
    public virtual bool CanPlayerAccess(IPlayer player, EntityPos position) => true;
    public virtual bool CanPlayerModify(IPlayer player, EntityPos position) => CanPlayerAccess(player, position) && HasOpened(player);

    /// <summary>The empty slot that may hold the stack, or the first that already holds the same kind.</summary>
    public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
    {
        WeightedSlot best = new();
        foreach (var slot in this)
        {
            if (skipSlots != null && skipSlots.Contains(slot) || !slot.CanTakeFrom(sourceSlot)) continue;
            float w = slot.Empty ? 1 : slot.Itemstack.Collectible == sourceSlot.Itemstack?.Collectible ? 3 : 0;
            if (w > best.weight) { best.slot = slot; best.weight = w; }
        }
        return best;
    }

    /// <summary>
    /// A click on the slot with the mouse slot as source. On a client nothing moves here: the
    /// player's own slots are the server's in this stand-in, so the client returns the packet to
    /// send and the server's move is the one.
    /// </summary>
    public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
    {
        if (Api?.Side == EnumAppSide.Client)
            return new ActivateSlotPacket { InventoryId = InventoryID, SlotId = slotId };
        this[slotId].ActivateSlot(sourceSlot, ref op);
        return null;
    }

    /// <summary>Moves from the first inventory's slot to the second's, within the requested quantity.</summary>
    public virtual bool TryMoveItemStack(IPlayer player, string[] invIds, int[] slotIds, ref ItemStackMoveOperation op)
    {
        var mgr = player.InventoryManager;
        var from = mgr.GetInventory(invIds[0])?[slotIds[0]];
        var to = mgr.GetInventory(invIds[1])?[slotIds[1]];
        if (from == null || to == null || from.Empty || !from.CanTake() || !to.CanTakeFrom(from)) return false;
        if (!from.Inventory.CanPlayerModify(player, player.Entity?.Pos) || !to.Inventory.CanPlayerModify(player, player.Entity?.Pos)) return false;
        if (!to.Empty && to.Itemstack.Collectible != from.Itemstack.Collectible) return false;
        int qty = Math.Min(op.RequestedQuantity <= 0 ? from.Itemstack.StackSize : op.RequestedQuantity, from.Itemstack.StackSize);
        if (to.Empty) to.Itemstack = from.Itemstack.GetEmptyClone();
        to.Itemstack.StackSize += qty;
        from.Itemstack.StackSize -= qty;
        if (from.Itemstack.StackSize <= 0) from.Itemstack = null;
        op.MovedQuantity = qty;
        from.MarkDirty();
        to.MarkDirty();
        return qty > 0;
    }

    /// <summary>Swaps the two slots' stacks.</summary>
    public virtual bool TryFlipItemStack(IPlayer owningPlayer, string[] invIds, int[] slotIds, long[] lastChanged)
    {
        var mgr = owningPlayer.InventoryManager;
        var a = mgr.GetInventory(invIds[0])?[slotIds[0]];
        var b = mgr.GetInventory(invIds[1])?[slotIds[1]];
        return a != null && b != null && a.Inventory.CanPlayerModify(owningPlayer, owningPlayer.Entity?.Pos)
            && b.Inventory.CanPlayerModify(owningPlayer, owningPlayer.Entity?.Pos) && a.TryFlipWith(b);
    }

    /// <summary>Every stack spawned as an item entity at the position; the slots are left empty.</summary>
    public virtual void DropAll(Vintagestory.API.MathTools.Vec3d pos)
    {
        foreach (var slot in this.Where(s => !s.Empty))
        {
            Api.World.SpawnItemEntity(slot.Itemstack, pos);
            slot.Itemstack = null;
            slot.MarkDirty();
        }
    }

    public IEnumerator<ItemSlot> GetEnumerator()
    {
        for (int i = 0; i < Count; i++) yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A plain inventory of the given number of slots.</summary>
public class DummyInventory : InventoryBase
{
    readonly ItemSlot[] slots;

    public DummyInventory(ICoreAPI api, int quantitySlots = 1) : base("dummy", Guid.NewGuid().ToString("N"), api)
    {
        slots = new ItemSlot[quantitySlots];
        for (int i = 0; i < quantitySlots; i++) slots[i] = NewSlot(i);
    }

    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    public override void FromTreeAttributes(ITreeAttribute tree) => SlotsFromTreeAttributes(tree, slots);
    public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
}

public partial interface IPlayerInventoryManager
{
    ItemSlot ActiveHotbarSlot { get; }
    /// <summary>The slot of the stack the player carries on the mouse cursor.</summary>
    ItemSlot MouseItemSlot { get; }
    Dictionary<string, IInventory> Inventories { get; }
    IInventory GetInventory(string inventoryId);
    object OpenInventory(IInventory inventory);
    object CloseInventory(IInventory inventory);
    bool HasInventory(IInventory inventory);
    bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
}
