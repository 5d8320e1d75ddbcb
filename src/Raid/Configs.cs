/*
 * Declares the raid settings as static read-only configuration entries, each created through
 * Config.Define when the class is first used and grouped under the sections "Raids General" and
 * "Raid Keys". Other code reads them through their Value properties. For example, the
 * spawn-protection patches read the threshold limit and optimization flag while counting base
 * pieces. The per-raid key and biome lists share one text form: a raid name, a colon, then values
 * separated by vertical bars. The console command name is built into their descriptions.
 */
using System.Linq;
using BepInEx.Configuration;
using Zen.Lib.Config;

namespace NorvaFen.Raid;

/// <summary>
/// Every member is static, so all entries are created once, in declaration order, the first time
/// any of them is read.
/// </summary>
public static class Configs
{
    // Change the name of the console command here
    public const string ConsoleCmd = "raidrules";

    /// <summary>
    /// Defaults to an empty list, so no raid loses its activate condition until it is named here.
    /// </summary>
    public static readonly ConfigEntry<StringList> NeverActivatedRaids = Config.Define(true, "Raids General",
        "Never Activated Raids", StringList.Empty, "Comma separated list of raid names.\r\n" +
                                                   "These raids have their activate condition removed so they are never in rotation to be triggered.\r\n" +
                                                   "[restart required for changes to take effect]");

    /// <summary>
    /// Counterpart of NeverActivatedRaids with the same empty default, so no raid is pinned in
    /// rotation unless listed.
    /// </summary>
    public static readonly ConfigEntry<StringList> NeverDeactivatedRaids = Config.Define(true, "Raids General",
        "Never Deactivated Raids", StringList.Empty, "Comma separated list of raid names.\r\n" +
                                                     "Once activated, these raids have their disable condition removed so they are always in rotation to be triggered.\r\n" +
                                                     "[restart required for changes to take effect]");

    /// <summary>
    /// Defaults to true, not the vanilla false, so an untouched config already departs from vanilla
    /// for item-knowledge conditions.
    /// </summary>
    public static readonly ConfigEntry<bool> IgnoreConditionKnownItems = Config.Define(true, "Raids General",
        "Ignore Condition - Known Items", true, "For per player events: Ignore item knowledge as a raid condition. (Vanilla: false)\r\n" +
                                        "In vanilla, knowledge of specific items flags you for raids based on that knowledge. \r\n" +
                                        "If this option is true then it doesn't matter what items you know, per player raids will only be based on player keys.\r\n" +
                                        "This prevents accidentally getting flagged by just picking up the wrong item.\r\n" +
                                        "[restart required for changes to take effect]");

    /// <summary>
    /// Typed as the game's Heightmap.Biome enum rather than a StringList, so the value is stored
    /// and read as biome enum names, with Meadows as the default.
    /// </summary>
    public static readonly ConfigEntry<Heightmap.Biome> NoRaidBiomes = Config.Define(true, "Raids General",
        "No Raid Biomes", Heightmap.Biome.Meadows, "No Raids allowed in these biomes");

    /// <summary>
    /// Unlike the other lists, this one starts non-empty with a single raid name, so that raid is
    /// exempt from NoRaidBiomes out of the box.
    /// </summary>
    public static readonly ConfigEntry<StringList> NoRaidBiomesExceptions = Config.Define(true,
        "Raids General", "No Raid Biomes Exception Raids",
        new StringList { "army_eikthyr" },
        "These raids are allowed even in NoRaidBiomes. Comma separated list of raid names.");

    /// <summary>
    /// Accepted range is 1 to 10, and the default of 1 means one online player is enough.
    /// </summary>
    public static readonly ConfigEntry<int> MinPlayerCount = Config.Define(true, "Raids General",
        "Min Player Count", 1, Config.AcceptRange(1, 10),
        "Minimum number of players required to be online to trigger a raid.");

