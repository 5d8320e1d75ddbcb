/*
 * Registers the mod with its hard dependencies and connects the raid and spawn-protection modules
 * to the mod lifecycle. Setup adds config-sync handlers so explicit despawn protection and raid
 * events are applied again whenever settings sync. WorldStart sets up raid events, runs the
 * farming compatibility check and builds the animal-food list, and HotRestore prepares the
 * lit-area effect templates. GetHelpInfo builds its help text only from settings that are switched
 * on or changed from their neutral value.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using Zen.Lib;

namespace NorvaFen
{
    [BepInDependency(ZenLib.ModGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    internal class Plugin : ZenMod<Plugin>
    {
        public const string PluginName = "NorvaFen";
        public const string PluginVersion = "1.2.4";
        public const string PluginGUID = "RenvoTro." + PluginName;

        protected override void Setup()
        {
            RunOnServer = true;
            Raid.Rules.SetupConsole();
            // Runs on each config sync, so edits to the protected item list reach the item prefabs
            // without a restart.
            ConfigSync += SpawnProtect.ItemDespawn.ProtectExplicitItems;
            ConfigSync += Raid.Rules.SetupEvents;
        }
        protected override void TitleScene(bool isFirstBoot) { }
        protected override void WorldStart()
        {
            Raid.Rules.SetupEvents();
            Compatibility.Farming.Check();
            SpawnProtect.ItemDespawn.InitAnimalFoods();
        }
        protected override void Shutdown() { }
        protected override void HotRestore()
        {
            SpawnProtect.LitArea.SetupFX();
        }

        protected override HelpInfo GetHelpInfo()
        {
            StringBuilder settings = new();

            // A minimum of 1 needs no explanation, so only counts above 1 are listed.
            if (Raid.Configs.MinPlayerCount.Value > 1)
            {
                settings.AppendLine(HelpInfo.Format(Raid.Configs.MinPlayerCount));
            }

            if (Raid.Configs.NoRaidBiomes.Value != Heightmap.Biome.None)
            {
                settings.AppendLine(HelpInfo.Format(Raid.Configs.NoRaidBiomes));
            }

            if (SpawnProtect.Configs.FireMustBeLit.Value)
            {
                settings.AppendLine(HelpInfo.Format(SpawnProtect.Configs.FireMustBeLit, keyColor: false));

                // The hide key and its inversion matter only while rings can be shown, so they are
                // nested under a visible range above 0.
                if (SpawnProtect.Configs.PerimeterRangeVisible.Value > 0)
                {
                    settings.AppendLine(HelpInfo.Format(SpawnProtect.Configs.PerimeterRangeVisible, keyColor: false));
                    settings.AppendLine(HelpInfo.Format(SpawnProtect.Configs.PerimeterRangeHideKey));

                    if (SpawnProtect.Configs.PerimeterRangeHideKeyInvert.Value)
                    {
                        settings.AppendLine(HelpInfo.Format(SpawnProtect.Configs.PerimeterRangeHideKeyInvert, keyColor: false));
                    }
                }
            }

            return new HelpInfo("Raids", settings.ToString());
        }
    }
}
