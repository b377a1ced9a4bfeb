/*
 * Drives one subject's idle animations from a periodic `Tick` that receives the time and the kind
 * of place she is settled in. Every 30000 on that clock it samples the climate to switch a looping
 * cold idle. On a random beat of 6000–14000, unless she is busy, it tries in turn an owner
 * greeting, a chat with a still friend, a loop toggle at home, then a one-shot from the place's
 * pool. A chat reaches into the friend's `IdleLife` to make her face, nod and wait. `Stop` ends
 * any loop.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace PelsaBex;

// Alive in her place: while freely settled a living subject shifts her weight, looks about, greets her
// owner and chats with friends nearby — pure entity-local life. An instance per spawned subject; all
// state is per-entity.
public class IdleLife
{
    public enum Place { Post, Home, Follow }

    private readonly EntitySubject s;
    private long nextMs;
    private long nextColdMs;
    /// <summary>
    /// The looping animation now playing, or null; `SetLoop` stops the old one before starting the
    /// new.
    /// </summary>
    private string? loop;
    private bool cold;
    /// <summary>
    /// Starting at -100000 means no greeting is possible until the clock passes 20000.
    /// </summary>
    private long greetedMs = -100000;

    public IdleLife(EntitySubject s) => this.s = s;

    // The one-shot animations; while any of them plays she counts as busy.
    private static readonly string[] Oneshots = { "lookaround", "headscratch", "cough", "stretch", "nod", "yawn", "wave", "bow", "talk" };

    // Each place keeps its own repertoire. Picks are uniform over the pool.
    private static readonly string[] PostPool = { "lookaround", "lookaround", "headscratch", "cough", "stretch", "nod" };
    private static readonly string[] HomePool = { "yawn", "stretch", "headscratch", "cough", "lookaround", "yawn" };
    /// <summary>
    /// Duplicates weight the picks: lookaround is 2 of 6 at post and 2 of 4 while following, and
    /// yawn is 2 of 6 at home.
    /// </summary>
    private static readonly string[] FollowPool = { "lookaround", "lookaround", "nod", "cough" };

    // Busy while in a fight or while any one-shot animation plays.
    public bool Busy()
    {
        if (s.InFight) return true;
        var m = s.AnimManager;
        foreach (var code in Oneshots) if (m.IsAnimationActive(code)) return true;
        return false;
    }

    public void Tick(long now, Place place)
    {
        if (now >= nextColdMs)
        {
            nextColdMs = now + 30000;
            var cf = s.World.BlockAccessor.GetClimateAt(s.Pos.AsBlockPos, EnumGetClimateMode.NowValues);
            cold = cf != null && cf.Temperature < -2f;
        }
        // Cold forces "coldidle". When the cold ends, only that loop is cleared, and an idle2 or
        // idle3 loop carries on.
        var want = cold ? "coldidle" : loop == "coldidle" ? null : loop;
        if (want != loop) SetLoop(want);
        if (now < nextMs) return;
        nextMs = now + 6000 + s.World.Rand.Next(8000);
        if (Busy()) return;
        // First a greeting for her owner when close by
        if (now - greetedMs > 120000)
        {
            var p = s.World.PlayerByUid(s.OwnerUid)?.Entity;
            // 20.25 is 4.5 squared, so the owner must be within 4.5 blocks in the same dimension.
            if (p != null && p.Alive && p.Pos.Dimension == s.Pos.Dimension
                && p.Pos.SquareDistanceTo(s.Pos.XYZ) < 20.25)
            {
                greetedMs = now;
                Face(p);
                // Crafters and her own hearth wave; otherwise she bows.
                Play(Roles.IsCrafter(s.Role) || place == Place.Home ? "wave" : "bow");
                return;
            }
        }
        // Then she chats with a still friend nearby: both face each other, the other is held off
        // idling for five seconds
        if (s.World.Rand.NextDouble() < 0.35)
        {
            var other = s.World.GetNearestEntity(s.Pos.XYZ, 3f, 2f,
                (Entity e) => e is EntitySubject o && o.EntityId != s.EntityId && o.Alive && o.IsFriend(s)
                    && o.Pos.Motion.LengthSq() < 1e-4) as EntitySubject;
            if (other != null && !other.Idle.Busy())
            {
                Face(other);
                other.Idle.Face(s);
                Play("talk");
                other.Idle.Play("nod");
                // `Math.Max` never shortens a wait the friend already had.
                other.Idle.nextMs = Math.Max(other.Idle.nextMs, now + 5000);
                return;
            }
        }
        if (place == Place.Home && !cold && s.World.Rand.NextDouble() < 0.3)
        {
            // Toggles: with a loop playing it stops, otherwise idle2 or idle3 starts with even
            // odds.
            SetLoop(loop == null ? (s.World.Rand.Next(2) == 0 ? "idle2" : "idle3") : null);
            return;
        }
        var pool = place == Place.Home ? HomePool : place == Place.Follow ? FollowPool : PostPool;
        Play(pool[s.World.Rand.Next(pool.Length)]);
    }

    public void Stop()
    {
        if (loop != null) SetLoop(null);
    }

    private void Play(string code) => s.AnimManager.StartAnimation(Targets.Anim(s, code, 1f));

    private void SetLoop(string? code)
    {
        if (loop != null) s.AnimManager.StopAnimation(loop);
        loop = code;
        if (code != null) s.AnimManager.StartAnimation(Targets.Anim(s, code, 1f));
    }

    // The heading convention: Yaw = atan2(Δx, Δz)
    private void Face(Entity e)
        => s.Pos.Yaw = (float)Math.Atan2(e.Pos.X - s.Pos.X, e.Pos.Z - s.Pos.Z);
}
