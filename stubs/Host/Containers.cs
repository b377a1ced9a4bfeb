/*
 * Stand-in for the game's container block entities (Vintagestory.GameContent): a block entity
 * holding an inventory, whose contents drop when it is broken, the openable kind with lid sounds
 * (chests), the quern with its input and output slots, and the packet that opens or closes a
 * container's lid on clients.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent;

public partial interface IBlockEntityContainer
{
    IInventory Inventory { get; }
}

/// <summary>A block entity with an inventory of a fixed number of slots.</summary>
public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
{
    InventoryBase inventory;

    protected virtual int SlotCount => 1;

    /// <summary>Made on first use, so it exists before and after Initialize.</summary>
    public virtual InventoryBase Inventory => inventory ??= new DummyInventory(Api, SlotCount);

    IInventory IBlockEntityContainer.Inventory => Inventory;

    /// <summary>The inventory, perhaps read from a save before, learns the API, as in the game's LateInitialize.</summary>
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        Inventory.Api = api;
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        if (tree.GetTreeAttribute("inventory") is { } inv) Inventory.FromTreeAttributes(inv);
    }

    /// <summary>Broken on the server: what it held drops at the block's centre.</summary>
    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        if (Api.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        base.OnBlockBroken(byPlayer);
    }
}

/// <summary>A container a player opens, such as a chest; its lid makes these sounds.</summary>
public abstract class BlockEntityOpenableContainer : BlockEntityContainer
{
    public AssetLocation OpenSound = new("game:sounds/block/chestopen");
    public AssetLocation CloseSound = new("game:sounds/block/chestclose");
}

/// <summary>A chest: sixteen slots.</summary>
public class BlockEntityGenericTypedContainer : BlockEntityOpenableContainer
{
    protected override int SlotCount => 16;
}

/// <summary>A quern: slot 0 takes the grain, slot 1 holds the flour.</summary>
public partial class BlockEntityQuern : BlockEntityOpenableContainer
{
    protected override int SlotCount => 2;

    public ItemSlot InputSlot => Inventory[0];

    /// <summary>Its own method, as the game's quern has, so a patch on it reaches querns only.</summary>
    public override void ToTreeAttributes(ITreeAttribute tree) => base.ToTreeAttributes(tree);
}

/// <summary>Opens or closes a container's lid, as seen by the entity that did it.</summary>
[ProtoContract]
public class OpenContainerLidPacket
{
    [ProtoMember(1)] public long EntityId;
    [ProtoMember(2)] public bool Opened;

    public OpenContainerLidPacket() { }
    public OpenContainerLidPacket(long entityId, bool opened) { EntityId = entityId; Opened = opened; }
}
