// Stand-in for Valheim (the game, assembly_valheim): the classes that NorvaFen patches and calls,
// with the plain behaviour its callers need. No network, rendering or physics. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands,
    }
}

public static class Utils
{
    public static string GetPrefabName(string name) => name.Replace("(Clone)", "").Trim();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isDedicated;

    public void Awake() => instance = this;
    /// <summary>
    /// Fixed to true, so every caller takes the server's path; in the game it is true only on the
    /// peer that hosts the world.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => m_isDedicated;
    /// <summary>
    /// Counts the Player objects loaded in this process, where the game counts the players
    /// connected to the server.
    /// </summary>
    public int GetNrOfPlayers() => Player.s_players.Count;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>Whether this peer owns the object; another peer may.</summary>
    public bool m_isOwner = true;
    Dictionary<string, Delegate> m_functions;

    public void Awake() => m_functions = new();
    public string GetPrefabName() => Utils.GetPrefabName(name);
    public bool IsOwner() => m_isOwner;
    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;

    /// <summary>Sent to the object's owner: it runs here only where this peer owns it.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsOwner()) Handle(method, parameters);
    }

    /// <summary>Sent to Everybody (the only target used here): it runs here too.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) => Handle(method, parameters);

    void Handle(string method, object[] parameters)
    {
        // The handler always receives 1 as its sender ID, where the game passes the ID of the peer
        // that sent the call.
        if (m_functions.TryGetValue(method, out var function)) function.DynamicInvoke(new object[] { 1L }.Concat(parameters).ToArray());
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    public void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new();

    public void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    /// <summary>Rings 1000 m wide around the world's centre, Meadows in the middle, Ocean beyond.</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // Only the distance from the centre picks the biome: a point at (1500, 0, 2000) lies 2500
        // m out, which is ring 2, Swamp. In the game the biome map also depends on the world seed
        // and is not made of fixed rings.
        var ring = (int)(MathF.Sqrt(point.x * point.x + point.z * point.z) / 1000f);
        return ring < s_rings.Length ? s_rings[ring] : Heightmap.Biome.Ocean;
    }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, Action<string[]>> commands = new();

    /// <summary>Runs a console line; the command gets the line's words, its own name first.</summary>
    public void TryRunCommand(string text)
    {
        var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0], out var command)) command(words);
        else Print("Unknown command: " + words[0]);
    }

    /// <summary>
    /// Writes to standard output, where the game shows the text in its console window.
    /// </summary>
    public void Print(string text) => System.Console.WriteLine(text);
}

public class Console : Terminal
{
    public static Console instance;

    public void Awake() => instance = this;
}

public class PlayerProfile
{
    public long m_playerID = 1L;

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_eventRate = 1f;
    public PlayerProfile m_playerProfile = new();

    public void Awake() => instance = this;

    /// <summary>Spawns the local player at the world's centre.</summary>
    public void Start() => Player.m_localPlayer = Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();

    public void Update() { }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Player : MonoBehaviour
{
    public static readonly List<Player> s_players = new();
    public static Player m_localPlayer;
    public GameObject m_placementGhost;
    public bool m_godMode;
    public HashSet<string> m_uniqueKeys;
    public HashSet<string> m_knownMaterial;
    public List<string> m_readyEvents;
    float m_eventTimer;

    public void Awake()
    {
        s_players.Add(this);
        m_uniqueKeys = new();
        m_knownMaterial = new();
        m_readyEvents = new();
    }

    public void OnDestroy() => s_players.Remove(this);

    public void Update()
    {
        m_eventTimer += Time.deltaTime;
        if (m_eventTimer < 5f) return;
        m_eventTimer = 0f;
        UpdateEvents();
    }

    public static List<Player> GetAllPlayers() => s_players;
    public bool IsGodMode() => m_godMode;

    public void UpdateEvents()
    {
        m_readyEvents = RandEventSystem.instance.m_events.Where(ev => RandEventSystem.instance.PlayerIsReadyForEvent(this, ev))
            .Select(ev => ev.m_name).ToList();
    }

    public static bool IsPlacementGhost(GameObject obj) => obj && s_players.Any(player => player.m_placementGhost == obj);

    /// <summary>Chooses a piece to place: its ghost is a ghost from its first Awake on. Null puts the hammer away.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        Destroy(m_placementGhost);
        m_placementGhost = null;
        if (!piece) return;
        piece.gameObject.SetActive(false);
        m_placementGhost = Instantiate(piece.gameObject);
        piece.gameObject.SetActive(true);
        m_placementGhost.transform.position = transform.position;
        m_placementGhost.SetActive(true);
    }

