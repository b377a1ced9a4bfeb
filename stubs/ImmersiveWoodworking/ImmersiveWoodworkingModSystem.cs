/*
 * Stand-in for the optional Immersive Woodworking mod: only its mod system and the part of its
 * config PelsaBex reads (src/Work.cs), the tools' wear: 3 points of an axe's durability for each
 * log split, 1 of a saw's for each sawing stage. The counts PelsaBex also asks for are left out, so
 * it keeps its own. Its chopping block and sawhorse stand as plain blocks in stubs/Host.
 */
using Vintagestory.API.Common;

namespace ImmersiveWoodworking;

/// <summary>The mod's system, holding its config.</summary>
public class ImmersiveWoodworkingModSystem : ModSystem
{
    public ImmersiveWoodworkingConfig Config { get; } = new();
}

/// <summary>The tools' wear per piece of work.</summary>
public class ImmersiveWoodworkingConfig
{
    public int AxeDurabilityPerLog = 3;
    public int SawDurabilityPerStage = 1;
}
