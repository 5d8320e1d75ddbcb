using System.Linq;
using UnityEngine;
using Zen.Lib;

namespace NorvaFen.SpawnProtect
{
    /// <summary>
    /// Helpers for deciding which fireplaces take part in light-based spawn protection.
    /// </summary>
    internal static class FireplaceExt
    {
        public static bool IsPlacementGhost(this Fireplace fireplace)
        {

            return fireplace && Player.IsPlacementGhost(fireplace.gameObject);
        }
        /// <summary>
        /// Only build ghosts or player-placed pieces that carry a player-base object count; wild or
        /// world fires are ignored.
        /// </summary>
        public static bool IsValid(this Fireplace fireplace)
        {
            return fireplace.m_playerBaseObject &&
            (fireplace.IsPlacementGhost() ||
            (fireplace.m_piece && fireplace.m_piece.IsPlacedByPlayer()));
        }

        private static bool TryGetFlameNode(Fireplace fire, out GameObject obj)
        {
            //all these should be identical, but have to use the active one
            if (fire.m_enabledObjectHigh && fire.m_enabledObjectHigh.activeInHierarchy) return obj = fire.m_enabledObjectHigh;
            // Falls back to the standard flame object when the high-quality one is missing or inactive.
            if (fire.m_enabledObject) return obj = fire.m_enabledObject;
            return (obj = null);
        }

        //try to get light range from fireplace, or get from configured override list
        public static bool TryGetLightRange(this Fireplace fireplace, out float range)
        {
            // Stays -1 whenever false is returned.
            range = -1;

            if (!TryGetFlameNode(fireplace, out GameObject obj)) return false;

            var lightLod = obj.GetComponentInChildren<LightLod>();
            if (!lightLod) return false;

            // Uses the network prefab name when there is one, so clone suffixes on instance names
            // do not spoil the override lookup.
            var prefabName = fireplace.m_nview ? fireplace.m_nview.GetPrefabName() : Utils.GetPrefabName(fireplace.name);
            if (Configs.OverrideRange.TryGetValue(prefabName, out range)) return true;

            if (lightLod.m_light)
            {
                //once initialized the base range is saved to baseRange and light.range is set by lod level
                range = lightLod.m_lightLod ? lightLod.m_baseRange : lightLod.m_light.range;
                return true;
            }
            else
            {
                //this happens if the prefab is only used in the building placement ghost
                Plugin.Debug("LightLod never initialized. Getting the Light component range directly");
            }

            // Ghost-only prefabs never initialise LightLod, so the range comes straight from the
            // Light component.
            if (lightLod.TryGetComponent(out Light light))
            {
                range = light.range;
                return true;
            }

            Plugin.Debug("No Light component found");

            return false;
        }
    }
}
