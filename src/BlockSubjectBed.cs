/*
 * Two block types form the bed's two cells. Placing this bed checks the per-player limit, the
 * claim and both cells. It then puts a bedfeet block on the clicked cell and this block type one
 * step along the player's facing, both with the side variant pointing back. Placing this block
 * type on the server hires the worker. Each half finds the other from its own side variant,
 * breaking or removing one clears the other, and an unloaded partner is cleared once its chunk
 * loads.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using LHCore.Ui;

namespace PelsaBex;

public class BlockSubjectBed : Block
{

    public string Role { get { return Variant["role"]; } }

    /// <summary>
    /// An unknown or missing side variant falls back to north.
    /// </summary>
    public BlockFacing Side { get { return BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH; } }

    public BlockPos FeetPos(BlockPos head)
    {
        return head.AddCopy(Side);
    }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        int max = SubjectsConfig.Current.MaxPerPlayer;
        // The limit only applies on the server; a MaxPerPlayer of 0 or below disables it. The
        // failure code is set to __ignore__ and the player gets the limit notice with the maximum
        // instead.
        if (world.Side == EnumAppSide.Server && byPlayer != null && max > 0 && Registry.CountAlive(byPlayer.PlayerUID) >= max)
        {
            failureCode = "__ignore__";
            if (byPlayer is IServerPlayer sp) LHNotice.Send(sp, "pelsabex-limit", "pelsabex:err-limit", max);
            return false;
        }
        if (byPlayer != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
        {
            // Marks the active hotbar slot dirty so the held stack is resent after the refused
            // placement.
            byPlayer.InventoryManager.ActiveHotbarSlot.MarkDirty();
            return false;
        }
        if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;

        // Example: facing east, opp is west, the clicked cell P gets bedfeet-west and P+east gets
        // this block with side west, whose FeetPos is P again.
        BlockFacing dir = SuggestedHVOrientation(byPlayer, blockSel)[0];
        BlockSelection head = new BlockSelection
        {
            Position = blockSel.Position.AddCopy(dir),
            Face = BlockFacing.UP,
        };
        if (!CanPlaceBlock(world, byPlayer, head, ref failureCode)) return false;

        string opp = dir.Opposite.Code;
        Block feetBlock = world.GetBlock(new AssetLocation("pelsabex", "bedfeet-" + opp));
        Block headBlock = world.GetBlock(CodeWithVariant("side", opp));
        // Either block code missing aborts before anything is placed.
        if (feetBlock == null || headBlock == null) return false;

        // The bedfeet block is placed first; the second call runs this type's DoPlaceBlock, which
        // hires.
        feetBlock.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        headBlock.DoPlaceBlock(world, byPlayer, head, itemstack);
        return true;
    }

    /// <summary>
    /// On the server a successful placement sets the entity's role from the variant and hires the
    /// placing player. A null player leaves the bed without a worker.
    /// </summary>
    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
        if (placed && world.Side == EnumAppSide.Server)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BESubjectBed bed)
            {
                bed.Role = Role;
                bed.Hire(byPlayer as IServerPlayer);
            }
        }
        return placed;
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        // On the server, a partner cell whose chunk is not loaded is queued for clearing.
        // Otherwise the partner is removed only if its HeadPos points back here, so a bedfeet
        // block belonging to another bed survives.
        BlockPos feet = FeetPos(pos);
        if (world.Side == EnumAppSide.Server && world.BlockAccessor.GetChunkAtBlockPos(feet) == null && world.Api is ICoreServerAPI sapi)
            BlockSubjectBedFeet.ClearWhenLoaded(sapi, feet);
        else if (world.BlockAccessor.GetBlock(feet) is BlockSubjectBedFeet fb && fb.HeadPos(feet).Equals(pos))
            world.BlockAccessor.SetBlock(0, feet);
        base.OnBlockRemoved(world, pos);
    }

    ItemStack NorthStack(IWorldAccessor world)
    {
        // Drops and pick-block always give the north variant, falling back to this exact block if
        // that code is missing.
        return new ItemStack(world.GetBlock(CodeWithVariant("side", "north")) ?? this, 1);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        return new[] { NorthStack(world) };
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        return NorthStack(world);
    }

    public override AssetLocation GetRotatedBlockCode(int angle)
    {
        // The angle is in degrees; the index steps back one per 90 and GameMath.Mod wraps
        // negatives, e.g. index 0 rotated by 270 gives Mod(-3, 4) = 1.
        int i = GameMath.Mod(Side.HorizontalAngleIndex - (angle / 90), 4);
        return CodeWithVariant("side", BlockFacing.HORIZONTALS_ANGLEORDER[i].Code);
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        return Lang.Get("pelsabex:bed-name", Roles.Name(Variant["role"]));
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        return Lang.Get("pelsabex:bed-name", Roles.Name(Variant["role"]));
    }

}

/// <summary>
/// The partner cell of the bed: it has no entity or drops of its own and delegates breaking,
/// pick-block, name and info to the bed cell.
/// </summary>
public class BlockSubjectBedFeet : Block
{

    public BlockPos HeadPos(BlockPos feet)
    {
        BlockFacing side = BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
        return feet.AddCopy(side.Opposite);
    }

    public static void ClearWhenLoaded(ICoreServerAPI sapi, BlockPos feet)
    {
        // Copies the position so the deferred callback does not see later changes to the caller's
        // instance.
        BlockPos fp = feet.Copy();
        const int CSIZE = 32;
        // Chunk column indices come from dividing by the 32-block chunk size; the check itself
        // runs as a main-thread task once the column is loaded.
        sapi.WorldManager.LoadChunkColumnPriority(fp.X / CSIZE, fp.Z / CSIZE, new ChunkLoadOptions
        {
            OnLoaded = () => sapi.Event.EnqueueMainThreadTask(() => ClearIfOrphan(sapi.World, fp), "pelsabex-bedfeet")
        });
    }

    public static bool ClearIfOrphan(IWorldAccessor world, BlockPos fp)
    {
        IBlockAccessor ba = world.BlockAccessor;
        // Returns false when the chunk is still unloaded or the cell no longer holds a bedfeet
        // block.
        if (ba.GetChunkAtBlockPos(fp) == null || ba.GetBlock(fp) is not BlockSubjectBedFeet f) return false;
        BlockPos hp = f.HeadPos(fp);
        // Rules.FeetOrphan gets whether the head cell's chunk is loaded and whether it holds a
        // bed; the cell is cleared only when it answers true.
        if (!Rules.FeetOrphan(ba.GetChunkAtBlockPos(hp) != null, ba.GetBlock(hp) is BlockSubjectBed)) return false;
        ba.SetBlock(0, fp);
        return true;
    }

    BESubjectBed Head(IWorldAccessor world, BlockPos pos)
    {
        return world.BlockAccessor.GetBlockEntity(HeadPos(pos)) as BESubjectBed;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        BlockPos head = HeadPos(pos);
        // Breaking this half breaks the bed cell first, which gives the drop and dismisses the
        // worker.
        if (world.BlockAccessor.GetBlock(head) is BlockSubjectBed)
            world.BlockAccessor.BreakBlock(head, byPlayer, dropQuantityMultiplier);
        // The bed's OnBlockRemoved may already have cleared this cell; the base break only runs if
        // the cell still holds this block.
        if (world.BlockAccessor.GetBlock(pos).Id == Id)
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        // No drops here; the bed cell's GetDrops provides the item.
        return new ItemStack[0];
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        Block head = world.BlockAccessor.GetBlock(HeadPos(pos));
        if (head is not BlockSubjectBed) return base.OnPickBlock(world, pos);
        return head.OnPickBlock(world, HeadPos(pos));
    }

    public override AssetLocation GetRotatedBlockCode(int angle)
    {
        BlockFacing side = BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
        int i = GameMath.Mod(side.HorizontalAngleIndex - (angle / 90), 4);
        return CodeWithVariant("side", BlockFacing.HORIZONTALS_ANGLEORDER[i].Code);
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        Block head = world.BlockAccessor.GetBlock(HeadPos(pos));
        if (head is not BlockSubjectBed) return base.GetPlacedBlockName(world, pos);
        return head.GetPlacedBlockName(world, HeadPos(pos));
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        BESubjectBed be = Head(world, pos);
        // Without a bed entity at the head position, the default block info is shown.
        if (be == null) return base.GetPlacedBlockInfo(world, pos, forPlayer);
        StringBuilder sb = new StringBuilder();
        be.GetBlockInfo(forPlayer, sb);
        return sb.ToString();
    }

}
