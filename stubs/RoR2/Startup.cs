// Stand-in for the game (Risk of Rain 2, namespace RoR2): start-up with [SystemInitializer] ordering and
// coroutine stepping, the catalogs, the application and main-menu events, and the language table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public readonly Type[] dependencies;
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies; }

        /// <summary>Extra dependencies injected before start-up: type waits for each listed type.</summary>
        public static readonly Dictionary<Type, List<Type>> injected = new Dictionary<Type, List<Type>>();

        /// <summary>Runs every initializer of the loaded assemblies once its dependencies' types have finished;
        /// IEnumerator initializers are stepped once a frame as coroutines.</summary>
        public static void Execute()
        {
            var game = typeof(SystemInitializerAttribute).Assembly;
            var pending = AppDomain.CurrentDomain.GetAssemblies().Where(a => a == game || a.GetReferencedAssemblies().Any(n => n.Name == game.GetName().Name)).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(SystemInitializerAttribute))).ToList();
            var running = new List<(MethodInfo method, Coroutine routine)>();
            bool Waits(Type t) => pending.Any(m => m.DeclaringType == t) || running.Any(r => r.method.DeclaringType == t);
            IEnumerable<Type> Needs(MethodInfo m) => m.GetCustomAttribute<SystemInitializerAttribute>().dependencies
                .Concat(injected.TryGetValue(m.DeclaringType, out var extra) ? extra : Enumerable.Empty<Type>());
            for (int frame = 0; pending.Count + running.Count > 0; frame++)
            {
                if (frame > 100000) throw new InvalidOperationException("System initializers never finished.");
                foreach (var m in pending.Where(m => !Needs(m).Any(Waits)).ToList())
                {
                    pending.Remove(m);
                    try { if (m.Invoke(null, null) is IEnumerator e) running.Add((m, new Coroutine(e))); }
                    catch (TargetInvocationException e) { Debug.LogError("Initializer " + m.DeclaringType.Name + "." + m.Name + " failed: " + e.InnerException); }
                }
                foreach (var r in running.ToList())
                {
                    bool more;
                    try { more = r.routine.Step(); }
                    catch (Exception e) { Debug.LogError("Initializer " + r.method.DeclaringType.Name + "." + r.method.Name + " failed: " + e); more = false; }
                    if (!more) running.Remove(r);
                }
                if (pending.Count > 0 && running.Count == 0 && pending.All(m => Needs(m).Any(Waits)))
                    throw new InvalidOperationException("Initializer dependencies form a cycle.");
                if (running.Count > 0) Engine.Step();
            }
        }
    }

    public enum BodyIndex { None = -1 }

    public static partial class BodyCatalog
    {
        /// <summary>Body prefabs the game ships; the game stand-in adds them before start-up.</summary>
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        static bool ready;
        [SystemInitializer] static void Init() { ready = true; }
        public static GameObject FindBodyPrefab(string name) => ready ? bodyPrefabs.FirstOrDefault(b => b.name == name) : null;
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)bodyPrefabs.FindIndex(b => b.name == name);
        public static BodyIndex FindBodyIndex(GameObject body) => (BodyIndex)bodyPrefabs.FindIndex(b => b == body);
    }

    public sealed partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string cachedName;
    }

    public static partial class SurvivorCatalog
    {
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => ready ? survivorDefs : Enumerable.Empty<SurvivorDef>();
        static bool ready;
        [SystemInitializer(typeof(BodyCatalog))] static void Init() { ready = true; }
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab == body);
    }

    public static partial class SkinCatalog
    {
        static SkinDef[][] bodySkins = new SkinDef[0][];
        /// <summary>Collects each body's skins from its model's ModelSkinController.</summary>
        [SystemInitializer(typeof(BodyCatalog))]
        static void Init()
        {
            bodySkins = BodyCatalog.bodyPrefabs.Select(b => (b.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>()?.skins ?? new SkinDef[0]).ToArray()).ToArray();
            Debug.Log("[SkinCatalog] " + string.Join(", ", BodyCatalog.bodyPrefabs.Select((b, i) => b.name + "=" + bodySkins[i].Length)));
        }
        public static SkinDef GetBodySkinDef(BodyIndex body, int skin) =>
            (int)body >= 0 && (int)body < bodySkins.Length && skin >= 0 && skin < bodySkins[(int)body].Length ? bodySkins[(int)body][skin] : null;
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
    }

    public static partial class Util
    {
        /// <summary>Every sound played, as "name@object" (the stand-in has no audio).</summary>
        public static readonly List<string> playedSounds = new List<string>();
        /// <summary>
        /// Nothing is played, and the returned number is just the count of recorded sounds, whereas
        /// the game hands the event to its sound engine and returns that engine's playing ID.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) { playedSounds.Add(soundString + "@" + (gameObject ? gameObject.name : "null")); return (uint)playedSounds.Count; }
    }
}

namespace RoR2.UI.MainMenu
{
    public sealed class MainMenuController : MonoBehaviour
    {
        public static event Action OnMainMenuInitialised;
        void Start() { OnMainMenuInitialised?.Invoke(); }
    }
}
