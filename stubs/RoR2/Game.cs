// Stand-in for the game (Risk of Rain 2): the stock content it ships (bodies, models, skins, displays,
// addressable assets), its start-up sequence, and spawning a survivor. Game is the stand-in's own entry point.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2.UI.MainMenu;

namespace RoR2
{
    public static partial class Game
    {
        public const string HGStandardKey = "RoR2/Base/Shaders/HGStandard.shader";
        public static readonly Shader HGStandard = new Shader("HGStandard", "_MainTex", "_NormalTex", "_EmTex", "_EmColor", "_Color", "_NormalStrength",
            "_Smoothness", "_SpecularStrength", "_SpecularExponent", "_EmPower", "_Cull", "_ZWrite", "_DitherOn", "_LimbRemovalOn", "_FlowHeightmap", "_FlowTexture");
        static bool built;

        /// <summary>Builds the stock content: body prefabs, survivors and addressable assets.</summary>
        public static void Build()
        {
            if (built) return; built = true;
            Addressables.Catalog[HGStandardKey] = HGStandard;
            AddHuntress(); AddCroco(); AddLoader(); AddRailgunner(); AddSeeker();
        }
        static partial void AddCroco();
        static partial void AddLoader();
        static partial void AddRailgunner();
        static partial void AddSeeker();
        static partial void LoadContentPacks();

        /// <summary>Plays the game's start-up: initializers, content packs, onLoad, then the main menu.</summary>
        public static void Start()
        {
            Build();
            SystemInitializerAttribute.Execute();
            LoadContentPacks();
            RoR2Application.onLoad?.Invoke();
            new GameObject("MainMenu").AddComponent<MainMenuController>();
            Engine.Step();
        }

        /// <summary>Spawns a survivor's body in the world wearing a skin, as a run does.</summary>
        public static CharacterBody Spawn(string bodyName, int skinIndex, Vector3 position = default)
        {
            var body = UnityEngine.Object.Instantiate(BodyCatalog.bodyPrefabs.First(b => b.name == bodyName), position, Quaternion.identity).GetComponent<CharacterBody>();
            body.characterMotor.floor = position.y;
            SetSkin(body, skinIndex);
            return body;
        }

        public static void SetSkin(CharacterBody body, int skinIndex)
        {
            body.skinIndex = (uint)skinIndex;
            body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skinIndex);
        }

        public static Material NewMaterial(string name) => new Material(HGStandard) { name = name };

        /// <summary>A bone tree under parent: bone i hangs under bone parents[i] (or parent when -1) at offsets[i].</summary>
        public static Transform[] Bones(Transform parent, string[] names, int[] parents, Vector3[] offsets)
        {
            var bones = new Transform[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                bones[i] = new GameObject(names[i]).transform;
                bones[i].SetParent(parents[i] < 0 ? parent : bones[parents[i]], false);
                bones[i].localPosition = offsets[i];
            }
            return bones;
        }

