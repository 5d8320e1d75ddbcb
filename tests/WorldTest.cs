/*
 * Shared base for the integration tests. A static constructor writes a settings file, starts the
 * BepInEx chainloader once with console output captured, and fixes the visible perimeter range at
 * 35. Each test instance sends the console to its own writer and starts a world. Dispose ends the
 * world, undoes settings changed through Set in reverse order and restores the console. Test
 * parallelization is off because the console, the settings and the game singletons are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once per run through the chainloader, from a settings file that the run
/// starts without but for one value edited before the start; each test gets a world of its own.
/// </summary>
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// This is 46 minutes in seconds; the raid tests expect a single step of this length to allow
    /// one raid roll.
    /// </summary>
    protected const float RaidInterval = 46f * 60f;
    protected static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, "RenvoTro.NorvaFen.cfg");
    /// <summary>
    /// Holds the visible range as loaded from the file written below, kept before it is
    /// overwritten.
    /// </summary>
    protected static readonly int EditedVisibleRange;
    protected static readonly string LoadOutput;
    readonly TextWriter _stdout = System.Console.Out;
    readonly StringWriter _output = new();
    /// <summary>
    /// Undo actions in Set order; Dispose runs them reversed, so an entry set twice ends at its
    /// value from before the first Set.
    /// </summary>
    readonly List<Action> _restore = new();

    static WorldTest()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        // Written before Chainloader.Start so the plug-in reads this value on load.
        File.WriteAllText(ConfigPath, "[Spawn Protection]\nPerimeter Range - Visible = 150\n");
        var stdout = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        Chainloader.Start();
        System.Console.SetOut(stdout);
        LoadOutput = output.ToString();
        EditedVisibleRange = NorvaFen.SpawnProtect.Configs.PerimeterRangeVisible.Value;
        // Assigned directly rather than through Set, so 35 stays for every test.
        NorvaFen.SpawnProtect.Configs.PerimeterRangeVisible.Value = 35;
    }

    protected WorldTest()
    {
        // Output reads this writer, so each test sees only its own log lines.
        System.Console.SetOut(_output);
        World.Start();
    }

    protected string Output => _output.ToString();
    protected static Player LocalPlayer => Player.m_localPlayer;

    /// <summary>Sets a setting for this test; it goes back after it.</summary>
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        var old = entry.Value;
        _restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected static void Restart()
    {
        World.End();
        World.Start();
    }

    protected static void Frames(int count, float deltaTime = 0.1f)
    {
        // Each iteration moves game time forward by one step, 0.1 s by default.
        for (var i = 0; i < count; i++) Time.Step(deltaTime);
    }

    protected string Run(string line)
    {
        // Only text written after this point is returned.
        var start = Output.Length;
        Console.instance.TryRunCommand(line);
        return Output.Substring(start);
    }

    protected static GameObject Place(string prefab, float x) =>
        LocalPlayer.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), new Vector3(x, 0f, 0f));

    protected static GameObject Spawn(string prefab, float x)
    {
        var spawned = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
        spawned.transform.position = new Vector3(x, 0f, 0f);
        return spawned;
    }

    /// <summary>
    /// Single throws when no raid, or more than one, has the name.
    /// </summary>
    protected static RandomEvent Raid(string name) => RandEventSystem.instance.m_events.Single(raid => raid.m_name == name);

    protected static IEnumerable<string> Possible() => RandEventSystem.instance.GetPossibleRandomEvents().Select(pair => pair.Key.m_name);

    /// <summary>Makes the wolves raid (no base needed, Mountain) ready for the local player.</summary>
    protected static void WolvesReady()
    {
        LocalPlayer.transform.position = new Vector3(3500f, 0f, 0f);
        LocalPlayer.m_uniqueKeys.Add("defeated_dragon");
        LocalPlayer.UpdateEvents();
    }

    public void Dispose()
    {
        // The world ends before the settings are restored.
        World.End();
        _restore.Reverse();
        _restore.ForEach(restore => restore());
        System.Console.SetOut(_stdout);
    }
}
