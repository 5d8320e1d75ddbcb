/*
 * Keeps animal food on the ground from despawning while tamed animals are loaded, and turns off
 * despawn for item prefabs named in the config. Tamed characters are tracked in a set fed by the
 * Awake, tame-RPC and OnDestroy patches, and the food list comes from the consume lists of every
 * MonsterAI prefab. The ItemDrop.SlowUpdate prefix checks each drop against both sets and clears
 * its auto-destroy flag, which stays cleared on that instance.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Zen.Lib;

namespace NorvaFen.SpawnProtect
{
    [HarmonyPatch]
    static class ItemDespawn
    {
        static bool FiresMustBeLit => Configs.FireMustBeLit.Value;

        /// <summary>
        /// Holds prefab names, filled by InitAnimalFoods at world start and cleared first so a
        /// second world keeps no stale entries.
        /// </summary>
        static readonly HashSet<string> AnimalFoods = new();
        /// <summary>
        /// Shared across all loaded characters rather than kept per fire or per zone; the HashSet
        /// keeps a character from being counted twice.
        /// </summary>
        static readonly HashSet<Character> TamesInZone = new();

        static bool NeedsProtection(this ItemDrop itemDrop)
        {
            // Needs all three: a drop that would despawn, at least one tracked tame, and a food
            // name; e.g. a food drop with no tames loaded is left to despawn.
            return itemDrop.m_autoDestroy && TamesInZone.Count > 0
                && AnimalFoods.Contains(itemDrop.GetPrefabName());
        }

        public static void InitAnimalFoods()
        {
            AnimalFoods.Clear();

            foreach (var gameObject in ZNetScene.instance.m_prefabs)
            {
                if (gameObject.TryGetComponent(out MonsterAI monsterAI))
                {
                    foreach (ItemDrop itemDrop in monsterAI.m_consumeItems)
                    {
                        AnimalFoods.Add(itemDrop.name);
                    }
                }
            }
        }

        public static void ProtectExplicitItems()
        {
            foreach (string protectedItem in Configs.ProtectFromDespawn.Value)
            {
                if (GlobalStatic.TryGetPrefab(protectedItem, out ItemDrop itemDrop))
                {
                    itemDrop.m_autoDestroy = false;
                }
                else
                {
                    Plugin.Warning("Item prefab not found: " + protectedItem);
                }
            }
        }

        //add character to TamesInZone when it wakes if it's tame
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        static void Character_Awake(Character __instance)
        {
            if (FiresMustBeLit && __instance.IsTamed())
            {
                TamesInZone.Add(__instance);
            }
        }

        //sends the RPC to everybody instead of owner, so RPC_SetTamed is callable locally even if not the owner
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Character), "SetTamed")]
        [HarmonyPriority(Priority.Low)]
        static IEnumerable<CodeInstruction> Character_SetTamed(IEnumerable<CodeInstruction> codes)
        {
            // Takes the ZNetView as its first parameter so it can stand in for the instance call,
            // using the same arguments already on the stack.
            void InvokeRPCIntercept(ZNetView nview, string rpcName, object[] args)
            {
                if (!FiresMustBeLit)
                {
                    nview.InvokeRPC(rpcName, args);
                    return;
                }

                // Sent to every peer so each one runs RPC_SetTamed and its postfix updates that
                // peer's own tame set.
                nview.InvokeRPC(ZNetView.Everybody, rpcName, args);
            }

            return Transpilers.MethodReplacer(codes,
                AccessTools.DeclaredMethod(typeof(ZNetView), nameof(ZNetView.InvokeRPC),
                new Type[] { typeof(string), typeof(object[]) }),
                new Action<ZNetView, string, object[]>(InvokeRPCIntercept).Method
            );
        }

        //add or remove character from TamesInZone on tame boolean change
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        static void Character_RPC_SetTamed(Character __instance, bool tamed)
        {
            if (!FiresMustBeLit)
            {
                return;
            }

            if (tamed)
            {
                TamesInZone.Add(__instance);
            }
            else
            {
                TamesInZone.Remove(__instance);
            }
        }

        //remove character from TamesInZone when it gets destroyed
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        static void Character_OnDestroy(Character __instance)
        {
            // Not gated by the setting, so entries added while it was on are still removed.
            TamesInZone.Remove(__instance);
        }

        //disable autoDestroy if item needs protection
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
        static void ItemDrop_SlowUpdate(ItemDrop __instance)
        {
            // The flag is not restored anywhere here, so a protected item stays on the ground even
            // after the tames unload.
            if (FiresMustBeLit && __instance.NeedsProtection())
            {
                __instance.m_autoDestroy = false;
            }
        }
    }
}
