/*
 * Integration tests for the raid rules. Each test changes settings through Set and sometimes
 * restarts the world so the raid list is built again. It then reads the game's RandomEvent
 * entries, the raids possible right now, or the captured console text. Readiness usually comes
 * from WolvesReady, and raid rolls are driven by stepping time in RaidInterval-sized frames.
 * Settings return to their old values after each test, but the config file edit in the last test
 * has to be undone by hand, which its finally block does.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Zen.Lib.Config;
using Configs = NorvaFen.Raid.Configs;
using Biome = Heightmap.Biome;

public class RaidTests : WorldTest
{
    [Fact]
    public void Conditions_SettingsReplaceRaidListsAtWorldStart()
    {
        // These list settings take effect when the world starts, so Restart follows before any
        // assertion; NONE leaves the required global key list empty rather than naming a key.
        Set(Configs.GlobalKeysActivate, new StringList { "army_theelder:NONE" });
        Set(Configs.PlayerKeysActivateAll, new StringList { "army_theelder:key_a|key_b" });
        // NoSuchItem matches no item, so the expected known-item list below holds only AsksvinEgg.
        Set(Configs.PlayerKnownItemsActivate, new StringList { "army_charred:AsksvinEgg|NoSuchItem" });
        Set(Configs.IgnoreConditionKnownItems, false);
        // The eikthyr entry names Swamp plus a name that isn't a biome, and the expected biome for
        // that raid has neither, so that entry is not applied; ALL and NONE map to Biome.All and
        // Biome.None.
        Set(Configs.AllowedBiomes, new StringList { "army_eikthyr:Swamp|Blackforrest", "army_theelder:Plains|Swamp", "wolves:ALL", "army_charred:NONE" });
        Restart();
        Assert.Equal(Biome.Meadows | Biome.BlackForest, Raid("army_eikthyr").m_biome);
        var elder = Raid("army_theelder");
        Assert.Empty(elder.m_requiredGlobalKeys);
        Assert.Equal(new[] { "key_a", "key_b" }, elder.m_altRequiredPlayerKeysAll);
        Assert.Equal(Biome.Plains | Biome.Swamp, elder.m_biome);
        Assert.Equal(Biome.All, Raid("wolves").m_biome);
        Assert.Equal(Biome.None, Raid("army_charred").m_biome);
        Assert.Equal(new[] { "AsksvinEgg" }, Raid("army_charred").m_altRequiredKnownItems.Select(item => item.name));
    }

    [Fact]
    public void Conditions_GeneralSwitchesAppendIgnoreAndPinRaids()
    {
        // With default settings this raid requires the defeated_eikthyr player key and excludes
        // players with defeated_gdking, and the item lists stay empty.
        var eikthyr = Raid("army_eikthyr");
        Assert.Contains("defeated_eikthyr", eikthyr.m_altRequiredPlayerKeysAll);
        Assert.Contains("defeated_gdking", eikthyr.m_altNotRequiredPlayerKeys);
        Assert.Empty(Raid("army_charred").m_altRequiredKnownItems);
        Assert.Empty(Raid("wolves").m_altRequiredNotKnownItems);

        Set(Configs.AppendGlobalKeysToPlayerKeys, false);
        // Raid names match regardless of case here: WOLVES still keeps the wolves raid out of the
        // possible list below, even though WolvesReady makes it ready.
        Set(Configs.NeverActivatedRaids, new StringList { "WOLVES" });
        Set(Configs.NeverDeactivatedRaids, new StringList { "army_eikthyr" });
        Restart();
        eikthyr = Raid("army_eikthyr");
        // With appending off, the key lists the switch had filled are empty after the restart.
        Assert.Empty(eikthyr.m_altRequiredPlayerKeysAll);
        Assert.Empty(eikthyr.m_notRequiredGlobalKeys);
        Assert.Empty(eikthyr.m_altNotRequiredPlayerKeys);
        Assert.Empty(Raid("wolves").m_altRequiredPlayerKeysAll);
        WolvesReady();
        Assert.DoesNotContain("wolves", Possible());
    }

    [Fact]
    public void GodMode_PlayerIsNeverReady()
    {
        WolvesReady();
        Assert.Contains("wolves", Possible());
        // UpdateEvents is called again so the player's ready raids are recomputed with god mode
        // on.
        LocalPlayer.m_godMode = true;
        LocalPlayer.UpdateEvents();
        Assert.DoesNotContain("wolves", Possible());
    }

    [Fact]
    public void Chance_BaseAndBonusPerPlayerDecideTheRoll()
    {
        WolvesReady();
        // A base chance of 0 blocks raids: 30 full intervals pass without one.
        Set(Configs.RaidChanceBase, 0);
        Frames(30, RaidInterval);
        Assert.Null(RandEventSystem.instance.m_randomEvent);

        // -1 hands the roll back to the game's own m_eventChance: at -10 no raid starts, and at
        // 100 one starts on the first interval.
        Set(Configs.RaidChanceBase, -1);
        RandEventSystem.instance.m_eventChance = -10f;
        Frames(30, RaidInterval);
        Assert.Null(RandEventSystem.instance.m_randomEvent);
        RandEventSystem.instance.m_eventChance = 100f;
        Frames(1, RaidInterval);
        Assert.Equal("wolves", RandEventSystem.instance.m_randomEvent?.m_name);

        RandEventSystem.instance.m_randomEvent = null;
        // 100 starts a raid even though the game's own chance is negative, so a set base chance
        // overrides it.
        Set(Configs.RaidChanceBase, 100);
        RandEventSystem.instance.m_eventChance = -10f;
        Frames(1, RaidInterval);
        Assert.Equal("wolves", RandEventSystem.instance.m_randomEvent?.m_name);

        // 1 + (11 - 1) × 10 = 101: the first roll starts a raid.
        RandEventSystem.instance.m_randomEvent = null;
        Set(Configs.RaidChanceBase, 1);
        Set(Configs.RaidChanceBonusByPlayer, 10f);
        // Ten spawned players plus the local one give the 11 in the sum above.
        for (var i = 0; i < 10; i++) Spawn("Player", 0f);
        Frames(1, RaidInterval);
        Assert.Equal("wolves", RandEventSystem.instance.m_randomEvent?.m_name);
    }

    [Fact]
    public void MinPlayers_NoRaidWhileTooFewOnline()
    {
        WolvesReady();
        Set(Configs.RaidChanceBase, 100);
        // With only the local player online the count is 1, below the minimum of 2, and the skip
        // is logged to the console.
        Set(Configs.MinPlayerCount, 2);
        Frames(1, RaidInterval);
        Assert.Null(RandEventSystem.instance.m_randomEvent);
        Assert.Contains("Not enough players online for raid. Min player count: 2, currently online: 1", Output);
        // A second Player object raises the count to 2, and the next interval starts the raid.
        Spawn("Player", 0f);
        Frames(1, RaidInterval);
        Assert.Equal("wolves", RandEventSystem.instance.m_randomEvent?.m_name);
    }

    [Fact]
    public void NoRaidBiomes_BlockRaidsButExceptions()
    {
        // wolves:ALL lets the raid's own biome check pass anywhere, so at the origin only
        // NoRaidBiomes can block it.
        Set(Configs.AllowedBiomes, new StringList { "wolves:ALL" });
        Restart();
        WolvesReady();
        Assert.Contains("wolves", Possible());
        // The origin is Meadows, as the expected log line shows; Possible is evaluated on each
        // call, so the move and later setting changes apply without UpdateEvents.
        LocalPlayer.transform.position = Vector3.zero;
        Assert.DoesNotContain("wolves", Possible());
        Assert.Contains("NoRaidBiomes Meadows suppressed raid: wolves", Output);
        // Exceptions match the raid name regardless of case.
        Set(Configs.NoRaidBiomesExceptions, new StringList { "Wolves" });
        Assert.Contains("wolves", Possible());
        Set(Configs.NoRaidBiomes, Biome.None);
        Set(Configs.NoRaidBiomesExceptions, StringList.Empty);
        Assert.Contains("wolves", Possible());
    }

    [Fact]
    public void Threshold_NearBaseRaidNeedsTheSetNumberOfBasePieces()
    {
        // At x = 1500, with both gdking keys, army_theelder can run, but it needs a base; two
        // workbenches fall short by default and meet a limit of 2, which applies without a
        // restart.
        LocalPlayer.transform.position = new Vector3(1500f, 0f, 0f);
        ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");
        LocalPlayer.m_uniqueKeys.Add("defeated_gdking");
        LocalPlayer.UpdateEvents();
        Place("piece_workbench", 1505f);
        Place("piece_workbench", 1510f);
        Assert.DoesNotContain("army_theelder", Possible());
        Set(Configs.RaidThresholdLimit, 2);
        Assert.Contains("army_theelder", Possible());
    }

    [Fact]
    public void Threshold_CountsOwnBuiltBasePiecesAndStopsAtLimit()
    {
        Place("piece_workbench", 500f);
        Place("piece_workbench", 501f);
        Place("smelter", 502f);
        Place("piece_walltorch", 503f);
        // Only the first bed carries the local player's id; the second has owner 99.
        Place("bed", 504f).GetComponent<Bed>().m_owner = Game.instance.GetPlayerProfile().GetPlayerID();
        Place("bed", 505f).GetComponent<Bed>().m_owner = 99L;
        // This one is instantiated, not placed by the player like the pieces above.
        Spawn("piece_workbench", 506f);
        // This one is 60 m from the probe point, outside the 40 m radius.
        Place("piece_workbench", 560f);
        var at = new Vector3(500f, 0f, 0f);
        // The same pieces count 4 with optimization off and 3 with it on.
        Set(Configs.RaidThresholdOptimization, false);
        Assert.Equal(4, EffectArea.GetBaseValue(at, 40f));
        Set(Configs.RaidThresholdOptimization, true);
        Assert.Equal(3, EffectArea.GetBaseValue(at, 40f));
    }

    [Fact]
    public void ConfigSync_ReloadReappliesRaidRulesAndDespawnList()
    {
        // The file text is kept so the finally block can write it back and reload.
        var file = File.ReadAllText(ConfigPath);
        // The key is added before the reload so the new requirement is met at once.
        LocalPlayer.m_uniqueKeys.Add("defeated_moder");
        // The replacements match exact lines of the saved file; if its text differs, nothing
        // changes and the assertions fail.
        File.WriteAllText(ConfigPath, file
            .Replace("Protect From Despawn = ChickenEgg, AsksvinEgg", "Protect From Despawn = Raspberry")
            .Replace("Player Keys All - Activate = \n", "Player Keys All - Activate = wolves:defeated_moder\n"));
        try
        {
            // Any entry's ConfigFile reloads the whole file; the raid's key list, the player's
            // ready set and the despawn flag are all expected to update.
            Configs.MinPlayerCount.ConfigFile.Reload();
            Assert.Equal(new[] { "defeated_moder" }, Raid("wolves").m_altRequiredPlayerKeysAll);
            Assert.Contains("wolves", LocalPlayer.m_readyEvents);
            Assert.False(ZNetScene.instance.GetPrefab("Raspberry").GetComponent<ItemDrop>().m_autoDestroy);
        }
        finally
        {
            File.WriteAllText(ConfigPath, file);
            // Reloading after the restore puts the live settings back for later tests.
            Configs.MinPlayerCount.ConfigFile.Reload();
        }
    }
}
