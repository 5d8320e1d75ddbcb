// Stand-in for Zen.Lib, the maker's own library (not available here): the plug-in base class, its
// logging and console helpers, written from NorvaFen's calls only.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Zen
{
    /// <summary>Log lines of plug-in T on standard output; Info and Debug only while IsEnabled.</summary>
    public static class Logging<T>
    {
        static readonly string Source = typeof(T).GetCustomAttribute<BepInPlugin>()?.Name ?? typeof(T).Name;

        public static bool IsEnabled { get; set; }

        static void Write(string level, object message) => System.Console.WriteLine($"[{level,-7}:{Source}] {message}");

        public static void Message(object message) => Write("Message", message);
        public static void Warning(object message) => Write("Warning", message);
        public static void Error(object message) => Write("Error", message);

        public static void Info(object message)
        {
            if (IsEnabled) Write("Info", message);
        }

        public static void Debug(object message)
        {
            if (IsEnabled) Write("Debug", message);
        }
    }
}

namespace Zen.Lib
{
    [BepInPlugin(ModGUID, "ZenLib", "1.0.0")]
    public class ZenLib : BaseUnityPlugin
    {
        public const string ModGUID = "ZenLib";
    }

    /// <summary>
    /// A plug-in's base: binds its settings, applies its Harmony patches, registers its help
    /// command, and tells it when a world starts, is synced, or was already running.
    /// </summary>
    public abstract class ZenMod<T> : BaseUnityPlugin where T : ZenMod<T>
    {
        Harmony _harmony;
        Game _game;

        protected bool RunOnServer { get; set; }
        protected event Action ConfigSync;

        protected abstract void Setup();
        // Never called here: there is no title screen, and the program is not shut down from the game.
        protected abstract void TitleScene(bool isFirstBoot);
        protected abstract void Shutdown();
        protected abstract void WorldStart();
        protected abstract void HotRestore();
        protected abstract HelpInfo GetHelpInfo();

        void Awake()
        {
            global::Zen.Lib.Config.Config.s_file = base.Config;
            foreach (var type in typeof(T).Assembly.GetTypes().Where(type => type
                .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Any(field => typeof(ConfigEntryBase).IsAssignableFrom(field.FieldType))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
            _harmony = new Harmony(base.Info.Metadata.GUID);
            _harmony.PatchAll(typeof(T).Assembly);
            Terminal.CreateCommand(base.Info.Metadata.Name.ToLower(), $"Show the {base.Info.Metadata.Name} settings", false, _ =>
            {
                var help = GetHelpInfo();
                global::Console.instance.Print(help.Title + "\n" + help.Text);
            });
            Setup();
            base.Config.ConfigReloaded += (_, _) =>
            {
                if (Game.instance) ConfigSync?.Invoke();
            };
            if (Game.instance)
            {
                _game = Game.instance;
                HotRestore();
            }
        }

        void Update()
        {
            if (Game.instance == _game) return;
            _game = Game.instance;
            if (!_game || (ZNet.instance.IsDedicated() && !RunOnServer)) return;
            WorldStart();
            // The settings reach the new world as its first sync.
            ConfigSync?.Invoke();
        }

        void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);

        public static bool IsEnabled => Zen.Logging<T>.IsEnabled;
        public static void Debug(object message) => Zen.Logging<T>.Debug(message);
        public static new void Info(object message) => Zen.Logging<T>.Info(message);
        public static void Warning(object message) => Zen.Logging<T>.Warning(message);
        public static void Error(object message) => Zen.Logging<T>.Error(message);

        public static class Terminal
        {
            public static void CreateCommand(string name, string description, bool isCheat, Action<string[]> action) =>
                global::Terminal.commands["zen_" + name] = action;
        }
    }

    public class HelpInfo
    {
        public string Title { get; }
        public string Text { get; }

        public HelpInfo(string title, string text)
        {
            Title = title;
            Text = text;
        }

        /// <summary>A line "Key: value"; the console here shows no colours, so keyColor changes nothing.</summary>
        public static string Format(ConfigEntryBase entry, bool keyColor = true) => $"{entry.Definition.Key}: {entry.GetSerializedValue()}";
    }

    public static class GlobalStatic
    {
        public static bool TryGetPrefab<TComponent>(string name, out TComponent component) where TComponent : Component =>
            (component = name.GetPrefab()?.GetComponent<TComponent>()) is UnityEngine.Object found && found;
    }

    public static class Timing
    {
        public static void EndOfFrame(MonoBehaviour owner, Action action) => owner.StartCoroutine(AtEndOfFrame(action));

        static IEnumerator AtEndOfFrame(Action action)
        {
            yield return null;
            action();
        }
    }

    public static class UIColor
    {
        public static readonly Color Orange = new(1f, 0.65f, 0f, 1f);
    }

    public static class Extensions
    {
        public static GameObject GetPrefab(this string name) => ZNetScene.instance.GetPrefab(name);
        public static string GetPrefabName(this GameObject gameObject) => Utils.GetPrefabName(gameObject.name);
        public static string GetPrefabName(this Component component) => Utils.GetPrefabName(component.name);
        public static Vector3 XZY(this Vector3 v) => new(v.x, v.z, v.y);

        public static float DistanceToXZ(this Component a, Component b)
        {
            var d = a.transform.position - b.transform.position;
            return MathF.Sqrt(d.x * d.x + d.z * d.z);
        }
    }
}
