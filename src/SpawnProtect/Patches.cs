/*
 * Harmony patches that make player-base effect areas depend on fires and smelters. When
 * FireMustBeLit is on, smelter base areas get a set radius, placement ghosts lose their base area
 * immediately, and any other player-placed piece without a Fireplace loses it at end of frame.
 * GetBaseValue is replaced by a count of player-built pieces that stops at the raid threshold from
 * Raid.Configs. Fireplaces also get prefab references cleared on every Awake, plus optional
 * per-prefab max fuel overrides.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using Zen.Lib;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Raid;

namespace NorvaFen.SpawnProtect;

using Log = Zen.Logging<Plugin>;

[HarmonyPatch]
static class Patches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static void ZNetScene_Awake(ZNetScene __instance)
    {
        if (!Configs.FireMustBeLit.Value)
        {
            return;
        }
        LitArea.SetupFX();

        foreach (var prefab in __instance.m_prefabs)
        {
            if (prefab.TryGetComponent(out Smelter smelter))
            {
                // Only the first child area with the PlayerBase flag is resized. Any other such
                // areas on the same smelter keep their radius.
                var effectArea = smelter.GetComponentsInChildren<EffectArea>()
                    .FirstOrDefault(effect => effect.m_type.HasFlag(EffectArea.Type.PlayerBase));
                if (effectArea)
                {
                    SetRadius(effectArea.GetComponent<Collider>(), Configs.SmelterProtectionRadius);
                }
            }
        }
    }

    /// <summary>
    /// Only sphere and capsule colliders have a radius to set. Any other shape is logged, and its
    /// size is left as is.
    /// </summary>
    private static void SetRadius(Collider collider, float radius)
    {
        if (collider is SphereCollider sphere)
        {
            sphere.radius = radius;
        }
        else if (collider is CapsuleCollider capsule)
        {
            capsule.radius = radius;
        }
        else
        {
            Log.Error("Unsupported collider shape, unable to set radius, not sphere or capsule: " +
             $"{collider.transform.parent.name}/{collider.name}");
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.Awake))]
    private static void PlayerBaseEffectArea_Awake(EffectArea __instance)
    {
        if (!Configs.FireMustBeLit.Value)
        {
            return;
        }
        if (!__instance.m_type.HasFlag(EffectArea.Type.PlayerBase))
        {
            return;
        }
        var root = __instance.transform.root;
        // Ghosts are disabled at once, before the smelter check, so even a smelter ghost never
        // acts as a base.
        if (Player.IsPlacementGhost(root.gameObject))
        {
            Destroy(__instance);
            return;
        }

        if (root.GetComponentInChildren<Smelter>())
        {
            Log.Info("Smelter found on EffectArea, keeping PlayerBase active (but with reduced size)");
            return;
        }

        // The ownership and fireplace checks wait until end of frame. The object may be destroyed
        // by then, hence the Unity null checks first.
        Timing.EndOfFrame(__instance, () =>
        {
            if (!__instance || !root) return;

            var piece = root.GetComponentInChildren<Piece>();
            // Pieces not placed by a player keep their base area.
            if (!piece || !piece.IsPlacedByPlayer()) return;
            
            if (root.GetComponentInChildren<Fireplace>())
            {
                Log.Info("Fireplace found on EffectArea, keeping PlayerBase active");
                return;
            }
            Destroy(__instance);
        });
    }

    /// <summary>
    /// Besides the collider and component, this deactivates the whole GameObject the area sits on.
    /// Removing the area from s_allAreas keeps lookups over that list from finding it.
    /// </summary>
    internal static void Destroy(EffectArea effectArea)
    {
        if (effectArea.m_collider)
        {
            effectArea.m_collider.enabled = false;
        }
        effectArea.enabled = false;
        effectArea.gameObject.SetActive(false);
        EffectArea.s_allAreas.Remove(effectArea);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.GetBaseValue))]
    private static bool EffectArea_GetBaseValue(Vector3 p, float radius, ref int __result)
    {
        if (!Configs.FireMustBeLit.Value)
        {
            return true;
        }
        // The cache is created fresh on each call, so prefab results are reused only within one
        // scan.
        var cache = new Dictionary<string, bool>();
        var count = 0;
        bool limitReached = false;
        foreach (Piece piece in Piece.s_allPieces)
        {
            if (!InArea(piece, p, radius)) continue;
            if (!IsPlayerBuilt(piece, cache)) continue;
            ++count;
            if (Raid.Configs.RaidThresholdOptimization.Value && count >= Raid.Configs.RaidThresholdLimit.Value)
            {
                Log.Debug($"Scan stopped, raid threshold reached: {count}+");
                limitReached = true;
                break;
            }
        }

        var limitReachedString = limitReached ? "+ or more... (Limit reached)" : "";
        Log.Info($"Nearby base pieces: {count}{limitReachedString}");
        __result = count;

        // Returning false skips the original method, so __result set above is the final value.
        return false;
    }
    
    private static bool InArea(Piece piece, Vector3 p, float radius)
    {
        return piece 
               && piece.InRange(p, radius);
    }

    /// <summary>
    /// Beds are checked after the cache lookup but are never written to the cache, because
    /// ownership differs per bed. Each bed is therefore re-checked against the local player's ID.
    /// Other prefabs are cached true or false on first sight.
    /// </summary>
    private static bool IsPlayerBuilt(Piece piece, Dictionary<string, bool> cache)
    {
        if (!piece)
        {
            return false;
        }

        if (!piece.IsPlacedByPlayer())
        {
            return false;
        }

        string prefab = piece.gameObject.GetPrefabName();
        
        if (cache.TryGetValue(prefab, out var isPlayerBuilt))
        {
            if (isPlayerBuilt)
            {
                Log.Debug(prefab);
            }
            return isPlayerBuilt;
        }

        // Don't count beds belonging to other players
        if (piece.TryGetComponent(out Bed bed))
        {
            if (bed.GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID())
            {
                Log.Debug(bed.name);
                return true;
            }

            return false;
        }

        foreach (var type in Configs.BasePieceTypes)
        {
            if (piece.TryGetComponent(type, out var component))
            {
                Log.Debug(component.name);
                return cache[prefab] = true;
            }
        }
        
        return cache[prefab] = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    [HarmonyPriority(Priority.Last)]
    private static void Fireplace_Awake(Fireplace __instance)
    {
        FixPlayerBaseObject(__instance);
        if (Configs.FireMustBeLit.Value)
        {
            SetupMaxFuel(__instance);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Start))]
    private static void Fireplace_Start(Fireplace __instance)
    {
        if (Configs.FireMustBeLit.Value)
        {
            LitArea.Init(__instance);
        }
    }

    private static void SetupMaxFuel(Fireplace fireplace)
    {
        var prefabName = fireplace.m_nview.GetPrefabName();
        // OverrideMaxFuel entries are split on ':' into prefab-to-value pairs on every call. A
        // prefab not listed keeps its own m_maxFuel.
        var fuels = Configs.OverrideMaxFuel.Value.ToDictionary(':');
        if (!fuels.TryGetValue(prefabName, out var maxFuel))
        {
            return;
        }

        // Invariant culture makes "2.5" parse the same on any system locale. An unparseable value
        // is logged, and the original max fuel stays.
        if (float.TryParse(maxFuel, NumberStyles.Float, CultureInfo.InvariantCulture, out var max))
        {
            fireplace.m_maxFuel = max;
        }
        else
        {
            Log.Warning($"Unable to parse fuel value: {prefabName}:{maxFuel}");
        }
    }

    private static void FixPlayerBaseObject(Fireplace fireplace)
    {
        if (!fireplace.m_playerBaseObject)
        {
            return;
        }
        // A scene that is not loaded means the reference points at a prefab asset rather than a
        // live instance.
        var notInScene = !fireplace.m_playerBaseObject.scene.isLoaded;
        
        if (notInScene)
        {
            Log.Info($"{fireplace.name} playerBaseObject is pointing to prefab, nulling to fix");
            fireplace.m_playerBaseObject = null;
        }
       
    }
}
