/*
 * A recruiter NPC that can never be damaged. On the server it publishes a price for each role the
 * config sells, in a synced attribute tree, and names itself on spawn if it has no name yet.
 * Interaction branches by side: the client opens the recruiter window, while the server pauses
 * wandering for 20 seconds, turns the recruiter toward the player and greets on a first meeting.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace PelsaBex;

/// <summary>
/// Рекрут: продаёт подданных, урона не получает.
/// </summary>
public class EntityRecruiter : EntityDressedHumanoid
{
    /// <summary>
    /// Elapsed-milliseconds mark until which wandering stays blocked. Zero means no conversation
    /// has happened yet.
    /// </summary>
    long talkUntilMs;
    const int TalkMs = 20000;

    public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
    {
        base.Initialize(properties, api, InChunkIndex3d);
        if (api.Side != EnumAppSide.Server) return;
        // Цены — из конфига сервера.
        var prices = new TreeAttribute();
        // Only roles that SubjectsConfig.Sells allows get a price, and a role with no configured
        // price is listed at 0.
        foreach (var role in Roles.All)
            if (SubjectsConfig.Sells(role))
                prices.SetLong(role, SubjectsConfig.Current.Prices.TryGetValue(role, out var p) ? p : 0);
        WatchedAttributes["lhprices"] = prices;
        // Marking the path dirty makes the new tree sync out to clients.
        WatchedAttributes.MarkPathDirty("lhprices");
    }

    public override void OnEntitySpawn()
    {
        base.OnEntitySpawn();
        if (Api.Side != EnumAppSide.Server) return;
        var tag = WatchedAttributes.GetOrAddTreeAttribute("nametag");
        // Only an empty name is replaced, so an existing nametag survives respawn.
        if (string.IsNullOrEmpty(tag.GetString("name")))
        {
            tag.SetString("name", Lang.Get("pelsabex:recruiter-name"));
            WatchedAttributes.MarkPathDirty("nametag");
        }
    }

    public override bool ReceiveDamage(DamageSource damageSource, float damage) => false;
    public override bool ShouldReceiveDamage(DamageSource damageSource, float damage) => false;

    public override void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode)
    {
        // Ignores attacks and any interaction that does not come from a player.
        if (mode != EnumInteractMode.Interact || byEntity is not EntityPlayer) return;
        if (Api is ICoreClientAPI)
            GuiRecruiter.Open((ICoreClientAPI)Api, this);
        else
            Converse(byEntity);
    }

    // Остановиться, повернуться к игроку и при первой встрече поприветствовать.
    void Converse(EntityAgent byEntity)
    {
        var tm = GetBehavior<EntityBehaviorTaskAI>()?.TaskManager;
        if (tm == null) return;
        // The filter is attached only on the first conversation. Later calls just push talkUntilMs
        // forward, and the lambda reads it fresh each time a task is considered.
        if (talkUntilMs == 0)
            tm.OnShouldExecuteTask += t => !(t is AiTaskWander) || World.ElapsedMilliseconds > talkUntilMs;
        // A greeting happens only once the earlier window has expired. For example, a talk at 5000
        // ms sets the mark to 25000, so a second talk at 10000 ms gives no greeting.
        bool firstMeeting = World.ElapsedMilliseconds > talkUntilMs;
        talkUntilMs = World.ElapsedMilliseconds + TalkMs;
        tm.StopTask(typeof(AiTaskWander));
        var look = new AiTaskLookAtEntity(this, JsonObject.FromJson("{}"), JsonObject.FromJson("{}"))
            { manualExecute = true };
        look.targetEntity = byEntity;
        tm.ExecuteTask(look, 1);
        if (firstMeeting) AnimManager.StartAnimation("greet");
    }
}
