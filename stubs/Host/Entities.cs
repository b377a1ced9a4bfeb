/*
 * Stand-in for the game's Vintagestory.API.Common.Entities: entities with a position, motion and
 * contact flags. No physics moves them here.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class EntityPos
{
    public double X, Y, Z;
    public int Dimension;
    public Vec3d Motion = new();
}

public class Entity
{
    public long EntityId;
    public AssetLocation Code;
    public IWorldAccessor World;
    public EntityPos Pos = new();
    public bool Alive = true;
    public bool OnGround, Swimming, CollidedHorizontally;

    public ICoreAPI Api => World?.Api;
}

public class EntityControls
{
    public Vec3d WalkVector = new();
}

public class EntityAgent : Entity
{
    public EntityControls Controls = new();
}

public class EntityPlayer : EntityAgent
{
    public string PlayerUID;
}

/// <summary>A stack lying in the world.</summary>
public class EntityItem : Entity
{
    public ItemStack Itemstack;
}