    /// <summary>A copy of the piece's prefab; as in the game, its creator is set after its Awake.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 pos)
    {
        var placed = Instantiate(piece.gameObject);
        placed.transform.position = pos;
        placed.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        return placed;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public bool m_nearBaseOnly = true;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public List<string> m_requiredGlobalKeys = new();
    public List<string> m_notRequiredGlobalKeys = new();
    public List<string> m_altRequiredPlayerKeysAll = new();
    public List<string> m_altRequiredPlayerKeysAny = new();
    public List<string> m_altNotRequiredPlayerKeys = new();
    public List<ItemDrop> m_altRequiredKnownItems = new();
    public List<ItemDrop> m_altRequiredNotKnownItems = new();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new();
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public float m_eventTimer;
    /// <summary>The raid that started last, and where.</summary>
    public RandomEvent m_randomEvent;
    public Vector3 m_randomEventPos;

    public class PlayerEventData
    {
        public Vector3 position;
        public List<string> possibleEvents;
        public int baseValue;
    }

    public void Awake() => instance = this;
    public void Update() => UpdateRandomEvent(Time.deltaTime);

    /// <summary>Every interval a roll decides whether a raid starts.</summary>
    public void UpdateRandomEvent(float dt)
    {
        m_eventTimer += dt;
        if (m_eventTimer < m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (UnityEngine.Random.Range(0, 100) <= m_eventChance / Game.m_eventRate)
        {
            StartRandomEvent();
        }
    }

    public void StartRandomEvent()
    {
        var events = GetPossibleRandomEvents();
        if (events.Count == 0) return;
        var chosen = events[UnityEngine.Random.Range(0, events.Count)];
        m_randomEvent = chosen.Key;
        m_randomEventPos = chosen.Value;
        System.Console.WriteLine("Raid " + m_randomEvent.m_name + " started at " + m_randomEventPos);
    }

    /// <summary>Each enabled random raid with its global keys, at the first player it suits.</summary>
    public List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var players = Player.s_players.Select(player => new PlayerEventData
        {
            position = player.transform.position,
            possibleEvents = player.m_readyEvents,
            baseValue = EffectArea.GetBaseValue(player.transform.position, 40f),
        }).ToList();
        var possible = new List<KeyValuePair<RandomEvent, Vector3>>();
        foreach (var ev in m_events.Where(ev => ev.m_enabled && ev.m_random && HaveGlobalKeys(ev, players)))
        {
            var at = players.FirstOrDefault(data => data.possibleEvents.Contains(ev.m_name) && CheckBase(ev, data) && InValidBiome(ev, data.position));
            if (at != null) possible.Add(new(ev, at.position));
        }
        return possible;
    }

    public bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players) =>
        ev.m_requiredGlobalKeys.All(ZoneSystem.instance.GetGlobalKey) && !ev.m_notRequiredGlobalKeys.Any(ZoneSystem.instance.GetGlobalKey);

    public bool CheckBase(RandomEvent ev, PlayerEventData playerData) => !ev.m_nearBaseOnly || playerData.baseValue >= 3;

    public bool InValidBiome(RandomEvent ev, Vector3 point) => (WorldGenerator.instance.GetBiome(point) & ev.m_biome) != 0;

