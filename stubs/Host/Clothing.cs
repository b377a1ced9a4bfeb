/*
 * Stand-in for the game's dressed humanoids (Vintagestory.GameContent): the humanoid entity that
 * wears clothes, the skin-part behaviour whose selected parts live in the watched "skinConfig"
 * tree, the wearable item (armour when it names protection modifiers), and the off-hand slot
 * (Vintagestory.API.Common).
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>The left-hand slot: it only accepts collectibles designated for the off hand (storage flag Offhand).</summary>
    public partial class ItemSlotOffhand : ItemSlot
    {
        public ItemSlotOffhand(InventoryBase inventory) : base(inventory) { }

        public override bool CanHold(ItemSlot sourceSlot)
            => base.CanHold(sourceSlot) && sourceSlot?.Itemstack?.Collectible is { } c && (c.StorageFlags & EnumItemStorageFlags.Offhand) != 0;
    }
}

namespace Vintagestory.GameContent
{
    public partial class EntityDressedHumanoid : EntityHumanoid { }

    /// <summary>Clothes and armour; an armour piece (category armorhead/armorbody/armorlegs) protects by its "protectionModifiers".</summary>
    public class ItemWearable : Item, IWearableStatsSupplier
    {
        public bool IsArmorType(ItemSlot slot)
            => Attributes?["clothescategory"].AsString()?.StartsWith("armor", StringComparison.OrdinalIgnoreCase) == true;

        public ProtectionModifiers GetProtectionModifiers(ItemSlot slot)
            => Attributes?["protectionModifiers"].Token?.ToObject<ProtectionModifiers>() ?? new ProtectionModifiers();
    }

    /// <summary>A part of the look that can be switched, such as hair or beard.</summary>
    public class SkinnablePart
    {
        public string Code;
    }

    /// <summary>Skin parts listed in the entity type's attributes ("skinnableParts"); the chosen variant per part is watched.</summary>
    public partial class EntityBehaviorExtraSkinnable : EntityBehavior
    {
        public Dictionary<string, SkinnablePart> AvailableSkinPartsByCode = new();

        public EntityBehaviorExtraSkinnable(Entity entity) : base(entity) { }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            // The parts are listed in the entity type's attributes, as in the game.
            foreach (var part in properties.Attributes?["skinnableParts"].AsArray() ?? Array.Empty<JsonObject>())
                if (part["code"].AsString() is { } code) AvailableSkinPartsByCode[code] = new SkinnablePart { Code = code };
        }

        public override string PropertyName() => "skinnableplayer";

        /// <summary>Chooses the part's variant in skinConfig/appliedParts.</summary>
        public void selectSkinPart(string partCode, string variantCode, bool retesselateShape = true, bool playVoice = true)
        {
            entity.WatchedAttributes.GetOrAddTreeAttribute("skinConfig").GetOrAddTreeAttribute("appliedParts").SetString(partCode, variantCode);
            entity.WatchedAttributes.MarkPathDirty("skinConfig");
        }
    }
}
