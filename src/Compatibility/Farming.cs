/*
 * Logs a warning at check time when the FireMustBeLit option is on and the plugin with the Farming
 * GUID is loaded, because light perimeter rings may then display wrongly.
 */
using BepInEx.Bootstrap;
using NorvaFen.SpawnProtect;
using Zen;

namespace NorvaFen.Compatibility;

static class Farming {
    const string FarmingGUID = "org.bepinex.plugins.farming";

    static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(FarmingGUID);

    public static void Check() {
        if (Configs.FireMustBeLit.Value && IsLoaded()) Logging<Plugin>.Warning("Farming mod installed, light perimeter rings may not display correctly when placing light sources.");
    }
}
