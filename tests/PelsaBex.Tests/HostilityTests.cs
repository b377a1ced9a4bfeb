/*
 * Hostility: Patch extends the AI tasks aimed at players to the subjects and records attacking
 * types; the config's enemy and exclude lists; the checks IsEnemy makes on the entity.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.StandIn;
using Xunit;

namespace PelsaBex.Tests;

public class HostilityTests
{
    /// <summary>Adds a type whose taskai has one task; gives the task's entityCodes.</summary>
    static JArray AddType(ServerApi api, string type, string task, string codes = "'player'", string more = "")
    {
        // Newtonsoft accepts the unquoted keys and single quotes used here. The text in "more" is
        // placed before entityCodes, so keys such as enabled or whenInEmotionState can be set.
        var ai = JObject.Parse($"{{ code: 'taskai', aitasks: [{{ code: '{task}', {more} entityCodes: [{codes}] }}] }}");
        // A health behavior is listed before taskai, so Patch must find taskai by its code rather
        // than take the first behavior.
        var other = new JsonObject(JToken.Parse("{ code: 'health' }"));
        api.HostWorld.EntityTypes.Add(new EntityProperties
        {
            Code = new AssetLocation(type),
            Server = new EntitySidedProperties { BehaviorsAsJsonObj = new[] { other, new JsonObject(ai) } },
        });
        // This returns the JArray inside the type's own JSON, so the asserts see any code Patch
        // adds.
        return (JArray)ai["aitasks"][0]["entityCodes"];
    }

    static Entity Creature(string code) => new() { Code = new AssetLocation(code) };

    [Fact]
    public void PatchAddsSubjectsToPlayerTasksAndRecordsAttackers()
    {
        SubjectsConfig.Current = new SubjectsConfig();
        var api = Host.NewServer();
        var extended = new[]
        {
            AddType(api, "game:wolf", "meleeattack", "'player', 'chicken'"),
            AddType(api, "game:deer", "fleeentity"),
            AddType(api, "game:bear", "seekentity", more: "whenInEmotionState: 'aggressive',"),
            AddType(api, "game:drifter", "meleeattack", "'player', 'elvalio-*'"),
        };
        // These four must stay as they are: a disabled task, a task not aimed at players, the
        // player type itself, and the mod's own creature.
        var untouched = new[]
        {
            AddType(api, "game:ghost", "meleeattack", more: "enabled: false,"),
            AddType(api, "game:fox", "meleeattack", "'chicken'"),
            AddType(api, "game:player", "meleeattack"),
            AddType(api, "pelsabex:elvalio", "meleeattack"),
        };
        Hostility.Patch(api);
        foreach (var arr in extended) Assert.Single(arr, t => t.ToString() == Hostility.TargetCode);
        foreach (var arr in untouched) Assert.DoesNotContain(arr, t => t.ToString() == Hostility.TargetCode);
        // Only the two extended types with meleeattack are recorded as hostile. The flee and gated
        // seek tasks are extended but do not mark their types.
        Assert.Equal(new[] { "game:drifter", "game:wolf" }, Hostility.HostileTypes.OrderBy(s => s));
        Assert.True(Hostility.IsEnemy(Creature("game:wolf")));
        Assert.Contains(api.HostLogger.Lines, l => l.Contains("задач 3, враждебных типов 2"));
    }

    [Fact]
    public void ConfigListsAddAndExcludeEnemiesButNeverDeadPlayersOrOwnCreatures()
    {
        SubjectsConfig.Current = new SubjectsConfig();
        var api = Host.NewServer();
        AddType(api, "game:wolf-male", "meleeattack");
        AddType(api, "game:beetle", "meleeattack");
        Hostility.Patch(api);
        // No task named the hyena, and the lists are still empty, so it is not an enemy yet.
        Assert.False(Hostility.IsEnemy(Creature("game:hyena-male")));

        // Entries are trimmed, empty ones are ignored, and * matches the rest of a code. The lists
        // take effect only after ReloadLists.
        SubjectsConfig.Current.EnemyCodes = new[] { " game:hyena-* ", "pelsabex:*", "" };
        SubjectsConfig.Current.EnemyExclude = new[] { "game:wolf-*" };
        Hostility.ReloadLists();
        Assert.True(Hostility.IsEnemy(Creature("game:hyena-male")));
        // The exclude list wins over a type that Patch recorded as hostile.
        Assert.False(Hostility.IsEnemy(Creature("game:wolf-male")));
        // The beetle stays an enemy through its melee task recorded by Patch.
        Assert.True(Hostility.IsEnemy(Creature("game:beetle")));

        var dead = Creature("game:beetle");
        dead.Alive = false;
        Assert.False(Hostility.IsEnemy(dead));
        // A player entity never counts as an enemy, even when its code is on the enemy list.
        Assert.False(Hostility.IsEnemy(new EntityPlayer { Code = new AssetLocation("game:hyena-male") }));
        // pelsabex:* is on the enemy list, yet the mod's own creature is refused.
        Assert.False(Hostility.IsEnemy(Creature("pelsabex:elvalio-warrior")));
    }
}