    /// <summary>
    /// A raid with no activating player condition is never in a player's rotation; otherwise all
    /// of its player keys, one of its any-keys and its known items are needed, and none of its
    /// deactivating keys or items.
    /// </summary>
    public bool PlayerIsReadyForEvent(Player player, RandomEvent ev)
    {
        if (ev.m_altRequiredPlayerKeysAll.Count + ev.m_altRequiredPlayerKeysAny.Count + ev.m_altRequiredKnownItems.Count == 0) return false;
        return ev.m_altRequiredPlayerKeysAll.All(player.m_uniqueKeys.Contains)
            && (ev.m_altRequiredPlayerKeysAny.Count == 0 || ev.m_altRequiredPlayerKeysAny.Any(player.m_uniqueKeys.Contains))
            && !ev.m_altNotRequiredPlayerKeys.Any(player.m_uniqueKeys.Contains)
            && ev.m_altRequiredKnownItems.All(item => player.m_knownMaterial.Contains(item.name))
            && !ev.m_altRequiredNotKnownItems.Any(item => player.m_knownMaterial.Contains(item.name));
    }
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new();
    public long m_creator;

    public void Awake() => s_allPieces.Add(this);
    public void OnDestroy() => s_allPieces.Remove(this);
    public void SetCreator(long uid) => m_creator = uid;
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public bool InRange(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < radius;
}

public class Smelter : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class ShieldGenerator : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }

public class Bed : MonoBehaviour
{
    /// <summary>The player ID of whoever claimed the bed, 0 while unclaimed.</summary>
    public long m_owner;

    public long GetOwner() => m_owner;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 4,
    }

    public static readonly List<EffectArea> s_allAreas = new();
    public Type m_type;
    public Collider m_collider;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    public void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>How many active player-base areas lie within radius of p.</summary>
    public static int GetBaseValue(Vector3 p, float radius) =>
        s_allAreas.Count(area => area.isActiveAndEnabled && area.m_type.HasFlag(Type.PlayerBase) && Vector3.Distance(area.transform.position, p) < radius);

    /// <summary>The first active area of the type whose sphere holds the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(area => area.isActiveAndEnabled && area.m_type.HasFlag(type) && area.m_collider is SphereCollider sphere
            && sphere.enabled && Vector3.Distance(area.transform.position, p) <= sphere.radius + radius);
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public Piece m_piece;
    public GameObject m_playerBaseObject;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 60f;
    public float m_fuel;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public void Start() { }

    public void Update()
    {
        m_fuel = MathF.Max(0f, m_fuel - Time.deltaTime / m_secPerFuel);
        UpdateState();
    }

    public bool IsBurning() => m_fuel > 0f;

    public void AddFuel(float fuel)
    {
        m_fuel = MathF.Min(m_maxFuel, m_fuel + fuel);
        UpdateState();
    }

    /// <summary>The enabled objects are active exactly while the fire burns.</summary>
    void UpdateState()
    {
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
        if (m_enabledObjectHigh) m_enabledObjectHigh.SetActive(IsBurning());
    }
}

public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public Light m_light;
    public float m_baseRange;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light) m_baseRange = m_light.range;
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public List<GameObject> m_segments = new();

    public void Start()
    {
        m_segments = new();
        for (var i = 0; i < m_nrOfSegments; i++)
        {
            var segment = new GameObject("segment");
            segment.transform.SetParent(transform, false);
            segment.AddComponent<MeshRenderer>();
            m_segments.Add(segment);
        }
    }
}

public static class ZInput
{
    /// <summary>The keys the host holds down.</summary>
    public static readonly HashSet<KeyCode> s_heldKeys = new();

    /// <summary>
    /// Reads only the keys a test puts in s_heldKeys, never a keyboard or the game's key bindings.
    /// </summary>
    public static bool GetKey(KeyCode key) => s_heldKeys.Contains(key);
}

public class ItemDrop : MonoBehaviour
{
    public bool m_autoDestroy = true;
    public float m_spawnTime;

    public void Awake() => m_spawnTime = Time.time;
    public void Update() => SlowUpdate();

    /// <summary>An item left an hour on the ground outside an active player base despawns.</summary>
    public void SlowUpdate()
    {
        if (m_autoDestroy && Time.time - m_spawnTime > 3600f && !EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase))
        {
            Destroy(gameObject);
        }
    }
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_tamed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<bool>("SetTamed", RPC_SetTamed);
    }

    public void OnDestroy() { }
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_nview.InvokeRPC("SetTamed", tamed);

    /// <summary>Applied where this peer owns the animal.</summary>
    public void RPC_SetTamed(long sender, bool tamed)
    {
        if (m_nview.IsOwner()) m_tamed = tamed;
    }
}

public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new();
}
