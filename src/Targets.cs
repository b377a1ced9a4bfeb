/*
 * Static helpers shared by the subject AI tasks. Ok decides whether an entity may be attacked. The
 * other methods read the right-hand item to pick a hit animation, an attack reach, whether the
 * weapon counts as a polearm, and a bow aim animation. The melee, seek and kite tasks all route
 * their target checks through Ok, so a change there changes whom every one of them will fight.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace PelsaBex;

internal static class Targets
{
    /// <summary>
    /// Checks run in order: null, dead or self is rejected, then friends. Players are handled apart
    /// from everything else. Among non-players, assist targets pass before the focus and enemy
    /// checks apply.
    /// </summary>
    public static bool Ok(EntityAgent self, Entity? e)
    {
        if (e == null || !e.Alive || e.EntityId == self.EntityId)
            return false;
        if (self is EntitySubject mine && mine.IsFriend(e))
            return false;
        if (e is EntityPlayer ply)
        {
            // An agent that is not a subject never targets players, and neither does a subject
            // whose People is "never".
            if (self is not EntitySubject s || s.People == "never")
                return false;
            EnumGameMode? mode = ply.Player?.WorldData?.CurrentGameMode;
            if (mode == EnumGameMode.Spectator || mode == EnumGameMode.Creative)
                return false;
            // Assist targets skip both the "strangers" rule and the leash check.
            if (s.IsAssistTarget(e))
                return true;
            return s.People == "strangers" && s.WithinLeash(e.Pos.XYZ);
        }
        if (self is EntitySubject sub && sub.IsAssistTarget(e))
            return true;
        // While a focus target is set, every other non-assist entity is rejected, even a hostile
        // one.
        Entity? focus = (self as EntitySubject)?.FocusTarget;
        if (focus != null && focus.EntityId != e.EntityId)
            return false;
        if (!Hostility.IsEnemy(e))
            return false;
        // Agents that are not subjects skip the leash check.
        return self is not EntitySubject mySub || mySub.WithinLeash(e.Pos.XYZ);
    }

    /// <summary>
    /// The registered entry is cloned only when the speed differs, so the shared entry is left
    /// unchanged. An unknown code gets a fresh initialised entry that uses the code as the
    /// animation name.
    /// </summary>
    public static AnimationMetaData? Anim(Entity e, string code, float speed = 1f)
    {
        if (e.Properties.Client?.AnimationsByMetaCode != null
            && e.Properties.Client.AnimationsByMetaCode.TryGetValue(code, out AnimationMetaData? r))
        {
            if (speed == 1f)
                return r;
            AnimationMetaData c = r.Clone();
            c.AnimationSpeed *= speed;
            return c;
        }
        return new AnimationMetaData { Code = code, Animation = code, AnimationSpeed = speed }.Init();
    }

    public static string HitAnim(EntityAgent e)
    {
        ItemSlot? s = e.RightHandItemSlot;
        if (s?.Itemstack == null)
            return "breakhand";
        return s.Itemstack.Collectible.GetHeldTpHitAnimation(s, e) ?? "breaktool";
    }

    public static float Reach(EntityAgent e)
    {
        ItemStack? s = e.RightHandItemSlot?.Itemstack;
        // Reach never drops below 1.5 blocks, even for items that report a shorter range.
        if (s != null)
            return Math.Max(1.5f, s.Collectible.GetAttackRange(s));
        return 1.5f;
    }

    static readonly string[] PoleWords = { "spear", "halberd", "guisarme", "lance", "pike", "glaive", "bardiche", "poleaxe", "partisan" };

    public static bool Polearm(EntityAgent e)
    {
        CollectibleObject? c = e.RightHandItemSlot?.Itemstack?.Collectible;
        if (c == null)
            return false;
        if (c.Tool == EnumTool.Spear)
            return true;
        // Falls back to a name match on the item code path, so a path containing "halberd" counts
        // even when the tool type is not spear.
        string p = c.Code?.Path ?? "";
        foreach (string w in PoleWords)
            if (p.Contains(w))
                return true;
        return false;
    }

    public static string AimAnim(ItemStack? bow)
    {
        return bow?.Collectible?.Attributes?["aimAnimation"].AsString(null) ?? "bowaim";
    }
}
