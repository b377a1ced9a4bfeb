/*
 * Stand-in for the game's item kinds: block or item, the hands, behaviours a collectible carries
 * (Vintagestory.API.Common), the bow and the healing behaviour (Vintagestory.GameContent), and the
 * int array attribute (Vintagestory.API.Datastructures).
 */
namespace Vintagestory.API.Common
{
    using Vintagestory.API.Datastructures;

    public enum EnumHand { Left, Right }

    /// <summary>A behaviour attached to a block or item by its JSON.</summary>
    public abstract partial class CollectibleBehavior
    {
        public CollectibleObject collObj;

        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }

        public virtual void Initialize(JsonObject properties) { }
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;
    using Vintagestory.API.Datastructures;

    public partial class ItemBow : Item { }

    /// <summary>Makes an item heal: "health" from its behaviour properties.</summary>
    public partial class CollectibleBehaviorHealingItem : CollectibleBehavior
    {
        public float Health;

        public CollectibleBehaviorHealingItem(CollectibleObject collObj) : base(collObj) { }

        public override void Initialize(JsonObject properties) { Health = properties["health"].AsFloat(); }
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>An int array kept in a tree; equal when the ints are.</summary>
    public partial class IntArrayAttribute
    {
        public int[] value;

        public IntArrayAttribute(int[] value) { this.value = value; }

        public override bool Equals(object o) => o is IntArrayAttribute a && (a.value ?? Array.Empty<int>()).SequenceEqual(value ?? Array.Empty<int>());
        public override int GetHashCode() => value?.Length ?? 0;
    }
}