    /// <summary>
    /// Range 1 to 20, default 3. The GetBaseValue prefix in the spawn-protection patches compares
    /// its running count against this value. With the limit at 3 and optimization on, the third
    /// player-built piece found in range ends the scan, and 3 is returned.
    /// </summary>
    public static readonly ConfigEntry<int> RaidThresholdLimit = Config.Define(true, "Raids General",
        "Raid Threshold - Limit", 3, Config.AcceptRange(1, 20), "Number of base pieces the player needs to be near to trigger raids (Vanilla: 3)\r\n" +
                                                    "Lower numbers increase odds of raids being triggered.");

    /// <summary>
    /// Read only by that same counting loop. When true, the reported piece count can never exceed
    /// RaidThresholdLimit. When false, every piece in range is counted.
    /// </summary>
    public static readonly ConfigEntry<bool> RaidThresholdOptimization = Config.Define(true, "Raids General",
        "Raid Threshold - Optimization", true,
        "Stop counting base pieces once the threshold is reached.\r\n" +
        "Saves framerate and cpu cycles since no processing is wasted counting beyond the required limit.");

    /// <summary>
    /// The range starts at -1 so that the "use vanilla" value passes validation. 0 is a separate,
    /// valid setting, and its description says raids then never trigger.
    /// </summary>
    public static readonly ConfigEntry<int> RaidChanceBase = Config.Define(true, "Raids General", "Raid Chance", -1,
        Config.AcceptRange(-1, 100), "The base chance of triggering raids.  Vanilla: 20\r\n" +
                                     "Set to -1 to disable this config option and use vanilla values instead.\r\n" +
                                     "Note: if this is set to 0 then raids will never trigger, also if global key eventrate is set to 0 then raids will never trigger.");

    /// <summary>
    /// Accepts -10 to 10 as a float. By the formula in its description, a negative bonus can push
    /// the chance below zero. With 10 players and -10, the chance is 20 + 9 × -10 = -70, so a 0 to
    /// 100 roll can never pass. With 4 players and -5, the chance is 20 - 15 = 5 before the rate
    /// divides it.
    /// </summary>
    public static readonly ConfigEntry<float> RaidChanceBonusByPlayer = Config.Define(true, "Raids General",
        "Raid Chance Bonus By Player", 0f, Config.AcceptRange(-10f, 10f),
        "Alter the odds of triggering a raid based on the number of players logged on to the server.\r\n" +
        "Positive numbers increase the odds of triggering a raid based on the number of players.\r\n" +
        "Negative numbers decrease the odds.\r\n" +
        "Formula: RandValue(0-100) <= (RaidChance + (PlayerCount - 1) * Bonus) / RaidRate\r\n" +
        "RaidChance in vanilla is 20%, RaidRate is set via global key eventrate\r\n" +
        "Example: +3 would increase the odds by 3% by every player logged on if more than 1 player is logged in.\r\n" +
        "So 5 players logged on would change the odds to: 20% + 3% x 4 players = 32%\r\n" +
        "A single player logged on would have a 20% + 3% x 0 players = 20%");

