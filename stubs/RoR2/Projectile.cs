// Stand-in for the game (Risk of Rain 2, namespace RoR2.Projectile): projectile controllers and their ghosts, the
// projectile catalog, firing, and the MMHOOK-style hook on ProjectileController.Start (namespace On.RoR2.Projectile).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    /// <summary>A projectile: its catalog index, owner, and the ghost (the visible copy) it spawns on Start.</summary>
    public sealed partial class ProjectileController : MonoBehaviour
    {
        public int catalogIndex = -1;
        public GameObject owner, ghostPrefab;
        public ProjectileGhostController ghost;
        /// <summary>Start runs through the hook chain (On.RoR2.Projectile.ProjectileController.Start).</summary>
        void Start() => global::On.RoR2.Projectile.ProjectileController.RunStart(this);
        internal void OrigStart()
        {
            if (!ghostPrefab) return;
            ghost = Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = transform;
        }
        void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
    }

    /// <summary>Follows its projectile each frame.</summary>
    public sealed partial class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        void LateUpdate() { if (authorityTransform) transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation); }
    }

    /// <summary>Numbers the projectile prefabs the game ships (the game stand-in adds them before start-up).</summary>
    public static partial class ProjectileCatalog
    {
        public static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        [SystemInitializer]
        static void Init()
        {
            for (int i = 0; i < projectilePrefabs.Count; i++) projectilePrefabs[i].GetComponent<ProjectileController>().catalogIndex = i;
        }
    }

    public static partial class ProjectileManager
    {
        /// <summary>Spawns a projectile in the world owned by owner; its Start (and ghost) follows on the next frame.</summary>
        public static GameObject FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner)
        {
            var p = UnityEngine.Object.Instantiate(prefab, position, rotation);
            p.GetComponent<ProjectileController>().owner = owner;
            return p;
        }
    }
}

namespace On
{
    /// <summary>The hooks on one method; Fold wraps them around the game's own body (the last added runs first).</summary>
    sealed class HookList<THook> where THook : Delegate
    {
        readonly List<THook> hooks = new();
        internal void Add(THook hook) => hooks.Add(hook);
        internal void Remove(THook hook) => hooks.Remove(hook);
        internal TOrig Fold<TOrig>(TOrig native, Func<THook, TOrig, TOrig> wrap) { var call = native; foreach (var h in hooks.ToArray()) call = wrap(h, call); return call; }
    }
}

namespace On.RoR2.Projectile
{
    public static partial class ProjectileController
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);
        static readonly HookList<hook_Start> start = new();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
        internal static void RunStart(global::RoR2.Projectile.ProjectileController self) => start.Fold<orig_Start>(s => s.OrigStart(), (h, o) => s => h(o, s))(self);
    }
}
