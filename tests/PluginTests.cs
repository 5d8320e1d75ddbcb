/*
 * Loads the plug-in into a test world and drives it through the console and settings. The tests
 * check the settings file it writes, its Harmony patches and registered commands, and the
 * raid-rules and help output. They also cover the farming-mod warning at world start and a reload
 * of the plug-in into a world that is already running. Commands go through Run and settings
 * through Set, and later assertions read what those produce.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using NorvaFen.SpawnProtect;
using Xunit;
using Object = UnityEngine.Object;

public class PluginTests : WorldTest
{
    [Fact]
    public void Load_WritesEverySettingAppliesPatchesAndRegistersCommand()
    {
        var file = File.ReadAllText(ConfigPath);
        var entries = new[] { typeof(NorvaFen.Raid.Configs), typeof(Configs) }
            .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public))
            .Select(field => field.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        // Both Configs classes together define this many entries, so adding or removing a setting
        // changes the count.
        Assert.Equal(27, entries.Count);
        foreach (var entry in entries)
        {
            Assert.Contains($"[{entry.Definition.Section}]", file);
            // Each entry must appear as "Key = value" with a bare newline after it, as serialized
            // by the entry itself.
            Assert.Contains($"{entry.Definition.Key} = {entry.GetSerializedValue()}\n", file);
            // Only the part of a description before its first carriage return is looked for, so
            // multi-line descriptions match on their first line.
            Assert.Contains("## " + entry.Description.Description.Split('\r')[0], file);
        }
        Assert.Equal(100, EditedVisibleRange);
        Assert.DoesNotContain("Exception", LoadOutput);
        // Counts only methods whose patch owners include the plug-in's Harmony ID; patches from
        // other owners do not count.
        Assert.Equal(19, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("RenvoTro.NorvaFen")));
        Assert.Contains("zen_raidrules", Terminal.commands.Keys);
    }

    [Fact]
    public void RaidRules_PrintsConditionsOfTheNamedRaids()
    {
        var standard = Run("zen_raidrules");
        Assert.Contains("Raid: army_eikthyr\n- Global Keys Activate: defeated_eikthyr", standard);
        Assert.Contains("Raid: wolves", standard);
        Assert.DoesNotContain("boss_eikthyr", standard);
        Assert.Contains("Raid: boss_eikthyr", Run("zen_raidrules all"));
        var one = Run("zen_raidrules army_eikthyr");
        // Splitting on the heading leaves one piece before the first "Raid:", so skipping it
        // leaves exactly one piece per raid printed.
        Assert.Single(one.Split("Raid:").Skip(1));
        Assert.Contains("Raid: army_eikthyr", one);
        // A partial name such as "army" selects no raid, so names are matched whole and not as
        // prefixes.
        Assert.DoesNotContain("Raid:", Run("zen_raidrules army"));
    }

    [Fact]
    public void HelpPage_ListsSettingsThatDifferFromNeutral()
    {
        // With default settings the help page lists only the settings that differ from their
        // neutral values, one "Key: value" line each under the section title.
        Assert.Equal("Raids\nNo Raid Biomes: Meadows\nFire Must Be Lit: true\nPerimeter Range - Visible: 35\nPerimeter Range - Hide Key: LeftAlt\n\n",
            Run("zen_norvafen").ReplaceLineEndings("\n"));
        Set(NorvaFen.Raid.Configs.MinPlayerCount, 2);
        Set(Configs.PerimeterRangeHideKeyInvert, true);
        var help = Run("zen_norvafen");
        Assert.Contains("Min Player Count: 2", help);
        Assert.Contains("Perimeter Range - Key Inverted: true", help);
        Set(Configs.PerimeterRangeVisible, 0);
        // A visible range of 0 hides every perimeter line, including the hide-key line that is
        // shown while the range is positive.
        Assert.DoesNotContain("Perimeter", Run("zen_norvafen"));
    }

    [Fact]
    public void Farming_WarnsAtWorldStartWhileFiresMustBeLit()
    {
        const string warning = "Farming mod installed";
        Assert.DoesNotContain(warning, Output);
        // An entry under the farming plug-in's GUID is enough for the plug-in to treat that mod as
        // installed; the finally block removes it so the static table does not leak into other
        // tests.
        Chainloader.PluginInfos["org.bepinex.plugins.farming"] = new BepInEx.PluginInfo();
        try
        {
            Restart();
            Assert.Contains(warning, Output);
            Set(Configs.FireMustBeLit, false);
            // Only output written after this point is searched, so the warning from the earlier
            // restart does not count.
            var start = Output.Length;
            Restart();
            Assert.DoesNotContain(warning, Output.Substring(start));
        }
        finally
        {
            Chainloader.PluginInfos.Remove("org.bepinex.plugins.farming");
        }
    }

    [Fact]
    public void HotReload_RestoresRingTemplatesInRunningWorld()
    {
        // Destroying the plug-in runs ZenMod's OnDestroy, which removes every patch made under the
        // plug-in's Harmony ID.
        Object.Destroy(Chainloader.PluginInfos["RenvoTro.NorvaFen"].Instance);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("RenvoTro.NorvaFen"));
        // A new world starts without the plug-in: the templates it had are the old world's, destroyed with it.
        Restart();
        // Loading the plug-in while a Game already exists makes ZenMod's Awake call HotRestore
        // instead of waiting for a world start.
        Chainloader.Start();
        var torch = Place("piece_walltorch", 10f);
        // The placed torch gets a few frames to gain its LitAreaMarker child, which is the ring
        // template the reload has to restore.
        Frames(3);
        Assert.NotNull(torch.transform.Find("LitAreaMarker"));
        Assert.DoesNotContain("Exception", Output);
    }
}
