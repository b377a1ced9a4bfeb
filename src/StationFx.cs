/*
 * Server-side helpers show subjects at work: lids open and close through block-entity packets, and
 * querns spin through a Harmony postfix on their saved tree. On each work hit, role sounds and
 * particles play. Grind marks a quern busy for a short hold that callers refresh, and Tick expires
 * stale marks. Both mark the quern dirty on change so clients receive the updated grinding list.
 * Patch must run before any grinding shows; Unpatch removes the postfix and clears all marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace PelsaBex;

// Visible effects of subjects working at stations: container lids, quern grinding and work sounds.
public static class StationFx
{
    private const int GrindClientId = -7351;
    private const long GrindHoldMs = 3000L;
    private static Harmony harmony;

    // Quern position -> time in ms until which it is shown as grinding.
    private static readonly Dictionary<BlockPos, long> grinding = new Dictionary<BlockPos, long>();

    /// <summary>
    /// Keyed by subject role; Hit does nothing for roles missing here.
    /// </summary>
    private static readonly Dictionary<string, string[]> HitSounds = new Dictionary<string, string[]>
    {
        ["woodcutter"] = new string[] { "game:sounds/block/chop1", "game:sounds/block/chop2", "game:sounds/block/chop3" },
        ["sawyer"] = new string[] { "game:sounds/effect/woodgrind" },
        ["weaver"] = new string[] { "game:sounds/block/woodcreak_1", "game:sounds/block/woodcreak_2", "game:sounds/block/woodcreak_3", "game:sounds/block/woodcreak_4" }
    };

    public static void Lid(EntitySubject s, BlockPos pos, bool open)
    {
        // Runs only on the server and only for openable containers; the packet carries the
        // subject's entity id and the open flag.
        if (pos == null || !(s.Api is ICoreServerAPI sapi)) return;
        if (!(s.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityOpenableContainer container)) return;
        byte[] data = SerializerUtil.Serialize(new OpenContainerLidPacket(s.EntityId, open));
        sapi.Network.BroadcastBlockEntityPacket(pos, 5001, data);
        s.World.PlaySoundAt(open ? container.OpenSound : container.CloseSound, pos, 0.0, null, 1f);
    }

    internal static bool GrindingAt(BlockPos p) => p != null && grinding.ContainsKey(p);

    public static bool IsQuern(IWorldAccessor w, BlockPos p) => p != null && w.BlockAccessor.GetBlockEntity(p) is BlockEntityQuern;

    public static void Grind(IWorldAccessor w, BlockPos p, bool on)
    {
        if (p == null || w.Side != EnumAppSide.Server || !(w.BlockAccessor.GetBlockEntity(p) is BlockEntityQuern quern)) return;
        bool wasGrinding = grinding.ContainsKey(p);
        if (on)
        {
            // The first mark stores a copy so later changes to the caller's BlockPos can't move
            // the key; each call sets the end to now plus 3000 ms.
            grinding[wasGrinding ? p : p.Copy()] = w.ElapsedMilliseconds + GrindHoldMs;
        }
        else
        {
            grinding.Remove(p);
        }
        // The quern is marked dirty only when its state flips, so refreshes don't resync it.
        if (wasGrinding != on) quern.MarkDirty(true);
    }

    public static void Tick(IWorldAccessor w)
    {
        if (grinding.Count == 0) return;
        long now = w.ElapsedMilliseconds;
        List<BlockPos> expired = null;
        foreach (KeyValuePair<BlockPos, long> entry in grinding)
        {
            // Expired keys are collected first, because removing from a dictionary while
            // enumerating it throws.
            if (entry.Value < now)
            {
                expired ??= new List<BlockPos>();
                expired.Add(entry.Key);
            }
        }
        if (expired == null) return;
        foreach (BlockPos pos in expired)
        {
            // Marking the quern dirty makes its next saved tree go out without the pseudo id.
            grinding.Remove(pos);
            (w.BlockAccessor.GetBlockEntity(pos) as BlockEntityQuern)?.MarkDirty(true);
        }
    }

    public static void Patch()
    {
        // A second call while patched does nothing; if the quern method isn't found, nothing is
        // patched and Patched stays false.
        if (harmony != null) return;
        harmony = new Harmony("pelsabex.stationfx");
        var method = AccessTools.Method(typeof(BlockEntityQuern), "ToTreeAttributes");
        if (method != null)
        {
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(StationFx), "QuernToTree"));
        }
    }

    public static void Unpatch()
    {
        harmony?.UnpatchAll("pelsabex.stationfx");
        harmony = null;
        grinding.Clear();
    }

    internal static bool Patched => harmony != null && harmony.GetPatchedMethods().Any();

    // Adds a pseudo client id to the quern's grinding list so clients animate it while a subject works it.
    private static void QuernToTree(BlockEntityQuern __instance, ITreeAttribute tree)
    {
        // Runs after the quern writes its tree and adds the id only on the server, only for a
        // marked quern, and only once.
        if (__instance?.Api?.Side != EnumAppSide.Server || !grinding.ContainsKey(__instance.Pos)) return;
        int[] ids = (tree["clientIdsGrinding"] as IntArrayAttribute)?.value ?? Array.Empty<int>();
        if (Array.IndexOf(ids, GrindClientId) >= 0) return;
        int[] withSubject = new int[ids.Length + 1];
        ids.CopyTo(withSubject, 0);
        withSubject[ids.Length] = GrindClientId;
        tree["clientIdsGrinding"] = new IntArrayAttribute(withSubject);
    }

    public static void Hit(EntitySubject s, ItemStack material)
    {
        BlockPos pos = s.StationPos;
        if (pos == null || !HitSounds.TryGetValue(s.Role, out string[] sounds)) return;
        IWorldAccessor w = s.World;
        w.PlaySoundAt(new AssetLocation(sounds[w.Rand.Next(sounds.Length)]), pos.X + 0.5, pos.Y + 0.7, pos.Z + 0.5, null, true, 16f, 0.7f);
        if (material != null)
        {
            // Five particles of a cloned material stack spawn just above the station block's
            // centre, so the caller's stack isn't shared.
            w.SpawnCubeParticles(new Vec3d(pos.X + 0.5, pos.Y + 0.95, pos.Z + 0.5), material.Clone(), 0.35f, 5, 0.6f, null, null);
        }
    }
}
