// Stand-in for the game (Risk of Rain 2, namespace RoR2): skins and how they are applied, the character model,
// body, motor, health, input and child locator components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public sealed partial class UnlockableDef : ScriptableObject { }

    public sealed partial class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
    }

    public sealed partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("");

        /// <summary>Applies the base skins, then this skin's renderer materials and mesh replacements, to a model.
        /// Renderers are found on the model by their path under the skin's root object.</summary>
        public void Apply(GameObject model)
        {
            foreach (var b in baseSkins) if (b) b.Apply(model);
            var p = skinDefParams;
            if (!p && skinDefParamsAddress != null && skinDefParamsAddress.RuntimeKeyIsValid())
                p = Addressables.LoadAssetAsync<SkinDefParams>(skinDefParamsAddress.RuntimeKey).WaitForCompletion();
            if (!p) return;
            var characterModel = model.GetComponent<CharacterModel>();
            foreach (var info in p.rendererInfos)
            {
                var r = Resolve<Renderer>(model, info.renderer); if (!r) continue;
                var m = info.defaultMaterial;
                if (!m && info.defaultMaterialAddress != null && info.defaultMaterialAddress.RuntimeKeyIsValid())
                    m = Addressables.LoadAssetAsync<Material>(info.defaultMaterialAddress.RuntimeKey).WaitForCompletion();
                if (m) r.sharedMaterials = new[] { m };
                if (characterModel)
                {
                    var applied = info; applied.renderer = r; applied.defaultMaterial = m;
                    int i = Array.FindIndex(characterModel.baseRendererInfos, x => x.renderer == r);
                    if (i >= 0) characterModel.baseRendererInfos[i] = applied;
                }
            }
            foreach (var rep in p.meshReplacements)
            {
                var r = Resolve<Renderer>(model, rep.renderer); if (!r) continue;
                var mesh = rep.mesh;
                if (!mesh && rep.meshAddress != null && rep.meshAddress.RuntimeKeyIsValid())
                    mesh = Addressables.LoadAssetAsync<Mesh>(rep.meshAddress.RuntimeKey).WaitForCompletion();
                if (r is SkinnedMeshRenderer s) s.sharedMesh = mesh;
                else if (r.GetComponent<MeshFilter>() is MeshFilter f && f) f.sharedMesh = mesh;
            }
        }

        T Resolve<T>(GameObject model, T source) where T : Component
        {
            if (!source) return null;
            if (source.transform.IsChildOf(model.transform)) return source;
            var root = rootObject && source.transform.IsChildOf(rootObject.transform) ? rootObject.transform : ModelRoot(source.transform);
            var path = new List<string>();
            for (var t = source.transform; t != root; t = t.parent) path.Insert(0, t.name);
            var found = path.Count == 0 ? model.transform : model.transform.Find(string.Join("/", path));
            return found ? found.GetComponent<T>() : null;
        }

        static Transform ModelRoot(Transform t)
        {
            for (var c = t; c; c = c.parent) if (c.GetComponent<CharacterModel>()) return c;
            return t.root;
        }
    }

    public sealed partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        public CharacterModel characterModel;
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject); currentSkinIndex = skinIndex;
        }
    }

    public sealed partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public CharacterBody body;
    }

    public sealed partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed partial class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public int FindChildIndex(string name) => Array.FindIndex(transformPairs, p => p.name == name);
        public Transform FindChild(string name) => FindChild(FindChildIndex(name));
        public Transform FindChild(int index) => index >= 0 && index < transformPairs.Length ? transformPairs[index].transform : null;
    }

    public sealed partial class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        /// <summary>
        /// A plain field that starts at 7; in the game moveSpeed is read-only and is recomputed
        /// from the body's base speed and items whenever its stats are recalculated.
        /// </summary>
        public float moveSpeed = 7;
        /// <summary>
        /// A plain field that stays true unless something sets it; in the game this is a read-only
        /// property the body recomputes from its network authority.
        /// </summary>
        public bool hasEffectiveAuthority = true;
        public ModelLocator modelLocator;
        public CharacterMotor characterMotor;
        public HealthComponent healthComponent;
        public InputBankTest inputBank;
    }

    /// <summary>Moves its body by velocity each frame and keeps it on the floor (the stand-in's ground is y = floor).</summary>
    public sealed partial class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public bool isGrounded = true, isFlying;
        public float floor, gravity = -30f;
        void FixedUpdate()
        {
            if (isFlying) return;
            if (!isGrounded) velocity.y += gravity * Time.deltaTime;
            // The position moves by velocity with no collision at all, and only the floor height
            // stops a fall, whereas the game's motor resolves collisions against the world.
            var p = transform.position + velocity * Time.deltaTime;
            if (p.y <= floor && velocity.y <= 0) { p.y = floor; velocity.y = 0; isGrounded = true; } else if (p.y > floor) isGrounded = false;
            transform.position = p;
        }
    }

    public sealed partial class HealthComponent : MonoBehaviour
    {
        public float health = 100;
        public bool alive => health > 0;
    }

    public sealed partial class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward, moveVector;
    }
}
