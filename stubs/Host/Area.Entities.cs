/*
 * Part of the stand-in for the Vintage Story game (Vintagestory.API.*, GameContent, and the
 * stand-in world).
 * Members the subject and recruiter entities, their inventory, the baton, the book and the
 * client windows need on the game's shared types: world look-ups (entities by id and around a
 * point, players, items, clock, calendar, spawn), entity notifications, controls, positions,
 * stacks and slots (take, put, compare, resolve), inventories saved to and loaded from trees
 * (an entity's, on the client, read again whenever the server changes its watched tree).
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public partial interface IWorldAccessor
    {
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1);
    }

    public partial interface IPlayer
    {
        BlockSelection CurrentBlockSelection { get; }
    }

    public partial interface IPlayerInventoryManager
    {
        /// <summary>The player's own inventory of that class ("character", "hotbar", ...).</summary>
        IInventory GetOwnInventory(string inventoryClassName);
    }

    public partial class EntityControls
    {
        public bool ShiftKey, CtrlKey, Sneak, Jump;
    }

    public abstract partial class CollectibleObject
    {
        /// <summary>Set when the collectible is loaded into a game.</summary>
        protected ICoreAPI api;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }

        public T GetBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();

        public string HeldTpIdleAnimation, HeldLeftTpIdleAnimation;

        /// <summary>The idle animation its JSON names for a held item in that hand; null when none.</summary>
        public virtual string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
            => hand == EnumHand.Left ? HeldLeftTpIdleAnimation : HeldTpIdleAnimation;
    }

    public partial class ItemSlot
    {
        /// <summary>The icon shown in an empty slot.</summary>
        public string BackgroundIcon;

        public virtual ItemStack TakeOutWhole()
        {
            var stack = Itemstack;
            Itemstack = null;
            return stack;
        }

        /// <summary>Tells the inventory that the slot's content changed.</summary>
        public virtual void OnItemSlotModified(ItemStack sinkStack) => Inventory?.DidModifyItemSlot(this);
    }

    public partial class ItemSlotCharacter
    {
        /// <summary>Whether the stack's "clothescategory" attribute names that dress type.</summary>
        public static bool IsDressType(ItemStack itemstack, EnumCharacterDressType dressType)
            => Enum.TryParse(itemstack?.ItemAttributes?["clothescategory"].AsString(), true, out EnumCharacterDressType t) && t == dressType;
    }

    public abstract partial class InventoryBase
    {
        /// <summary>The id is "className-instanceID".</summary>
        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            int i = inventoryID.IndexOf('-');
            className = i < 0 ? inventoryID : inventoryID[..i];
            instanceID = i < 0 ? "" : inventoryID[(i + 1)..];
            Api = api;
        }

        /// <summary>Fills the slots from "qslots" and the "slots" tree (key = slot index); slots beyond the saved count are grown.</summary>
        public ItemSlot[] SlotsFromTreeAttributes(ITreeAttribute tree, ItemSlot[] slots = null, List<ItemSlot> modifiedSlots = null)
        {
            if (tree == null) return slots;
            int count = tree.GetInt("qslots");
            if (slots == null || slots.Length < count)
            {
                var grown = new ItemSlot[count];
                for (int i = 0; i < count; i++) grown[i] = slots != null && i < slots.Length ? slots[i] : NewSlot(i);
                slots = grown;
            }
            var stored = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                var stack = stored?.GetItemstack(i.ToString());
                if (stack != null && Api?.World != null && !stack.ResolveBlockOrItem(Api.World)) stack = null;
                if (modifiedSlots != null && slots[i].Itemstack != stack) modifiedSlots.Add(slots[i]);
                slots[i].Itemstack = stack;
            }
            return slots;
        }

        /// <summary>Writes the slot count as "qslots" and each stack under "slots" by its index.</summary>
        public void SlotsToTreeAttributes(ItemSlot[] slots, ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var stored = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].Itemstack != null) stored.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
            tree["slots"] = stored;
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public abstract partial class EntityBehavior
    {
        public virtual void Notify(string key, object data) { }
        /// <summary>The entity is being written down (saved, or sent); a behaviour puts its state into the entity's trees.</summary>
        public virtual void ToBytes(bool forClient) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        /// <summary>The entity turned active or inactive (server side).</summary>
        public virtual void OnStateChanged(EnumEntityState beforeState, ref EnumHandling handled) { }
        /// <summary>Lets a behaviour change or cancel incoming damage.</summary>
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class BlockPos
    {

        /// <summary>The position as players see it: X and Z relative to the world spawn.</summary>
        public Vec3i ToLocalPosition(Vintagestory.API.Common.ICoreAPI api)
        {
            var spawn = api.World.DefaultSpawnPosition;
            return new Vec3i(X - (int)(spawn?.X ?? 0), Y, Z - (int)(spawn?.Z ?? 0));
        }
    }
}

namespace Vintagestory.GameContent
{
    public abstract partial class EntityBehaviorContainer
    {
        protected ICoreAPI Api;

        /// <summary>On the client the inventory is read again whenever the server's copy of its watched tree changes.</summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            Api = entity.World.Api;
            if (Api.Side == EnumAppSide.Client) entity.WatchedAttributes.RegisterModifiedListener(InventoryClassName, loadInv);
        }

        /// <summary>Reads the inventory from the entity's watched tree named for the inventory class.</summary>
        public void loadInv()
        {
            var tree = entity.WatchedAttributes.GetTreeAttribute(InventoryClassName);
            if (tree != null) Inventory?.FromTreeAttributes(tree);
        }

        /// <summary>The entity is being written down: its inventory goes into the watched tree first.</summary>
        public override void ToBytes(bool forClient) => storeInv();

        /// <summary>Writes the inventory into the entity's watched tree named for the inventory class.</summary>
        public void storeInv()
        {
            if (Inventory == null) return;
            var tree = new TreeAttribute();
            Inventory.ToTreeAttributes(tree);
            entity.WatchedAttributes[InventoryClassName] = tree;
        }
    }
}

namespace Vintagestory.StandIn
{
    public partial class World : IClientWorldAccessor
    {

        /// <summary>The local player, on a client world.</summary>
        public IPlayer Player { get; set; }

        public void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1)
            => Log.Add($"highlight {slotId} for {player?.PlayerName}: " + string.Join(" ", blocks.Select((b, i) => $"({b})#{colors[i]:X8}")));
    }

    public partial class ServerPlayer
    {
        public BlockSelection CurrentBlockSelection { get; set; }
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial class JsonObject
    {
        public static JsonObject FromJson(string json) => new(Newtonsoft.Json.Linq.JToken.Parse(json));
    }
}

namespace Vintagestory.API.Common
{
    public partial class EntityAgent
    {
        /// <summary>Lets each behaviour (health, armour) change the damage in turn; true when some is left.</summary>
        public override bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!ShouldReceiveDamage(damageSource, damage)) return false;
            foreach (var b in SidedBehaviors.ToList()) b.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }
    }
}
