/*
 * Lowers damage a subject takes on the server: first shields held in either hand, then one
 * randomly chosen armour piece, and each blocking item wears down. Shield runs first and may bring
 * damage to zero, which ends the calculation. Armour applies only to blunt, piercing and slashing
 * hits that are neither suicide nor explosion, and only while the piece has durability left.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace PelsaBex;

// Server-side damage reduction from held shields and worn armour.
public static class SubjectArmor
{
    public static float Apply(EntitySubject s, float damage, DamageSource src)
    {
        // Client calls, zero or negative damage, a missing source and healing all pass through
        // unchanged.
        if (s.Api.Side != EnumAppSide.Server || damage <= 0f || src == null || src.Type == EnumDamageType.Heal) return damage;
        InventorySubject inv = s.Inv;
        if (inv == null) return damage;
        damage = Shield(s, inv, damage, src);
        if (damage <= 0f) return 0f;
        if (src.Type != EnumDamageType.BluntAttack && src.Type != EnumDamageType.PiercingAttack && src.Type != EnumDamageType.SlashingAttack) return damage;
        if (src.Source == EnumDamageSource.Suicide || src.Source == EnumDamageSource.Explosion) return damage;

        double roll = s.World.Rand.NextDouble();
        // The roll picks the head 20% of the time, the body 50% and the legs 30%. If the picked
        // slot is empty, the hit gets no armour protection even when other pieces are worn.
        ItemSlot slot = roll < 0.2 ? inv[InventorySubject.Head] : roll < 0.7 ? inv[InventorySubject.Body] : inv[InventorySubject.Legs];
        if (slot.Empty) return damage;
        IWearableStatsSupplier stats = slot.Itemstack.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
        if (stats == null || !stats.IsArmorType(slot) || slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack) <= 0) return damage;

        ProtectionModifiers mods = stats.GetProtectionModifiers(slot);
        int tier = src.DamageTier;
        float flatReduction = mods.FlatDamageReduction;
        float relativeProtection = mods.RelativeProtection;
        // Each tier up to the attack's tier lowers flat reduction and scales down relative
        // protection. Tiers above the armour's protection tier use the second loss value, halved
        // for high-tier-resistant armour.
        for (int t = 1; t <= tier; t++)
        {
            bool aboveTier = t > mods.ProtectionTier;
            float flatLoss = aboveTier ? mods.PerTierFlatDamageReductionLoss[1] : mods.PerTierFlatDamageReductionLoss[0];
            float relativeLoss = aboveTier ? mods.PerTierRelativeProtectionLoss[1] : mods.PerTierRelativeProtectionLoss[0];
            if (aboveTier && mods.HighDamageTierResistant)
            {
                flatLoss /= 2f;
                relativeLoss /= 2f;
            }
            flatReduction -= flatLoss;
            relativeProtection *= 1f - relativeLoss;
        }
        // Wear uses the damage before reduction: damage 4 at tier 3 against protection tier 2
        // gives 0.5 + 4 × 3 = 12.5. At or below the protection tier the factor is 0.5, giving 2.5.
        float wear = 0.5f + damage * Math.Max(0.5f, (tier - mods.ProtectionTier) * 3);
        // Flat reduction comes first, then relative protection, for example (10 − 2) × (1 − 0.5) =
        // 4; negative relative protection counts as none.
        damage = Math.Max(0f, damage - flatReduction);
        damage *= 1f - Math.Max(0f, relativeProtection);

        slot.Itemstack.Collectible.DamageItem(s.World, s, slot, GameMath.RoundRandom(s.World.Rand, wear), true);
        // An empty slot after damaging means the piece broke, so the break sound plays.
        if (slot.Empty)
        {
            s.World.PlaySoundAt(new AssetLocation("game:sounds/effect/toolbreak"), s, null, true, 32f, 1f);
        }
        slot.MarkDirty();
        return damage;
    }

    private static float Shield(EntitySubject s, InventorySubject inv, float damage, DamageSource src)
    {
        double yaw = 0, pitch = 0;
        // The left hand is checked before the right, and both can block the same hit, each
        // subtracting its own absorption.
        foreach (ItemSlot slot in new ItemSlot[] { inv[InventorySubject.LeftHand], inv[InventorySubject.RightHand] })
        {
            JsonObject shield = slot.Itemstack?.ItemAttributes?["shield"];
            if (shield == null || !shield.Exists) continue;

            bool projectile = src.SourceEntity?.Properties.Attributes?["isProjectile"].AsBool(false) ?? false;
            string usage = s.InFight ? "active" : "passive";
            float chance;
            float absorption;
            // Projectile values are used only when the shield defines a projectile chance for the
            // current stance; absorption defaults to 2.
            if (projectile && shield["protectionChance"][usage + "-projectile"].Exists)
            {
                chance = shield["protectionChance"][usage + "-projectile"].AsFloat(0f);
                absorption = shield["projectileDamageAbsorption"].AsFloat(2f);
            }
            else
            {
                chance = shield["protectionChance"][usage].AsFloat(0f);
                absorption = shield["damageAbsorption"].AsFloat(2f);
            }

            // If no attack angle can be found, shield checks stop for this hit.
            if (!src.GetAttackAngle(s.Pos.XYZ, ref yaw, ref pitch)) break;

            // A hit counts as vertical above about 65 degrees of pitch. For projectiles the motion
            // decides instead: vertical speed must exceed 1.2 times horizontal speed.
            bool vertical = Math.Abs(pitch) > 1.1344640254974365;
            if (projectile)
            {
                Vec3d motion = src.SourceEntity.Pos.Motion;
                vertical = Math.Sqrt(motion.X * motion.X + motion.Z * motion.Z) * 1.2f < Math.Abs(motion.Y);
            }
            // The shield counts only within 30 degrees for vertical hits or 60 degrees of yaw for
            // horizontal ones.
            bool facing = vertical
                ? Math.Abs(GameMath.AngleRadDistance(GameMath.PI - s.Pos.Pitch, (float)pitch)) < 0.5235988f
                : Math.Abs(GameMath.AngleRadDistance(s.Pos.Yaw, (float)yaw)) < 1.0471976f;
            if (!facing) continue;

            if (s.World.Rand.NextDouble() < chance)
            {
                damage = Math.Max(0f, damage - absorption);
            }
            // A facing shield always plays a block sound and loses one durability, even when the
            // chance roll fails; the heavy sound plays above 6 remaining damage.
            string soundKey = "blockSound" + (damage > 6f ? "Heavy" : "Light");
            AssetLocation sound = AssetLocation.Create(shield[soundKey].AsString("held/shieldblock-wood-light"), slot.Itemstack.Collectible.Code.Domain)
                .WithPathPrefixOnce("sounds/")
                .WithPathAppendixOnce(".ogg");
            s.World.PlaySoundAt(sound, s, null, true, 32f, 1f);
            slot.Itemstack.Collectible.DamageItem(s.World, src.SourceEntity, slot, 1, true);
            slot.MarkDirty();
        }
        return damage;
    }
}