    /// <summary>
    /// Defaults to true, so global keys count toward player-key conditions unless this is turned
    /// off.
    /// </summary>
    public static readonly ConfigEntry<bool> AppendGlobalKeysToPlayerKeys = Config.Define(true, "Raid Keys",
        "Append Global Keys To Player Keys", true,
        "Append any global keys to the player keys list for triggering a raid.\r\n" +
        "This can be useful when using modded content that did not consider raid to be per player progression.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// The biome names in this description come from Enum.GetNames when the class initializes, so
    /// the help text lists whatever members Heightmap.Biome has at runtime. NONE and ALL are
    /// keywords in place of a biome list.
    /// </summary>
    public static readonly ConfigEntry<StringList> AllowedBiomes = Config.Define(true, "Raid Keys",
        "Allowed Biomes", StringList.Empty,
        $"Comma separated list of raidname and biomes it is allowed to spawn in.\r\n" +
        $"Syntax: raidname:biome1|biome2|biome3, raidname:NONE, raidname:ALL, etc...\r\n" +
        $"Specify NONE to disable all biomes for a given raid.\r\n" +
        $"Specifiy ALL to allow all biomes for a given raid.\r\n" +
        $"Possible biomes: {string.Join(", ", System.Enum.GetNames(typeof(Heightmap.Biome)))}\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// Shares the raidname:key1|key2 form with every other key list below. An empty default leaves
    /// every raid on its own vanilla keys.
    /// </summary>
    public static readonly ConfigEntry<StringList> GlobalKeysActivate = Config.Define(true, "Raid Keys",
        "Global Keys - Activate", StringList.Empty,
        "Set global keys to activate raids.\r\n" +
        "Comma separated list of raid name and keys separated by vertical bar.\r\n" +
        "Syntax: raidname:key1|key2|key3, raidname:key1|key2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear all global keys for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// Paired with GlobalKeysActivate. The same raid name may appear in both lists, once for each
    /// direction.
    /// </summary>
    public static readonly ConfigEntry<StringList> GlobalKeysDeactivate = Config.Define(true, "Raid Keys",
        "Global Keys - Deactivate", StringList.Empty,
        "Set global keys to deactivate raids.\r\n" +
        "Comma separated list of raid name and keys separated by vertical bar.\r\n" +
        "Syntax: raidname:key1|key2|key3, raidname:key1|key2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear all global keys for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// The "All" variant requires every listed key to be present. PlayerKeysActivateAny below is
    /// the same list form with any-match semantics.
    /// </summary>
    public static readonly ConfigEntry<StringList> PlayerKeysActivateAll = Config.Define(true, "Raid Keys",
        "Player Keys All - Activate", StringList.Empty,
        "PlayerEvents: player key to enable a raid, ALL keys must be set.\r\n" +
        "Comma separated list of raid name and keys separated by vertical bar.\r\n" +
        "Syntax: raidname:key1|key2|key3, raidname:key1|key2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear the player keys for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// Differs from PlayerKeysActivateAll only in needing one of the listed keys rather than all of
    /// them.
    /// </summary>
    public static readonly ConfigEntry<StringList> PlayerKeysActivateAny = Config.Define(true, "Raid Keys",
        "Player Keys Any - Activate", StringList.Empty,
        "PlayerEvents: player key to activate a raid, ANY key must be set.\r\n" +
        "Comma separated list of raid name and keys separated by vertical bar.\r\n" +
        "Syntax: raidname:key1|key2|key3, raidname:key1|key2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear the player keys for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// Per-player counterpart of GlobalKeysDeactivate, using the same raid-name-to-keys form.
    /// </summary>
    public static readonly ConfigEntry<StringList> PlayerKeysDeactivate = Config.Define(true, "Raid Keys",
        "Player Keys - Deactivate", StringList.Empty,
        "PlayerEvents: player key to disable a raid, ALL conditions must be true.\r\n" +
        "Comma separated list of raid name and keys separated by vertical bar.\r\n" +
        "Syntax: raidname:key1|key2|key3, raidname:key1|key2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear all player keys for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// Values are item prefab names rather than keys, but the raid-name, colon and bar syntax is
    /// unchanged.
    /// </summary>
    public static readonly ConfigEntry<StringList> PlayerKnownItemsActivate = Config.Define(true, "Raid Keys",
        "Player Known Items - Activate", StringList.Empty,
        "PlayerEvents: known items that will trigger the raid.\r\n" +
        "Comma separated list of raid name and item prefab names separated by vertical bar.\r\n" +
        "Syntax: raidname:prefab1|prefab2|prefab3, raidname:prefab1|prefab2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear all required known items for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");

    /// <summary>
    /// Mirror of PlayerKnownItemsActivate for removing a raid from a player's rotation.
    /// </summary>
    public static readonly ConfigEntry<StringList> PlayerKnownItemsDeactivate = Config.Define(true, "Raid Keys",
        "Player Known Items - Deactivate", StringList.Empty,
        "PlayerEvents: known items that will disable the raid.\r\n" +
        "Comma separated list of raid name and item prefab names separated by vertical bar.\r\n" +
        "Syntax: raidname:prefab1|prefab2|prefab3, raidname:prefab1|prefab2, raidname:NONE, etc...\r\n" +
        "Specify NONE to clear all required not-known items for a given raid.\r\n" +
        "If raid name is not defined then vanilla values are used for that raid instead.\r\n" +
        $"Console command: zen_{ConsoleCmd} to view current raid conditions.\r\n" +
        "[restart required for changes to take effect]");
}
