// Stand-in for the game (Risk of Rain 2): the Loader's stock content (body, mdlLoader on 136 bones, skin by
// address, display, state machines, animator layers, hook/yank/pylon projectiles), the states it plays
// (EntityStates, EntityStates.Loader), what of EntityStateMachine and InputBankTest they read, and the HG and
// RoR2.Skills namespaces the Loader part imports (none of their members is called).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static partial class Game
    {
        /// <summary>Loader: mdlLoader with PilotFemaleMesh on 136 bones (z-up armature, mech arms with hands, fingers and
        /// thumbs), LoaderMechMesh and PilotFemaleFoldedOverJumpsuit, a default skin held by address, the Body/Weapon/
        /// Hook/Pylon machines, seven animator layers, and the hook, yank hook and pylon projectiles.</summary>
        static partial void AddLoader()
        {
            var body = Body("LoaderBody", "mdlLoader", out var model);
            foreach (var m in new[] { "Body", "Weapon", "Hook", "Pylon" })
            {
                var esm = body.AddComponent<EntityStateMachine>(); esm.customName = m;
                esm.initialStateType = esm.mainStateType = m == "Body" ? typeof(EntityStates.GenericCharacterMain) : typeof(EntityStates.Idle);
            }
            var animator = model.GetComponent<Animator>();
            animator.AddLayer("Body", new Dictionary<string, float> { ["Idle"] = 1.2f, ["IdleIn"] = .3f, ["Run"] = .8f }, "Idle");
            foreach (var l in new[] { "Grapple", "Gesture, Additive", "Gesture, Override", "FullBody, Override", "Flinch", "Impact" })
                animator.AddLayer(l, new Dictionary<string, float> { ["Empty"] = 1, ["BufferEmpty"] = 1 }, "Empty");
            // The armature is z-up (x to the right, +y to the back), turned upright like the renderers.
            var armature = new GameObject("LoaderArmature").transform; armature.SetParent(model.transform, false);
            armature.localRotation = Quaternion.Euler(-90, 0, 0);
            var names = new List<string> { "ROOT", "base", "pelvis", "stomach", "chest", "neck", "head" };
            var parents = new List<int> { -1, 0, 1, 2, 3, 4, 5 };
            var offsets = new List<Vector3> { Vector3.zero, new Vector3(0, 0, 1), new Vector3(0, 0, .1f), new Vector3(0, 0, .2f), new Vector3(0, 0, .3f), new Vector3(0, 0, .3f), new Vector3(0, 0, .15f) };
            void Add(string n, int p, Vector3 o) { names.Add(n); parents.Add(p); offsets.Add(o); }
            foreach (var (s, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                int a = names.Count;
                Add("mech.upper_arm." + s, 4, new Vector3(.45f * x, 0, .2f)); Add("mech.lower_arm." + s, a, new Vector3(0, .05f, -.45f));
                Add("mech.hand." + s, a + 1, new Vector3(0, -.05f, -.4f)); Add("mech.hand.end." + s, a + 2, new Vector3(0, 0, -.15f));
                for (int f = 1; f <= 5; f++)
                    for (int k = 1; k <= 3; k++)
                        Add((f == 5 ? "mech.thumb." : "mech.finger" + f + ".") + k + "." + s, k == 1 ? a + 2 : names.Count - 1,
                            k == 1 ? new Vector3(x * (f == 5 ? -.06f : .03f * (f - 2.5f)), -.04f, -.1f) : new Vector3(0, 0, -.04f));
            }
            foreach (var (s, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                int a = names.Count;
                Add("thigh." + s, 2, new Vector3(.2f * x, 0, -.1f)); Add("calf." + s, a, new Vector3(0, 0, -.45f));
                Add("foot." + s, a + 1, new Vector3(0, 0, -.45f)); Add("toe." + s, a + 2, new Vector3(0, -.15f, -.05f));
            }
            for (int i = names.Count; i < 136; i++) Add("lb" + i, i % 2 == 0 ? 4 : 2, Vector3.zero);
            var bones = Bones(armature, names.ToArray(), parents.ToArray(), offsets.ToArray());
            Upright(Skinned(model.transform, "PilotFemaleMesh", bones, bones[1]));
            Upright(Skinned(model.transform, "LoaderMechMesh", bones.Skip(4).Take(41).ToArray(), bones[4]));
            Upright(Skinned(model.transform, "PilotFemaleFoldedOverJumpsuit", new[] { bones[2], bones[3] }, bones[2]));
            DefaultSkin(model, "skinLoaderDefault", true);
            Survivor(body, model, "LoaderDisplay");
            LoaderProjectile("LoaderHook", "FistMesh", true); LoaderProjectile("LoaderYankHook", "FistMesh", true); LoaderProjectile("LoaderPylon", "LoaderPylonMesh", false);
        }

        /// <summary>Turns a renderer made by Skinned to the armature's z-up space, re-binding its mesh there.</summary>
        static void Upright(SkinnedMeshRenderer r)
        {
            var q = Quaternion.Euler(-90, 0, 0); var m = r.sharedMesh; r.transform.localRotation = q;
            m.vertices = m.vertices.Select(v => Quaternion.Inverse(q) * v).ToArray(); m.normals = m.normals.Select(v => Quaternion.Inverse(q) * v).ToArray();
            m.bindposes = r.bones.Select(b => b.worldToLocalMatrix * r.transform.localToWorldMatrix).ToArray();
            m.RecalculateBounds(); r.localBounds = m.bounds;
        }

        internal static GameObject Part(Transform parent, string name, bool line)
        {
            var g = new GameObject(name); g.transform.SetParent(parent, false);
            if (line) { var l = g.AddComponent<LineRenderer>(); l.sharedMaterial = NewMaterial("matLoaderTether"); l.positionCount = 2; return g; }
            var mesh = new Mesh { name = name, vertices = new[] { Vector3.zero, new Vector3(.2f, 0, 0), new Vector3(0, .2f, 0) } };
            mesh.triangles = new[] { 0, 1, 2 }; mesh.RecalculateBounds();
            g.AddComponent<MeshFilter>().sharedMesh = mesh; g.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial("mat" + name);
            return g;
        }

        /// <summary>An addressable projectile prefab in the catalog, with its ghost prefab.</summary>
        internal static GameObject Projectile(string key, string name)
        {
            var p = new GameObject(name); Engine.MakePrefab(p);
            var ghost = new GameObject(name + "Ghost"); Engine.MakePrefab(ghost); ghost.AddComponent<ProjectileGhostController>();
            p.AddComponent<ProjectileController>().ghostPrefab = ghost;
            ProjectileCatalog.projectilePrefabs.Add(p); Addressables.Catalog[key] = p; return p;
        }
        /// <summary>A Loader projectile: its mesh child, and a tether line for the fists.</summary>
        static void LoaderProjectile(string name, string mesh, bool tether)
        {
            var p = Projectile("RoR2/Base/Loader/" + name + ".prefab", name); var ghost = p.GetComponent<ProjectileController>().ghostPrefab;
            // The fists' ghosts carry their look; the pylon shows its mesh on the projectile itself.
            if (tether) { Part(ghost.transform, mesh + "Ghost", false); Part(ghost.transform, "TetherGhost", true); }
            Part(p.transform, mesh, false); if (tether) Part(p.transform, "Tether", true);
        }
    }

    public sealed partial class EntityStateMachine
    {
        /// <summary>Stand-in for the game's serialized state types: the state entered on Awake, and the main state.</summary>
        public Type initialStateType, mainStateType;
        void Awake() { if (initialStateType != null) SetState((EntityStates.EntityState)Activator.CreateInstance(initialStateType)); }
        public static EntityStateMachine FindByCustomName(GameObject obj, string customName) =>
            obj.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
        public bool IsInMainState() => state != null && state.GetType() == mainStateType;
        public bool HasPendingState() => nextState != null;
        public void SetNextStateToMain() => SetNextState((EntityStates.EntityState)Activator.CreateInstance(mainStateType));
    }

    public sealed partial class InputBankTest
    {
        public struct ButtonState
        {
            public bool down; bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState jump, skill1, skill2, skill3, skill4, activateEquipment;
    }
}

namespace EntityStates
{
    public partial class Idle : EntityState { }

    /// <summary>Walks the body by its input's move vector and keeps the model animator's Body layer in Idle or Run.</summary>
    public partial class GenericCharacterMain : EntityState
    {
        protected RoR2.CharacterBody body => outer.GetComponent<RoR2.CharacterBody>();
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!body || !body.characterMotor || !body.inputBank) return;
            var move = body.inputBank.moveVector * body.moveSpeed; var motor = body.characterMotor;
            motor.velocity = new Vector3(move.x, motor.velocity.y, move.z);
        }
        public override void Update()
        {
            base.Update();
            var animator = body && body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<Animator>() : null;
            int layer = animator ? animator.GetLayerIndex("Body") : -1; if (layer < 0) return;
            string want = BodyState(animator, body.characterMotor.velocity);
            if (!animator.GetCurrentAnimatorStateInfo(layer).IsName(want)) animator.Play(want, layer);
        }
        /// <summary>The Body layer's state for this velocity.</summary>
        protected virtual string BodyState(Animator animator, Vector3 v) => new Vector3(v.x, 0, v.z).magnitude > .1f ? "Run" : "Idle";
    }
}

namespace EntityStates.Loader
{
    /// <summary>Fires the hook projectile (addressable, owned by the body) along the aim, then returns to main after a second.</summary>
    public partial class FireHook : EntityState
    {
        protected virtual string projectile => "LoaderHook";
        public GameObject fired;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = outer.GetComponent<RoR2.CharacterBody>(); var aim = body.inputBank ? body.inputBank.aimDirection : Vector3.forward;
            var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/" + projectile + ".prefab").WaitForCompletion();
            fired = ProjectileManager.FireProjectile(prefab, body.transform.position + Vector3.up * 1.5f + aim * .5f, Quaternion.LookRotation(aim), gameObject);
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= 1) outer.SetNextStateToMain(); }
    }
    public partial class FireYankHook : FireHook { protected override string projectile => "LoaderYankHook"; }
    public partial class ThrowPylon : FireHook { protected override string projectile => "LoaderPylon"; }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject { }
}

namespace HG
{
    public static partial class ArrayUtils { }
}