        /// <summary>A skinned renderer whose mesh has one small triangle at each bone, bound to it.</summary>
        public static SkinnedMeshRenderer Skinned(Transform model, string name, Transform[] bones, Transform rootBone, string path = null)
        {
            var go = new GameObject(name); go.transform.SetParent(path == null ? model : model.Find(path), false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            r.bones = bones; r.rootBone = rootBone; r.sharedMaterials = new[] { NewMaterial("mat" + name) };
            var mesh = new Mesh { name = name };
            int n = Math.Max(1, bones.Length);
            var verts = new Vector3[n * 3]; var weights = new BoneWeight[n * 3]; var tris = new int[n * 3];
            for (int i = 0; i < n; i++)
            {
                var at = bones.Length > 0 ? go.transform.InverseTransformPoint(bones[i].position) : Vector3.zero;
                verts[i * 3] = at; verts[i * 3 + 1] = at + new Vector3(0.05f, 0, 0); verts[i * 3 + 2] = at + new Vector3(0, 0.05f, 0);
                for (int k = 0; k < 3; k++) { weights[i * 3 + k] = new BoneWeight { boneIndex0 = i, weight0 = 1 }; tris[i * 3 + k] = i * 3 + k; }
            }
            mesh.vertices = verts; mesh.normals = verts.Select(_ => Vector3.up).ToArray(); mesh.uv = new Vector2[verts.Length];
            mesh.triangles = tris; mesh.boneWeights = weights;
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds(); r.sharedMesh = mesh; r.localBounds = mesh.bounds;
            return r;
        }

        /// <summary>A body prefab (held out of the world) with its model: the body components and the model's
        /// CharacterModel, ModelSkinController, Animator and ChildLocator.</summary>
        public static GameObject Body(string bodyName, string modelName, out GameObject model)
        {
            var body = new GameObject(bodyName); Engine.MakePrefab(body);
            var b = body.AddComponent<CharacterBody>();
            b.characterMotor = body.AddComponent<CharacterMotor>(); b.healthComponent = body.AddComponent<HealthComponent>();
            b.inputBank = body.AddComponent<InputBankTest>(); b.modelLocator = body.AddComponent<ModelLocator>();
            var modelBase = new GameObject("ModelBase"); modelBase.transform.SetParent(body.transform, false);
            model = new GameObject(modelName); model.transform.SetParent(modelBase.transform, false);
            b.modelLocator.modelTransform = model.transform;
            var cm = model.AddComponent<CharacterModel>(); cm.body = b;
            model.AddComponent<ModelSkinController>().characterModel = cm;
            model.AddComponent<Animator>(); model.AddComponent<ChildLocator>();
            BodyCatalog.bodyPrefabs.Add(body); b.bodyIndex = BodyCatalog.FindBodyIndex(body);
            return body;
        }

        /// <summary>The model's default skin: every renderer's material and mesh. When byAddress, its params
        /// are only reachable through an addressable key, as some of the game's skins are.</summary>
        public static SkinDef DefaultSkin(GameObject model, string name, bool byAddress)
        {
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            var p = ScriptableObject.CreateInstance<SkinDefParams>(); p.name = name + "Params";
            p.rendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultMaterialAddress = new AssetReferenceT<Material>("") }).ToArray();
            p.meshReplacements = renderers.Select(r => new SkinDefParams.MeshReplacement
                { renderer = r, mesh = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh, meshAddress = new AssetReferenceT<Mesh>("") }).ToArray();
            model.GetComponent<CharacterModel>().baseRendererInfos = (CharacterModel.RendererInfo[])p.rendererInfos.Clone();
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name; skin.nameToken = name.ToUpperInvariant() + "_NAME"; skin.rootObject = model;
            Language.strings[skin.nameToken] = "Default";
            skin.icon = Sprite.Create(new Texture2D(4, 4) { name = name + "Icon" }, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
            if (byAddress)
            {
                var key = "RoR2/Base/" + model.name + "/" + p.name + ".asset";
                Addressables.Catalog[key] = p; skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>(key);
            }
            else skin.skinDefParams = p;
            model.GetComponent<ModelSkinController>().skins = new[] { skin };
            return skin;
        }

        /// <summary>The survivor and its character-select display: a prefab holding a copy of the model.</summary>
        public static SurvivorDef Survivor(GameObject body, GameObject model, string displayName, string displayModelName = null)
        {
            var display = new GameObject(displayName); Engine.MakePrefab(display);
            var copy = UnityEngine.Object.Instantiate(model, display.transform); copy.name = displayModelName ?? model.name;
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.bodyPrefab = body; survivor.displayPrefab = display; survivor.cachedName = body.name.Replace("Body", "");
            SurvivorCatalog.survivorDefs.Add(survivor);
            return survivor;
        }

        /// <summary>Huntress: HuntressMesh on 69 bones (with head), BowMesh and HuntressScarfMesh, inline default skin.</summary>
        static void AddHuntress()
        {
            var body = Body("HuntressBody", "mdlHuntress", out var model);
            var names = new List<string> { "ROOT", "base", "pelvis", "stomach", "chest", "neck", "head" };
            var parents = new List<int> { -1, 0, 1, 2, 3, 4, 5 };
            var offsets = new List<Vector3> { Vector3.zero, new Vector3(0, 1, 0), new Vector3(0, 0.1f, 0), new Vector3(0, 0.15f, 0), new Vector3(0, 0.2f, 0), new Vector3(0, 0.25f, 0), new Vector3(0, 0.1f, 0) };
            for (int i = names.Count; i < 69; i++) { names.Add("hb" + i); parents.Add(i % 2 == 0 ? 4 : 2); offsets.Add(new Vector3((i % 4 - 1.5f) * 0.1f, 0, 0.02f * (i % 5))); }
            var bones = Bones(model.transform, names.ToArray(), parents.ToArray(), offsets.ToArray());
            Skinned(model.transform, "HuntressMesh", bones, bones[1]);
            Skinned(model.transform, "BowMesh", new[] { bones[4] }, bones[4]);
            Skinned(model.transform, "HuntressScarfMesh", new[] { bones[5] }, bones[5]);
            model.GetComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "Head", transform = bones[6] } };
            DefaultSkin(model, "skinHuntressDefault", false);
            Survivor(body, model, "HuntressDisplay", "mdlHuntress (1)");
        }
    }
}
