/*
 * Three slot kinds limit what a subject's inventory takes. Clothing slots lock issued pieces and
 * allow only a swap. The carry slot refuses every player merge. The ammunition slot takes arrows
 * only. Issued status and arrow detection come from InventorySubject's static checks.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace PelsaBex;

// Issued pieces cannot be taken out. Flipping a single item that the slot can hold onto an issued piece replaces the issued
// piece with that item.
public class ItemSlotSubjectCloth : ItemSlotCharacter
{
    public ItemSlotSubjectCloth(EnumCharacterDressType type, InventoryBase inv) : base(type, inv) { }

    /// <summary>
    /// An issued stack blocks taking even when the base slot would allow it.
    /// </summary>
    public override bool CanTake() => !InventorySubject.IsIssued(Itemstack) && base.CanTake();

    public override bool TryFlipWith(ItemSlot itemSlot)
    {
        // Only an issued piece met by exactly one item this slot can hold skips the normal flip.
        if (!InventorySubject.IsIssued(Itemstack) || itemSlot == null || itemSlot.Empty || itemSlot.StackSize != 1 || !CanHold(itemSlot)) return base.TryFlipWith(itemSlot);
        if (!itemSlot.CanTake()) return false;
        // The issued stack is overwritten, not moved into the other slot, and both slots are then
        // marked modified.
        Itemstack = itemSlot.TakeOutWhole();
        itemSlot.OnItemSlotModified(null);
        OnItemSlotModified(Itemstack);
        return true;
    }
}

// Filled by the subject itself only; players can neither put in nor take from it by merging.
public class ItemSlotCarry : ItemSlot
{
    public ItemSlotCarry(InventoryBase inv) : base(inv) { }

    public override bool CanHold(ItemSlot source) => false;

    public override bool CanTakeFrom(ItemSlot source, EnumMergePriority priority = EnumMergePriority.AutoMerge) => false;
}

// Accepts arrows only.
public class ItemSlotAmmo : ItemSlot
{
    public ItemSlotAmmo(InventoryBase inv) : base(inv) { }

    public override bool CanHold(ItemSlot source) => InventorySubject.IsArrow(source?.Itemstack) && base.CanHold(source);

    public override bool CanTakeFrom(ItemSlot source, EnumMergePriority priority = EnumMergePriority.AutoMerge) =>
        InventorySubject.IsArrow(source?.Itemstack) && base.CanTakeFrom(source, priority);
}
