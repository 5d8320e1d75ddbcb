/*
 * Declares the spawn-protection settings and the fixed tables read by the fire-based protection
 * code. The static constructor defines all eight entries, and their order matters: later
 * descriptions embed earlier entries' key names, so FireMustBeLit and PerimeterRangeHideKey have
 * to exist before the entries that mention them. The fields are readonly, so values change only
 * through each ConfigEntry's Value.
 */
using BepInEx.Configuration;
using Zen.Lib.Config;
using UnityEngine;
using System.Collections.Generic;
using static Heightmap;

namespace NorvaFen.SpawnProtect
{
    public static class Configs
    {
        public static readonly ConfigEntry<bool> FireMustBeLit;
        /// <summary>
        /// Accepts 0 to 10, and LitArea divides it by 10 for the AudioSource volume, so the default
        /// of 3 plays at 0.3 and 0 is silent.
        /// </summary>
        public static readonly ConfigEntry<int> PerimeterAudioVolume;
        /// <summary>
        /// Distance from the local player within which rings show while placing; LitArea requires a
        /// value above 0 before checking distance, so 0 turns rings off.
        /// </summary>
        public static readonly ConfigEntry<int> PerimeterRangeVisible;
        public static readonly ConfigEntry<KeyCode> PerimeterRangeHideKey;
        public static readonly ConfigEntry<bool> PerimeterRangeHideKeyInvert;
        /// <summary>
        /// Multiplies each fire's light range before it becomes the protection radius, e.g. a wall
        /// torch at 12 with 1.5 protects 18 units, and 0 shrinks every radius to 0.
        /// </summary>
        public static readonly ConfigEntry<float> LightRangePercent;
        /// <summary>
        /// Each default entry is a prefab name and a max fuel value joined by a colon.
        /// </summary>
        public static readonly ConfigEntry<StringList> OverrideMaxFuel;
        /// <summary>
        /// Names of item prefabs whose auto-destroy flag is cleared on each config sync; names that
        /// match no prefab only log a warning.
        /// </summary>
        public static readonly ConfigEntry<StringList> ProtectFromDespawn;

        public const float SmelterProtectionRadius = 5f;
        public static readonly System.Type[] BasePieceTypes = {
            typeof(Smelter),
            typeof(CraftingStation), typeof(Fermenter), typeof(PrivateArea),
            typeof(ShieldGenerator), typeof(StationExtension),
            typeof(CookingStation), typeof(Incinerator)
        };

        /// <summary>
        /// Looked up by prefab name before the light itself is read, but only after a LightLod has
        /// been found on the flame object, so a listed prefab without one still gets no range.
        /// </summary>
        internal static readonly Dictionary<string, float> OverrideRange = new()
        {
            { "piece_walltorch", 12f },
            { "piece_brazierfloor01", 15f },
            { "piece_brazierfloor02", 15f },
            { "piece_brazierceiling01", 15f },
            { "piece_groundtorch_green", 15f },
            { "piece_groundtorch_blue", 15f },
        };

        /// <summary>
        /// Runs once, before the first read of any field, so every entry is defined together in
        /// this order.
        /// </summary>
        static Configs()
        {
            FireMustBeLit = Config.Define(true, "Spawn Protection", "Fire Must Be Lit", true,
                "Workbenches and other objects will no longer protect against monster spawns. (Vanilla: false)\r\n" +
                "Instead sources of fire (Fireplaces/Torches) must be lit for spawn protection. \r\n" +
                "See the detailed explanation in the readme or on thunderstore.\r\n" +
                "[If this is off then vanilla behavior applies]\r\n" +
                "[logout required for changes to take effect]");

            PerimeterRangeVisible = Config.Define(true, "Spawn Protection", "Perimeter Range - Visible", 35,
                Config.AcceptRange(0, 100), //max distance when visible is frankly maxed at 100 and beyond that is pointless
                "Visualize the perimeter of the light protection radius by equipping the build hammer and selecting a fire source piece from the build menu.\r\n" +
                "Monsters will not spawn within the perimeter.\r\n" +
                "[distance from the player that light rings are visible]\r\n" +
                "[set to 0 to disable this feature]");

            PerimeterAudioVolume = Config.Define(false, "Spawn Protection", "Perimeter Audio Volume", 3,
                Config.AcceptRange(0, 10),
                "Audio volume of the perimiter sound fx\r\n" +
                "[set to 0 to mute]");

            PerimeterRangeHideKey = Config.Define(false, "Spawn Protection", "Perimeter Range - Hide Key", KeyCode.LeftAlt,
                "Hold down this button to hide the perimeter visualization rings.");

            // Must come after PerimeterRangeHideKey because its description reads that entry's key
            // name.
            PerimeterRangeHideKeyInvert = Config.Define(false, "Spawn Protection", "Perimeter Range - Key Inverted", false,
                "The behavior of the " + PerimeterRangeHideKey.Definition.Key + " is inverted so that holding shows the perimiter instead of hiding it.\r\n" +
                "[Not recommended to turn this on until you are sure you know what it does]");

            // Must come after FireMustBeLit because its description quotes that entry's key name.
            LightRangePercent = Config.Define(true, "Spawn Protection", "Light Range Percent", 1f,
                Config.AcceptRange(0f, 3f),
                "When \"" + FireMustBeLit.Definition.Key + "\" is enabled this adjusts the light radius size to use for spawn protection.\r\n" +
                "Note: Setting this to 0 will disable all spawn protection.\r\n" +
                "[logout requried for changes to take effect]");

            OverrideMaxFuel = Config.Define(true, "Spawn Protection", "Fuel Override", new StringList {
                "piece_walltorch:3",
                "piece_groundtorch_wood:3",
            }, "When \"" + FireMustBeLit.Definition.Key + "\" is enabled overrides the prefab max fuel for the specified light sources.\r\n" +
            "Comma separated list of prefab names and max fuel values.\r\n" +
            "NOTE: The Sconce is reduced from vanilla (6) because: \r\n" +
            "it burns at half the rate of a wood torch, it protects more area than a wood torch, \r\n" +
            "it costs copper, not bronze or iron, it produces no smoke, and it's immune to rain.\r\n" +
            "The Standing Wood Torch is changed to 3 to provide more utility to other torches.\r\n" +
            "[logout requried for changes to take effect]");

            ProtectFromDespawn = Config.Define(true, "Spawn Protection", "Protect From Despawn", new StringList {
                "ChickenEgg",
                "AsksvinEgg",
            }, "Fires protect items from despawning. If the fire goes out items on the ground will eventually despawn.\r\n" +
            "List of items that never despawn because they need to be on the ground. Put your important items in a chest.");
        }
    }
}
