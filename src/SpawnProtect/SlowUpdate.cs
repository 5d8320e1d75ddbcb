/*
 * Raises Handler about every 0.2 seconds of game time by adding up frame deltas in a Game.Update
 * postfix. Game.Start resets the timer.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NorvaFen.SpawnProtect;

[HarmonyPatch]
internal static class SlowUpdate
{
    private const float Interval = 0.2f;
    private static float _timer = 0.0f;
    public static event Action Handler;

    private static void Tick()
    {
        _timer += Time.deltaTime;
        if (_timer < Interval)
        {
            return;
        }

        // Subtracting keeps the leftover time, so 0.25 seconds fires once and carries 0.05. A long
        // frame still fires only once per tick.
        _timer -= Interval;

        Handler?.Invoke();
    }
    
    // We do not respond to pause and ESC events
    
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static void Game_Start()
    {
        _timer = 0.0f;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), nameof(Game.Update))]
    private static void Game_Update()
    {
        Tick();
    }
}
