/*
 * Reshapes the game's random raid events from config and patches how they start. SetupEvents
 * rewrites each raid's key, known-item and biome conditions in place on the live event objects,
 * then refreshes the local player's events so the client recomputes its possible raids. Harmony
 * patches then act while the event system runs: they scale the raid chance, skip raid start below
 * a minimum online player count, veto raids in configured biomes, swap the base threshold constant
 * for a config value, and stop god-mode players from being ready for an event. A console command
 * prints each raid's current conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Zen.Lib.Config;
using Zen;
using Zen.Lib;

namespace NorvaFen.Raid;

[HarmonyPatch]
static class Rules
{
    #region Raid Events

    /// <summary>
    /// args[1] is the optional raid filter. With no argument, raids whose names start with "boss_"
    /// are skipped. "all" in any case lists every raid. Any other value prints only the raid whose
    /// name matches it exactly, including case.
    /// </summary>
    static void CmdRaidRules(string[] args) {
        var instance = RandEventSystem.instance;
        if (!instance) {
            Console.instance.Print("RandEventSystem not initialized");
            return;
        }
        var name = args.Length > 1 ? args[1] : null;
        foreach (var raid in instance.m_events) {
            if (name == null) { if (raid.m_name.StartsWith("boss_")) continue; }
            else if (name.ToLower() != "all" && raid.m_name != name) continue;
            var msg = $"""
                =======================================================
                Raid: {raid.m_name}
                - Global Keys Activate: {raid.m_requiredGlobalKeys.Join()}
                - Global Keys Deactivate: {raid.m_notRequiredGlobalKeys.Join()}
                - Player Keys All Activate: {raid.m_altRequiredPlayerKeysAll.Join()}
                - Player Keys Any Activate: {raid.m_altRequiredPlayerKeysAny.Join()}
                - Player Keys Deactivate: {raid.m_altNotRequiredPlayerKeys.Join()}
                - Known Items Activate: {raid.m_altRequiredKnownItems.Join(i => i.GetPrefabName())}
                - Known Items Deactivate: {raid.m_altRequiredNotKnownItems.Join(i => i.GetPrefabName())}
                """;
            Console.instance.Print(msg);
            // The same text also goes to the log, but only when plugin logging is enabled.
            if (Logging<Plugin>.IsEnabled) Logging<Plugin>.Message(msg);
        }
    }

    public static void SetupConsole() {
        ZenMod<Plugin>.Terminal.CreateCommand(Configs.ConsoleCmd, "Print the current raid conditions for all or a single raid.", true, CmdRaidRules);
    }

    /// <summary>
    /// On client startup, or if raid rules are updated, updating client events would re-populate possibleRandomEvents, which allowed client-only raid start.
    /// </summary>
    static void ClientUpdateEvents() {
        // Without a local player there are no client events to refresh, so the method returns
        // without logging.
        if (!Player.m_localPlayer) return;
        Logging<Plugin>.Info("Update client raid events");
        Player.m_localPlayer.UpdateEvents();
    }

    /// <summary>
    /// Server setups the raid event keys/params based on custom config settings, and once all done updates client.
    /// </summary>
    public static void SetupEvents() {
        Logging<Plugin>.Message("Init raid event keys");
        // RandEventSystem.instance is used without a null check here, unlike in the console
        // command, so this must run only after the event system exists.
        foreach (var raid in RandEventSystem.instance.m_events) {
            Logging<Plugin>.Info($"Set configs for raid {raid.m_name}");
            // The order matters. Configured keys are written first, so any appended global keys
            // come from the config values. The known-item clear then overrides configured items.
            // The never/forever lists run last, so they win. A raid named in both lists gets both
            // its activating and deactivating lists emptied.
            SetConfigKeys(raid);
            SetAllowedBiomes(raid);

            if (Configs.AppendGlobalKeysToPlayerKeys.Value) {
                // Add global keys to player keys. Use AddRange and Where to avoid dupes.
                var playerRequired = raid.m_requiredGlobalKeys.Where(key => !raid.m_altRequiredPlayerKeysAll.Contains(key));
                raid.m_altRequiredPlayerKeysAll.AddRange(playerRequired);
                var playerNotRequired = raid.m_notRequiredGlobalKeys.Where(key => !raid.m_altNotRequiredPlayerKeys.Contains(key));
                raid.m_altNotRequiredPlayerKeys.AddRange(playerNotRequired);
            }

            if (Configs.IgnoreConditionKnownItems.Value) {
                raid.m_altRequiredKnownItems.Clear();
                raid.m_altRequiredNotKnownItems.Clear();
            }

            if (Configs.NeverActivatedRaids.Value.Contains(raid.m_name, true)) SuppressRaid(raid);
            if (Configs.NeverDeactivatedRaids.Value.Contains(raid.m_name, true)) KeepRaidForever(raid);
        }

        ClientUpdateEvents();
    }

    static void SetAllowedBiomes(RandomEvent raid) {
        // Each config entry whose key equals the raid name is applied in turn, so a later
        // duplicate entry overrides an earlier one. ALL and NONE match in any case. Any other
        // value is parsed as biome names. For example, "Meadows|BlackForest" becomes Meadows |
        // BlackForest.
        foreach (var kvp in Configs.AllowedBiomes.Value.ToDictionary(':').Where(kvp => kvp.Key == raid.m_name)) {
            Logging<Plugin>.Info($"{raid.m_name} allowed biomes: {kvp.Value}");
            if (kvp.Value.ToUpper() == "ALL") raid.m_biome = Heightmap.Biome.All;
            else if (kvp.Value.ToUpper() == "NONE") raid.m_biome = Heightmap.Biome.None;
            else {
                // Entries separated by | are combined into one flag mask; an unknown biome name
                // leaves the raid's biomes as they are.
                try {
                    // Enum.Parse here is case-sensitive and throws ArgumentException for an
                    // unknown name. Split always yields at least one element, so Aggregate never
                    // runs on an empty sequence.
                    raid.m_biome = kvp.Value.Split('|').Select(biome => (Heightmap.Biome) Enum.Parse(typeof(Heightmap.Biome), biome.Trim()))
                        .Aggregate((a, b) => a | b);
                } catch (ArgumentException e) {
                    Logging<Plugin>.Warning($"{raid.m_name} allowed biomes not set: {e.Message}");
                }
            }
        }
    }

    static void SetConfigKeys(RandomEvent raid) {
        // A matching config entry replaces the whole list, and the value NONE leaves it empty. If
        // no entry matches, the game's defaults are kept. For example, "key1|key2" gives two
        // string keys. Keys are stored exactly as written, with no trimming.
        void SetKeys<T>(ConfigEntry<StringList> config, List<T> list) {
            foreach (var kvp in config.Value.ToDictionary(':').Where(kvp => kvp.Key == raid.m_name)) {
                Logging<Plugin>.Info($"{config.Definition.Key} {kvp.Key} = {kvp.Value}");
                list.Clear();
                if (kvp.Value.ToUpper() == "NONE") continue;
                switch (list) {
                    case List<string> keys:
                        keys.AddRange(kvp.Value.Split('|'));
                        break;
                    // Each name is looked up as an item prefab. Names with no prefab, or whose
                    // prefab has no ItemDrop component, are dropped without a warning.
                    case List<ItemDrop> knownItems:
                        var items = kvp.Value.Split('|').Select(prefabName =>
                            ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>());
                        knownItems.AddRange(items.Where(item => item != null));
                        break;
                }
            }
        }

        // Each config entry feeds exactly one condition list of the raid. Lists of type string
        // receive keys, and lists of type ItemDrop receive resolved items.
        SetKeys(Configs.GlobalKeysActivate, raid.m_requiredGlobalKeys);
        SetKeys(Configs.GlobalKeysDeactivate, raid.m_notRequiredGlobalKeys);
        SetKeys(Configs.PlayerKeysActivateAll, raid.m_altRequiredPlayerKeysAll);
        SetKeys(Configs.PlayerKeysActivateAny, raid.m_altRequiredPlayerKeysAny);
        SetKeys(Configs.PlayerKeysDeactivate, raid.m_altNotRequiredPlayerKeys);
        SetKeys(Configs.PlayerKnownItemsActivate, raid.m_altRequiredKnownItems);
        SetKeys(Configs.PlayerKnownItemsDeactivate, raid.m_altRequiredNotKnownItems);
    }

    /// <summary>
    /// Emptying every deactivating condition means keys or known items can no longer turn this raid
    /// off.
    /// </summary>
    static void KeepRaidForever(RandomEvent raid) {
        raid.m_notRequiredGlobalKeys.Clear();
        raid.m_altNotRequiredPlayerKeys.Clear();
        raid.m_altRequiredNotKnownItems.Clear();
    }

    /// <summary>
    /// Empties every activating condition list: global keys, all-of and any-of player keys, and
    /// required known items.
    /// </summary>
    static void SuppressRaid(RandomEvent raid) {
        raid.m_requiredGlobalKeys.Clear();
        raid.m_altRequiredPlayerKeysAll.Clear();
        raid.m_altRequiredPlayerKeysAny.Clear();
        raid.m_altRequiredKnownItems.Clear();
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.UpdateRandomEvent))]
    static IEnumerable<CodeInstruction> RandEventSystem_UpdateRandomEvent(IEnumerable<CodeInstruction> codes) {
        // A base chance of 0 returns -1. A negative base falls back to the game's own
        // m_eventChance. The bonus is added once for each player beyond the first. For example,
        // with base 20, bonus 5 and 3 players the result is 20 + 2*5 = 30. With a single player
        // the base is returned unchanged.
        float GetChance(float defaultChance) {
            float chance = Configs.RaidChanceBase.Value;
            if (chance == 0) return -1;
            if (chance < 0) chance = defaultChance;
            return chance + ((Player.GetAllPlayers().Count - 1) * Configs.RaidChanceBonusByPlayer.Value);
        }

        CodeMatch[] match = {
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, AccessTools.DeclaredField(typeof(RandEventSystem), nameof(RandEventSystem.m_eventChance))),
        };

        // MatchEndForward stops on the ldfld of m_eventChance, and Advance(1) moves just past it.
        // The inserted call therefore takes the loaded field value as its argument and leaves
        // GetChance's result on the stack in its place. Only the first match is patched. If the IL
        // no longer matches, ThrowIfInvalid makes patching fail.
        return new CodeMatcher(codes)
            .MatchEndForward(match)
            .ThrowIfInvalid("Unable to match IL sequence")
            .Advance(1)
            .Insert(
                new CodeInstruction(OpCodes.Call, ((Func<float, float>) GetChance).Method)
            )
            .InstructionEnumeration();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.StartRandomEvent))]
    static bool RandEventSystem_StartRandomEvent() {
        // Checks raids against player limit.
        int nr = ZNet.instance.GetNrOfPlayers();
        // A limit of 0 or 1 never blocks when at least one player is online. For example, with a
        // limit of 2 and one player online the raid start is skipped.
        var limit = Configs.MinPlayerCount.Value;
        // Returning false skips StartRandomEvent entirely when fewer than MinPlayerCount players
        // are online (Harmony 2.4.3 emits invalid IL for a ref __runOriginal in a prefix).
        var runOriginal = nr >= limit;
        if (!runOriginal) Logging<Plugin>.Message($"Not enough players online for raid. Min player count: {limit}, currently online: {nr}");
        return runOriginal;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.InValidBiome))]
    static void RandEventSystem_InValidBiome(RandEventSystem __instance, RandomEvent ev, Vector3 point, ref bool __result) {
        // Biome exceptions
        var biome = WorldGenerator.instance.GetBiome(point);
        // HasFlag is true when every bit of the point's biome is in the NoRaidBiomes mask.
        if (Configs.NoRaidBiomes.Value.HasFlag(biome)) {
            // Listed exceptions do not force a true result; they only keep whatever result the
            // game computed.
            if (Configs.NoRaidBiomesExceptions.Value.Contains(ev.m_name, true)) {
                Logging<Plugin>.Message("Exception, raid " + ev.m_name + " allowed in Value");
            } else {
                Logging<Plugin>.Message($"{nameof(Configs.NoRaidBiomes)} {biome} suppressed raid: {ev.m_name}");
                __result = false;
            }
        }
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.CheckBase))]
    static IEnumerable<CodeInstruction> RandEventSystem_CheckBase(IEnumerable<CodeInstruction> codes) {
        // Replaces the base bound of 3 players with a config entry.
        int GetRaidThreshold() => Configs.RaidThresholdLimit.Value;

        // Each matched ldc.i4.3 becomes a call that also pushes one int, so the stack shape of
        // CheckBase is unchanged and only the value now comes from config.
        return codes.Manipulator(c => c.opcode == OpCodes.Ldc_I4_3, c => {
            c.opcode = OpCodes.Call;
            c.operand = ((Func<int>) GetRaidThreshold).Method;
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetPossibleRandomEvents))]
    static void Debug_RandEventSystem_GetPossibleRandomEvents(RandEventSystem __instance, List<KeyValuePair<RandomEvent, Vector3>> __result) {
        Logging<Plugin>.Message($"Possible random events: {__result.Count}");
        // The count is logged on every call, and the per-event names and positions only when
        // logging is enabled.
        if (Logging<Plugin>.IsEnabled) foreach (var kv in __result) Logging<Plugin>.Info($"Event: {kv.Key.m_name} at {kv.Value}");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.PlayerIsReadyForEvent))]
    static void RandEventSystem_PlayerIsReadyForEvent(Player player, ref bool __result) {
        // Prevent admins in godmode from triggering random events.
        if (!player.IsGodMode()) return;
        // Only god-mode players are forced to not ready. Every other player keeps the game's
        // result.
        __result = false;
        if (Logging<Plugin>.IsEnabled) Logging<Plugin>.Message("God mode enabled, blocking raid triggers for admin player");
    }

    /// <summary>
    /// Prints nothing unless logging is enabled. It then dumps the event's condition lists and, for
    /// each player entry, its base value and possible events.
    /// </summary>
    static void Debug_RandEventSystem_HaveGlobalKeys(RandEventSystem __instance, RandomEvent ev, List<RandEventSystem.PlayerEventData> players, bool __result) {
        if (!Logging<Plugin>.IsEnabled) return;
        Logging<Plugin>.Message($"DEBUG INFO: result: {__result}");
        Logging<Plugin>.Message($"""

            -------------------------------------------------------------------
            Event: {ev.m_name}
            
            GlobalKeys: {ev.m_requiredGlobalKeys.Join()}
            GlobalKeysNot: {ev.m_notRequiredGlobalKeys.Join()}
            
            KnownItems: {ev.m_altRequiredKnownItems.Join(i => i.name)}
            KnownItemsNot: {ev.m_altRequiredNotKnownItems.Join(i => i.name)}
            
            PlayerKeysAll: {ev.m_altRequiredPlayerKeysAll.Join()}
            PlayerKeysAny:{ev.m_altRequiredPlayerKeysAny.Join()}
            PlayerKeysNot: {ev.m_altNotRequiredPlayerKeys.Join()}
            -------------------------------------------------------------------

            """);
        foreach (var v in players) Logging<Plugin>.Message($"base value: {v.baseValue} possible events: " + v.possibleEvents.Join());
    }

    #endregion
}
