// Stand-in for the game's content and its world start (Valheim's main scene): the prefabs and raids
// that NorvaFen and its default settings name, built as plain objects. Not the game's data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    /// <summary>
    /// Builds the world's prefabs and its main scene as the game does, then runs the first frame,
    /// in which Game.Start spawns the local player at the centre.
    /// </summary>
    public static void Start()
    {
        var prefabs = Prefabs();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        WorldGenerator.instance = new WorldGenerator();
        main.AddComponent<ObjectDB>().m_items = prefabs.Where(prefab => prefab.GetComponent<ItemDrop>()).ToList();
        main.AddComponent<RandEventSystem>().m_events = Raids(prefabs);
        main.AddComponent<Console>();
        main.AddComponent<ZNetScene>().m_prefabs = prefabs;
        main.AddComponent<Game>();
        main.SetActive(true);
        Time.Step(0f);
    }

    /// <summary>Destroys every object of the world, its prefabs too.</summary>
    public static void End() => Object.DestroyWorld();

    static List<GameObject> Prefabs()
    {
        Object.s_assetMode = true;
        var prefabs = new List<GameObject>();
        GameObject Prefab(string name, params Type[] components)
        {
            var prefab = Child(null, name, components);
            prefabs.Add(prefab);
            return prefab;
        }
        Fireplace Fire(string name, float maxFuel, float lightRange)
        {
            var fire = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Fireplace)).GetComponent<Fireplace>();
            fire.m_maxFuel = maxFuel;
            fire.m_playerBaseObject = PlayerBase(fire.gameObject, 10f);
            fire.m_enabledObject = Child(fire.gameObject, "_enabled", typeof(Light), typeof(LightLod));
            fire.m_enabledObject.GetComponent<Light>().range = lightRange;
            return fire;
        }

        var workbench = Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
        PlayerBase(workbench, 20f);
        Child(Child(workbench, "AreaMarker", typeof(CircleProjector)), "particles", typeof(ParticleSystem));
        var wayEffect = Child(Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea)), "WayEffect");
        Child(wayEffect, "pulse (2)", typeof(ParticleSystem));
        Child(wayEffect, "sfx", typeof(AudioSource));

        var wallTorch = Fire("piece_walltorch", 6f, 6f);
        Fire("piece_groundtorch_wood", 4f, 8f);
        // The fire pit's embers glow on when the flame is out.
        Child(Fire("fire_pit", 10f, 10f).gameObject, "embers", typeof(Light)).GetComponent<Light>().range = 3f;
        // A prefab whose base object points into another prefab, as some of the game's do.
        Fire("piece_brazierfloor01", 5f, 10f).m_playerBaseObject = wallTorch.m_playerBaseObject;

        PlayerBase(Prefab("smelter", typeof(ZNetView), typeof(Piece), typeof(Smelter)), 10f);
        Prefab("bed", typeof(ZNetView), typeof(Piece), typeof(Bed));

        Prefab("ChickenEgg", typeof(ZNetView), typeof(ItemDrop));
        Prefab("AsksvinEgg", typeof(ZNetView), typeof(ItemDrop));
        var raspberry = Prefab("Raspberry", typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
        Prefab("Boar", typeof(ZNetView), typeof(Character), typeof(MonsterAI)).GetComponent<MonsterAI>().m_consumeItems.Add(raspberry);
        Prefab("Player", typeof(Player));
        Object.s_assetMode = false;
        return prefabs;
    }

    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var child = new GameObject(name);
        if (parent) child.transform.SetParent(parent.transform, false);
        foreach (var type in components) child.AddComponent(type);
        return child;
    }

    static GameObject PlayerBase(GameObject parent, float radius)
    {
        var area = Child(parent, "PlayerBase", typeof(SphereCollider), typeof(EffectArea));
        area.GetComponent<SphereCollider>().radius = radius;
        area.GetComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        return area;
    }

    static List<RandomEvent> Raids(List<GameObject> prefabs)
    {
        ItemDrop Item(string name) => prefabs.First(prefab => prefab.name == name).GetComponent<ItemDrop>();
        return new List<RandomEvent>
        {
            new()
            {
                m_name = "army_eikthyr", m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
                m_requiredGlobalKeys = { "defeated_eikthyr" }, m_notRequiredGlobalKeys = { "defeated_gdking" },
                m_altRequiredPlayerKeysAny = { "defeated_eikthyr" }, m_altNotRequiredPlayerKeys = { "defeated_gdking" },
            },
            new()
            {
                m_name = "army_theelder", m_biome = Heightmap.Biome.BlackForest,
                m_requiredGlobalKeys = { "defeated_gdking" }, m_altRequiredPlayerKeysAll = { "defeated_gdking" },
            },
            new() { m_name = "army_charred", m_biome = Heightmap.Biome.AshLands, m_altRequiredKnownItems = { Item("AsksvinEgg") } },
            new()
            {
                m_name = "wolves", m_biome = Heightmap.Biome.Mountain, m_nearBaseOnly = false,
                m_altRequiredPlayerKeysAll = { "defeated_dragon" }, m_altRequiredNotKnownItems = { Item("Raspberry") },
            },
            new() { m_name = "boss_eikthyr", m_random = false, m_biome = Heightmap.Biome.Meadows },
        };
    }
}
