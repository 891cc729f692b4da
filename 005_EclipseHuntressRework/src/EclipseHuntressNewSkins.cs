/*
 * Adds seven extra Huntress skins at startup and mirrors them onto the character-select display
 * model. Each skin is built from a mesh file and PNG textures in a per-design folder beside the
 * plugin. Awake records that folder and injects this type as a dependency of SkinCatalog's
 * initializer, and the BodyCatalog-dependent static initializer then steps RegisterAsync one frame
 * at a time. RegisterAsync finds Huntress's main skinned renderer and loads any missing base
 * parameters, mesh, material and shader through Addressables under one 45-second deadline. It then
 * builds a mesh, material, icon and SkinDef per design and appends them to the body's
 * ModelSkinController. Once the registered flag is set, SyncDisplaySkins copies the body's skin
 * list onto the display prefab whenever the game finishes loading or the main menu initializes.
 */
using BepInEx;
using BepInEx.Logging;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using EclipseSkinRuntimeFix;

namespace EclipseHuntressRework
{
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, "Eclipse Huntress New Skins", Version)]
    public sealed class EclipseHuntressNewSkins : BaseUnityPlugin
    {
        public const string Guid = "eclipse.huntress.rework20261025";
        public const string Version = "0.1.2";
        /// <summary>
        /// The slug names the design's folder under "skins" and the created mesh, material and
        /// SkinDef, and it forms the language token. The four colors fill the four triangles of the
        /// generated icon.
        /// </summary>
        static readonly Design[] Designs =
        {
            new Design("hare-trigger", "Huntress - Hare Trigger", new[]{new Color32(132,82,48,255),new Color32(230,205,163,255),new Color32(188,80,42,255),new Color32(57,40,27,255)}),
            new Design("pink-slip", "Huntress - Pink Slip", new[]{new Color32(244,107,128,255),new Color32(255,158,161,255),new Color32(240,105,71,255),new Color32(63,42,49,255)}),
            new Design("wallflower", "Huntress - Wallflower", new[]{new Color32(244,146,54,255),new Color32(37,181,174,255),new Color32(239,211,171,255),new Color32(63,46,32,255)}),
            new Design("shell-shock", "Huntress - Shell Shock", new[]{new Color32(244,113,85,255),new Color32(255,166,124,255),new Color32(245,213,177,255),new Color32(123,46,37,255)}),
            new Design("hot-pursuit", "Huntress - Hot Pursuit", new[]{new Color32(239,47,24,255),new Color32(249,70,35,255),new Color32(107,154,26,255),new Color32(106,28,41,255)}),
            new Design("loose-ends", "Huntress - Loose Ends", new[]{new Color32(157,46,67,255),new Color32(199,67,87,255),new Color32(238,220,186,255),new Color32(81,21,37,255)}),
            new Design("dawnstrider", "Huntress - Dawnstrider", new[]{new Color32(234,227,205,255),new Color32(222,79,70,255),new Color32(13,135,144,255),new Color32(19,213,239,255)})
        };
        sealed class Design
        {
            public string Slug;
            public string Name;
            public Color32[] Colors;
            public Design(string slug, string name, Color32[] colors)
            { Slug=slug; Name=name; Colors=colors; }
        }
        /// <summary>
        /// Set in Awake so the static initializer can reach the plugin's fields and logger. If it
        /// is still null when the initializer runs, registration is skipped.
        /// </summary>
        static EclipseHuntressNewSkins instance;
        /// <summary>
        /// Holds every Addressables handle started during registration for as long as the plugin
        /// lives.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        /// <summary>
        /// Absolute Time.realtimeSinceStartup value checked before each pending asset load.
        /// </summary>
        float registrationDeadline;
        string folder;
        /// <summary>
        /// These hold the most recently built design's objects, because each pass of the design
        /// loop overwrites them.
        /// </summary>
        SkinDef skin;
        Mesh mesh;
        Material material;
        GameObject modelPrefab;
        int rendererIndex;
        /// <summary>
        /// Stays false until the skins have been appended to the body controller. SyncDisplaySkins
        /// does nothing until then.
        /// </summary>
        bool registered;

        void Awake()
        {
            folder = Path.GetDirectoryName(Info.Location);
            instance = this;
            // Registering this type as a dependency of SkinCatalog's initializer puts
            // InitializeSkin in SkinCatalog's initialization order.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(EclipseHuntressNewSkins));
            // Both events route to the same sync, so whichever fires after registration fills the
            // display controller. A second call rebuilds the list from the body skins, so
            // repeating it adds no duplicates.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }
        void OnDestroy()
        {
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            if (instance == this) instance = null;
        }

        [SystemInitializer(typeof(BodyCatalog))]
        static IEnumerator InitializeSkin()
        {
            if (!instance) yield break;
            // The 45 seconds are counted from when registration starts, and every Addressables
            // wait checks against this single budget.
            instance.registrationDeadline = Time.realtimeSinceStartup + 45f;
            var routine = instance.RegisterAsync();
            while (true)
            {
                bool advanced;
                // MoveNext is called inside try, because a yield return cannot appear inside a try
                // with a catch. Any exception from RegisterAsync, including the TimeoutException
                // from CheckLoadDeadline or a First() with no match, ends the loop here and is
                // logged instead of reaching the initializer.
                try { advanced = routine.MoveNext(); }
                catch (Exception exception)
                {
                    instance.Logger.LogError("ECLIPSE_HUNTRESS_REWORK_REGISTRATION_FAILED: " + exception);
                    break;
                }
                if (!advanced) break;
                // Yields one frame for each step RegisterAsync takes, so the Addressables polling
                // inside it advances across frames.
                yield return null;
            }
            (routine as IDisposable)?.Dispose();
        }

        IEnumerator RegisterAsync()
        {
            Logger.LogInfo("ECLIPSE_HUNTRESS_REWORK_REGISTRATION_BEGIN async loader " + Version);
            var prefab = BodyCatalog.FindBodyPrefab("HuntressBody");
            if (!prefab) throw new InvalidOperationException("HuntressBody is missing.");
            // The model transform's GameObject is the root that the new SkinDefs are applied to.
            modelPrefab = prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            // Returns if the first design's skin is already on the controller, so running
            // registration again cannot append the set twice.
            if (controller.skins.Any(s => s && s.name == "skinEclipseHuntressNewSkins_hare-trigger")) yield break;
            var baseSkin = controller.skins[0];
            var baseParams = baseSkin.skinDefParams;
            // The base skin may hold only an address for its parameters. They are loaded only when
            // the reference is empty and the runtime key is valid.
            if (!baseParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var paramReference = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(paramReference);
                while (!paramReference.IsDone) { CheckLoadDeadline("skin parameters"); yield return null; }
                baseParams = paramReference.Result;
            }
            if (!baseParams) throw new InvalidOperationException("Huntress's base skin parameters are unavailable.");
            var renderers = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, baseParams);
            // The main body renderer is identified by name, by exactly 69 bones and by a bone
            // named "head". ReadMesh requires the same bone count.
            var target = renderers.First(r => r.name == "HuntressMesh" && r.bones.Length == 69 && r.bones.Any(b => b && b.name == "head"));
            HuntressMaterialProbe.Attach(target);
            rendererIndex = Array.IndexOf(renderers, target);
            var reference = target.sharedMesh;
            // The prefab renderer can have no shared mesh. In that case the base skin's mesh
            // replacement is used, and failing that, its addressable mesh is loaded.
            if (!reference)
            {
                var replacement = baseParams.meshReplacements.First(r => r.renderer == target);
                reference = replacement.mesh;
                if (!reference)
                {
                    var meshReference = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                    retainedAssets.Add(meshReference);
                    while (!meshReference.IsDone) { CheckLoadDeadline("reference mesh"); yield return null; }
                    reference = meshReference.Result;
                }
            }
            // The authored mesh borrows these bind poses, so their count must equal the renderer's
            // bone count or the skinning would not line up.
            if (!reference || reference.bindposes.Length != target.bones.Length) throw new InvalidOperationException("The installed Huntress bind pose does not match the renderer.");
            var rendererInfo = baseParams.rendererInfos.First(r => r.renderer == target);
            var materialReference = rendererInfo.defaultMaterial;
            if (!materialReference && rendererInfo.defaultMaterialAddress != null)
            {
                var materialLoad = Addressables.LoadAssetAsync<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(materialLoad);
                while (!materialLoad.IsDone) { CheckLoadDeadline("material"); yield return null; }
                materialReference = materialLoad.Result;
            }
            // The lookup order is the renderer info's material, then its addressed material, then
            // the renderer's own shared material. Only its presence and shader are checked,
            // because the new materials use the separately loaded HGStandard shader.
            if (!materialReference) materialReference = target.sharedMaterial;
            if (!materialReference || !materialReference.shader) throw new InvalidOperationException("Huntress's game shader is unavailable.");
            var shaderHandle = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            retainedAssets.Add(shaderHandle);
            while (!shaderHandle.IsDone) { CheckLoadDeadline("HGStandard shader"); yield return null; }
            if (shaderHandle.Status != AsyncOperationStatus.Succeeded || !shaderHandle.Result) throw new InvalidOperationException("ECLIPSE_HUNTRESS_SHADER_LOAD_FAILED HGStandard");
            var shader = shaderHandle.Result;
            var newSkins = new List<SkinDef>();
            foreach (var design in Designs)
            {
                // Slug "hare-trigger" gives the folder skins/hare-trigger under the plugin
                // directory, which holds model.meshbin, albedo-spec.png, normal.png and
                // emission.png.
                var designRoot = Path.Combine(folder, "skins", design.Slug);
                mesh = ReadMesh(Path.Combine(designRoot, "model.meshbin"), target, reference);
                mesh.name = "EclipseHuntressNewSkins_" + design.Slug;
                material = new Material(shader) { name = "matEclipseHuntressNewSkins_" + design.Slug };
                // These texture paths stay relative because ReadTexture prefixes the plugin folder
                // itself. The normal map is the only texture read as linear.
                material.SetTexture("_MainTex", ReadTexture(Path.Combine("skins", design.Slug, "albedo-spec.png"), false));
                material.SetTexture("_NormalTex", ReadTexture(Path.Combine("skins", design.Slug, "normal.png"), true));
                // The check fails when the shader lacks a _MainTex property or the texture did not
                // bind, so a design without albedo stops registration.
                if (!material.HasProperty("_MainTex") || !material.GetTexture("_MainTex")) throw new InvalidOperationException("ECLIPSE_HUNTRESS_ALBEDO_BINDING_FAILED " + design.Slug);
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
                material.SetColor("_EmColor", Color.white);
                material.SetFloat("_Cull", 2f);
                material.SetFloat("_ZWrite", 1f);
                material.SetFloat("_DitherOn", 1f);
                material.EnableKeyword("DITHER");
                material.SetColor("_Color", Color.white);
                material.SetFloat("_NormalStrength", 0f);
                material.SetFloat("_Smoothness", 0.15f);
                material.SetFloat("_SpecularStrength", 0.2f);
                material.SetFloat("_SpecularExponent", 4f);
                material.SetFloat("_EmPower", 1f);
                material.SetTexture("_EmTex", ReadTexture(Path.Combine("skins", design.Slug, "emission.png"), false));
                material.DisableKeyword("LIMBREMOVAL");
                material.SetFloat("_LimbRemovalOn", 0f);
                Logger.LogInfo("ECLIPSE_HUNTRESS_MATERIAL_READY skin=" + design.Slug + " shader=" + material.shader.name + " albedo=" + material.GetTexture("_MainTex").name);
                var info = rendererInfo;
                info.defaultMaterial = material;
                info.defaultMaterialAddress = new AssetReferenceT<Material>("");
                // Each design gets its own parameters with a single renderer info, for the body
                // renderer only.
                var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
                parameters.rendererInfos = new[] { info };
                var replacements = new List<SkinDefParams.MeshReplacement>
                {
                    new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") }
                };
                // The bow and scarf renderers get replacement meshes with no vertices or
                // triangles, so under these skins those parts draw nothing.
                foreach (var supportRenderer in renderers.Where(r => r.name == "BowMesh" || r.name == "HuntressScarfMesh"))
                {
                    var hiddenMesh = new Mesh { name = "EclipseHuntressNewSkins_hidden_" + supportRenderer.name };
                    hiddenMesh.vertices = new Vector3[0];
                    hiddenMesh.triangles = new int[0];
                    replacements.Add(new SkinDefParams.MeshReplacement { renderer = supportRenderer, mesh = hiddenMesh, meshAddress = new AssetReferenceT<Mesh>("") });
                }
                parameters.meshReplacements = replacements.ToArray();
                skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skinEclipseHuntressNewSkins_" + design.Slug;
                // For example, "hare-trigger" becomes the token
                // ECLIPSE_HUNTRESS_REWORK_HARE_TRIGGER, and LanguageAPI maps it to the display
                // name.
                skin.nameToken = "ECLIPSE_HUNTRESS_REWORK_" + design.Slug.ToUpperInvariant().Replace('-', '_');
                LanguageAPI.Add(skin.nameToken, design.Name);
                skin.icon = CreateIcon(design.Colors);
                // A null unlockable is what the "unlocked=true" log line reports for every new
                // skin.
                skin.unlockableDef = null;
                skin.rootObject = modelPrefab;
                // Listing the default skin as a base skin means that skin is applied before these
                // parameters replace its body material and meshes.
                skin.baseSkins = new[] { baseSkin };
                skin.skinDefParams = parameters;
                newSkins.Add(skin);
                Logger.LogInfo("ECLIPSE_HUNTRESS_REWORK_PREPARED name=" + design.Name + " vertices=" + mesh.vertexCount + " triangles=" + (mesh.triangles.Length / 3) + " unlocked=true");
                // Spreads the per-design mesh, texture and icon work over separate frames.
                yield return null;
            }
            // Appending keeps the indices of the existing skins unchanged. The new skins follow in
            // Designs order.
            controller.skins = controller.skins.Concat(newSkins).ToArray();
            AttachBoundsDriver(target);
            registered = true;
            Logger.LogInfo("ECLIPSE_HUNTRESS_REWORK_REGISTERED count=" + newSkins.Count + " version=" + Version);
        }

        static Sprite CreateIcon(Color32[] colors)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // The two diagonals split the square into four triangles. For example, x=10, y=32
                // has y>x and 32<=53, so it takes colors[1]; x=32, y=60 gives 0; x=60, y=32 gives
                // 2; and x=32, y=5 gives 3. The array therefore needs at least four colors.
                int index = (y > x ? y <= 63 - x ? 1 : 0 : y > 63 - x ? 2 : 3);
                // Pixels within 2 of any edge or of either diagonal are dark gray, which draws a
                // frame and an X between the four color triangles.
                pixels[y * 64 + x] = x < 2 || x > 61 || y < 2 || y > 61 || Math.Abs(y - x) < 2 || Math.Abs(y - (63 - x)) < 2 ? new Color32(48,48,48,255) : colors[index];
            }
            // Passing true makes the texture non-readable after upload, which frees the CPU copy
            // of the pixels.
            texture.SetPixels32(pixels); texture.Apply(false,true);
            return Sprite.Create(texture, new Rect(0,0,64,64), new Vector2(.5f,.5f));
        }
        void CheckLoadDeadline(string asset)
        {
            // Throwing here escapes through MoveNext into InitializeSkin's catch, which logs the
            // message and abandons registration.
            if (Time.realtimeSinceStartup > registrationDeadline) throw new TimeoutException("Stopped loading " + asset + "; continuing startup without the skin.");
        }
        void SyncDisplaySkins()
        {
            if (!registered)
            {
                return;
            }
            // Huntress is found by the name of her survivor's body prefab. A missing survivor,
            // display prefab or CharacterModel leaves the display unchanged.
            var huntress = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s && s.bodyPrefab && s.bodyPrefab.name == "HuntressBody");
            if (!huntress || !huntress.displayPrefab)
            {
                return;
            }
            var display = huntress.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!display)
            {
                return;
            }
            HuntressMaterialProbe.Attach(NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(display, true).FirstOrDefault(r => r.name == "HuntressMesh"));
            // The display gets a ModelSkinController if it has none, so it can present the body's
            // skin list.
            var controller = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();
            var bodySkins = modelPrefab.GetComponent<ModelSkinController>().skins;
            // Display skins are kept only if no body skin matches them by reference or by name.
            // They go after the body skins, so display indices match body skin indices.
            var added = (controller.skins ?? Array.Empty<SkinDef>())
                .Where(s => s && !bodySkins.Any(bodySkin => bodySkin == s || (bodySkin && bodySkin.name == s.name)))
                .ToArray();
            controller.skins = bodySkins.Concat(added).ToArray();
            var target = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(display, true).FirstOrDefault(r => r.name == "HuntressMesh");
            if (target) AttachBoundsDriver(target);
            Logger.LogInfo("ECLIPSE_HUNTRESS_REWORK_DISPLAY_READY skins=" + controller.skins.Length);
        }

        static void AttachBoundsDriver(SkinnedMeshRenderer target)
        {
            // Checking first keeps at most one bounds component per renderer, since both the body
            // prefab and each display sync call this.
            if (!target.GetComponent<NewHuntressSkinBounds>())
            {
                target.gameObject.AddComponent<NewHuntressSkinBounds>();
            }
        }

        Texture2D ReadTexture(string name, bool linear)
        {
            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // decoded PNG. Mipmaps are enabled, and linear is requested only for normal maps.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4, filterMode = FilterMode.Trilinear };
            // A PNG that fails to decode stops registration with InvalidDataException. A missing
            // file throws from ReadAllBytes.
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name)), false)) throw new InvalidDataException("Cannot decode " + name);
            return texture;
        }

        Mesh ReadMesh(string path, SkinnedMeshRenderer renderer, Mesh reference)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // The layout is a 4-character signature, then vertex, index and bone counts as
                // int32. Next come length-prefixed UTF-8 bone names, then 64 bytes per vertex,
                // then one int32 per index.
                if (new string(reader.ReadChars(4)) != "HEP1") throw new InvalidDataException("Invalid mesh signature.");
                int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(), boneCount = reader.ReadInt32();
                // The counts must be at least one triangle's worth, stay within the size caps,
                // give whole triangles and name exactly 69 bones.
                if (vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 1200000 || indexCount % 3 != 0 || boneCount != 69)
                    throw new InvalidDataException("Invalid mesh dimensions.");
                var boneMap = new int[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Invalid bone name.");
                    string name = Encoding.UTF8.GetString(reader.ReadBytes(length));
                    // Bone indices in the file refer to its own bone order. They are remapped by
                    // name, so a file bone 0 named "head" that sits at renderer bones[12] gives
                    // boneMap[0]=12. If names repeat, the first match wins.
                    boneMap[i] = Array.FindIndex(renderer.bones, t => t && t.name == name);
                    if (boneMap[i] < 0) throw new InvalidDataException("Missing reference bone: " + name);
                }
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uv = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    // Each vertex stores four file bone indices, and each one is range-checked
                    // before it is translated through boneMap.
                    var bones = new int[4]; for (int j = 0; j < 4; j++) { int source = reader.ReadInt32(); if (source < 0 || source >= boneCount) throw new InvalidDataException("Bone out of range."); bones[j] = boneMap[source]; }
                    var weightValues = new float[4]; for (int j = 0; j < 4; j++) weightValues[j] = reader.ReadSingle();
                    // Weights must be finite, non-negative and sum to 1 within 0.002. For example,
                    // 0.5, 0.3, 0.2, 0 passes, but 0.5, 0.3, 0.19, 0 sums to 0.99 and is rejected.
                    if (weightValues.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0) || Math.Abs(weightValues.Sum() - 1f) > .002f) throw new InvalidDataException("Invalid skin weight.");
                    if (!Finite(vertices[i]) || !Finite(normals[i])) throw new InvalidDataException("Non-finite vertex.");
                    weights[i] = new BoneWeight { boneIndex0 = bones[0], boneIndex1 = bones[1], boneIndex2 = bones[2], boneIndex3 = bones[3], weight0 = weightValues[0], weight1 = weightValues[1], weight2 = weightValues[2], weight3 = weightValues[3] };
                }
                var triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Triangle out of range."); }
                // The stream must end exactly after the last index, so a count that disagrees with
                // the file length is caught.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing mesh data.");
                // 16-bit indices can address only 65536 vertices, so 32-bit indices are used above
                // 65535. The bind poses are taken from the reference mesh, whose count was checked
                // against the renderer's bones.
                var result = new Mesh { name = "EclipseHuntressAuthoredMesh", indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                    vertices = vertices, normals = normals, uv = uv, boneWeights = weights, bindposes = reference.bindposes, triangles = triangles };
                // Bounds and tangents are derived only after all vertex data and triangles have
                // been assigned.
                result.RecalculateBounds(); result.RecalculateTangents(); return result;
            }
        }
        /// <summary>
        /// Adding the components lets one test cover all three, because a NaN or infinite component
        /// makes the sum NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x+v.y+v.z) && !float.IsInfinity(v.x+v.y+v.z); }
    }
}
