/*
 * Part of the stand-in for the Vintage Story game (namespace Vintagestory.StandIn): a player's
 * inventories. The hotbar (10 slots), the character's clothes (15 slots) and the mouse slot are
 * the player's own and always open to it; other inventories join while the player has them open.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.StandIn;

/// <summary>An inventory of plain slots under a class name and the player's uid.</summary>
public class PlayerInventory : InventoryBase
{
    readonly ItemSlot[] slots;

    public PlayerInventory(string className, string playerUid, ICoreAPI api, int count) : base(className, playerUid, api)
    {
        slots = new ItemSlot[count];
        for (int i = 0; i < count; i++) slots[i] = NewSlot(i);
    }

    public override bool RemoveOnClose => false;
    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    public override void FromTreeAttributes(ITreeAttribute tree) => SlotsFromTreeAttributes(tree, slots);
    public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
}

public class PlayerInventoryManager : IPlayerInventoryManager
{
    readonly IPlayer player;
    public readonly PlayerInventory Hotbar, Character, Mouse;
    /// <summary>The hotbar slot the player holds.</summary>
    public int ActiveSlot;

    public PlayerInventoryManager(IPlayer player, ICoreAPI api)
    {
        this.player = player;
        Hotbar = new PlayerInventory("hotbar", player.PlayerUID, api, 10);
        Character = new PlayerInventory("character", player.PlayerUID, api, 15);
        Mouse = new PlayerInventory("mouse", player.PlayerUID, api, 1);
        OpenInventory(Hotbar);
        OpenInventory(Character);
        OpenInventory(Mouse);
    }

    public ItemSlot ActiveHotbarSlot => Hotbar[ActiveSlot];
    public ItemSlot MouseItemSlot => Mouse[0];
    public Dictionary<string, IInventory> Inventories { get; } = new();

    public IInventory GetInventory(string inventoryId) => Inventories.GetValueOrDefault(inventoryId);
    public IInventory GetOwnInventory(string inventoryClassName) => new IInventory[] { Hotbar, Character }.FirstOrDefault(i => i.InventoryID.StartsWith(inventoryClassName + "-"));
    public bool HasInventory(IInventory inventory) => Inventories.ContainsValue(inventory);

    public object OpenInventory(IInventory inventory)
    {
        Inventories[inventory.InventoryID] = inventory;
        return inventory.Open(player);
    }

    public object CloseInventory(IInventory inventory)
    {
        if (inventory.RemoveOnClose) Inventories.Remove(inventory.InventoryID);
        return inventory.Close(player);
    }

    /// <summary>Onto like stacks in the hotbar first, then into empty slots; what fits leaves the given stack.</summary>
    public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
    {
        if (itemstack == null || itemstack.StackSize <= 0) return false;
        int before = itemstack.StackSize;
        foreach (var slot in Hotbar.Where(s => !s.Empty && s.Itemstack.Collectible == itemstack.Collectible).Concat(Hotbar.Where(s => s.Empty)).ToList())
        {
            int room = itemstack.Collectible.MaxStackSize - slot.StackSize;
            int n = Math.Min(room, itemstack.StackSize);
            if (n <= 0) continue;
            if (slot.Empty) slot.Itemstack = itemstack.GetEmptyClone();
            slot.Itemstack.StackSize += n;
            itemstack.StackSize -= n;
            slot.MarkDirty();
            if (itemstack.StackSize == 0) break;
        }
        return itemstack.StackSize < before;
    }
}
