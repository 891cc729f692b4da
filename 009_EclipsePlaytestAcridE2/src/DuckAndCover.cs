/*
 * Adds an extra skin to the CrocoBody model at startup, built from a mesh, a motion bank and an
 * albedo image whose file names and SHA-256 hashes come from a JSON manifest beside the plugin.
 * Awake makes SkinCatalog initialisation depend on this type, so InitializeSkin runs after
 * BodyCatalog and SurvivorCatalog and steps through Register, logging any exception instead of
 * letting it escape. Register validates the assets, resolves the first native skin's parameters,
 * mesh and material, prepares the body and display model templates, and appends a new SkinDef to
 * both skin controllers. SyncDisplaySkins later re-prepares the display model and re-copies the
 * skin list, but only once registered is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using EclipseSkinRuntimeFix;
using Eclipse.AdvancedSkins;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EclipsePlaytestAcridE2
{
    /// <summary>
    /// Both dependencies are hard; LanguageAPI supplies the skin's display name token in Register.
    /// </summary>
    [BepInPlugin(Guid, "Acrid - Duck and Cover (Playtest)", Version)]
    [BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class DuckAndCover : BaseUnityPlugin
    {
        public const string Guid = "eclipseplaytest.acrid.e2";
        public const string Version = "0.1.3";
        /// <summary>
        /// Must equal manifest.skinId and the motion bank's SkinId, and is also the SkinDef name
        /// Register uses to detect that the skin is already present.
        /// </summary>
        public const string SkinId = "EclipsePlaytestAcridE2DuckAndCover";
        /// <summary>
        /// Static because the SystemInitializer method is static; set in Awake and cleared in
        /// OnDestroy only while it still points at this plugin.
        /// </summary>
        static DuckAndCover instance;
        /// <summary>
        /// Holds the handle of each Addressables load that Register starts, for the life of the
        /// plugin.
        /// </summary>
        readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();

        [Serializable] public sealed class AssetFile { public string file, sha256; }
        /// <summary>
        /// JsonUtility fills these public fields; nativeBoneNames must hold exactly 94 names,
        /// compared slot by slot with the CrocoMesh bones.
        /// </summary>
        [Serializable] public sealed class AssetManifest { public int schema; public string skinId, revision; public AssetFile mesh, motion, albedo; public string[] nativeBoneNames; }

        string folder;
        /// <summary>
        /// Real-time seconds, set 45 seconds after InitializeSkin starts and checked only while
        /// waiting on Addressables loads.
        /// </summary>
        float deadline;
        /// <summary>
        /// Becomes true only on the last step of a successful Register, so an early exit or
        /// exception leaves SyncDisplaySkins inert.
        /// </summary>
        bool registered;
        GameObject modelPrefab, displayModelPrefab;
        Mesh nativeMesh;
        Material nativeMaterial;
        AssetManifest manifest;
        /// <summary>
        /// Returned by AdvancedSkinApplications.Register and disposed in OnDestroy.
        /// </summary>
        IDisposable registration;

        void Awake()
        {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // Makes SkinCatalog's initialisation wait for this type's SystemInitializer, so the
            // new SkinDef is already on the controller when the catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(DuckAndCover));
            // Both events re-run SyncDisplaySkins, which returns at once until registration has
            // finished.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Needs the body and survivor catalogs because Register looks up CrocoBody and its
        /// survivor display prefab.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
        static IEnumerator InitializeSkin()
        {
            // No instance means Awake never ran, so there is nothing to register.
            if (!instance) yield break;
            instance.deadline = Time.realtimeSinceStartup + 45f;
            var startup = instance.Register();
            // The finally disposes the Register enumerator even when a step throws or the loop
            // ends early.
            try
            {
                // MoveNext is called by hand because C# forbids yield return inside a try that has
                // a catch; an exception from any Register step is logged and ends this coroutine
                // instead of breaking the initializer chain.
                while (true)
                {
                    bool moved;
                    try { moved = startup.MoveNext(); }
                    catch (Exception exception)
                    {
                        instance.Logger.LogError("ACRID_E2_REGISTRATION_FAILED " + exception);
                        break;
                    }
                    if (!moved) break;
                    yield return startup.Current;
                }
            }
            finally
            {
                (startup as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// The TimeoutException surfaces through startup.MoveNext and is logged by InitializeSkin.
        /// </summary>
        void CheckDeadline()
        {
            if (Time.realtimeSinceStartup > deadline)
                throw new TimeoutException("Duck asset loading timed out; other startup work continues.");
        }

        /// <summary>
        /// Accepts only a bare file name (no directory part, no "..") with a 64-character hash,
        /// refuses files over 64 MiB (67,108,864 bytes), and compares the hash as lowercase hex.
        /// </summary>
        byte[] ReadAsset(AssetFile entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) ||
                Path.GetFileName(entry.file) != entry.file || entry.file.Contains("..") ||
                entry.sha256 == null || entry.sha256.Length != 64)
                throw new InvalidDataException("Invalid duck asset manifest entry");
            var path = Path.Combine(folder, entry.file);
            // A missing file throws here from FileInfo.Length, before any bytes are read.
            if (new FileInfo(path).Length > 64 * 1024 * 1024)
                throw new InvalidDataException("Duck asset too large");
            var bytes = File.ReadAllBytes(path);
            // BitConverter gives "AB-CD-…"; removing dashes and lowering gives "abcd…", so the
            // manifest hash must be lowercase to match.
            using (var sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != entry.sha256)
                    throw new InvalidDataException("Duck asset hash mismatch: " + entry.file);
            return bytes;
        }

        /// <summary>
        /// Reuses an existing native snapshot when there is one; otherwise checks the skeleton
        /// against the manifest and captures nativeMesh and nativeMaterial, so Register must
        /// resolve both before calling this.
        /// </summary>
        void PrepareTemplate(GameObject model)
        {
            var prepared = model.GetComponent<AdvancedSkinModel>();
            if (prepared && prepared.HasNativeSnapshot)
            {
                prepared.Prepare();
                return;
            }
            // Single throws unless exactly one renderer is named CrocoMesh.
            var mesh = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, null)
                .Single(r => r.name == "CrocoMesh");
            var animator = model.GetComponent<Animator>();
            if (!animator || mesh.bones.Length != manifest.nativeBoneNames.Length)
                throw new InvalidOperationException("Duck requires the original Croco skeleton");
            for (var i = 0; i < mesh.bones.Length; i++)
                if (!mesh.bones[i] || mesh.bones[i].name != manifest.nativeBoneNames[i])
                    throw new InvalidOperationException("Native bone slot mismatch " + i);
            var component = model.GetComponent<AdvancedSkinModel>();
            if (!component) component = model.AddComponent<AdvancedSkinModel>();
            component.CaptureNativeTemplate(mesh, animator, nativeMesh, new[] { nativeMaterial });
            component.Prepare();
        }

        /// <summary>
        /// ReferenceFoot is -1 when the bank has no FootL bone; contact cues come from the walk
        /// clip, and Validate checks the finished calibration against the bank.
        /// </summary>
        static GaitCalibration DuckGait(MotionBank bank)
        {
            var gait = new GaitCalibration
            {
                ReferenceFoot = Array.FindIndex(bank.Bones, b => b.Name == "FootL"),
                ContactCues = bank.Find("walk").Cues
            };
            // Travel vectors and cycle rates are keyed by clip name, with the same six keys in
            // both dictionaries; Add throws on a duplicate key.
            gait.TravelPerCycle.Add("walk", new V3(0f, -3.16666675f, 0f));
            gait.TravelPerCycle.Add("run", new V3(0f, -5.33333349f, 0f));
            gait.TravelPerCycle.Add("sprint", new V3(0f, -6.33333349f, 0f));
            gait.TravelPerCycle.Add("backpedal", new V3(0f, 2.33333325f, 0f));
            gait.TravelPerCycle.Add("strafe_left", new V3(-2.33333325f, 0f, 0f));
            gait.TravelPerCycle.Add("strafe_right", new V3(2.33333325f, 0f, 0f));
            gait.MaximumCyclesPerSecond = 1.8;
            gait.Acceleration = 5.0;
            gait.CyclesPerWorldMetre.Add("walk", 0.135714281f);
            gait.CyclesPerWorldMetre.Add("run", 0.192857146f);
            gait.CyclesPerWorldMetre.Add("sprint", 0.147058830f);
            gait.CyclesPerWorldMetre.Add("backpedal", 0.128571421f);
            gait.CyclesPerWorldMetre.Add("strafe_left", 0.128571421f);
            gait.CyclesPerWorldMetre.Add("strafe_right", 0.128571421f);
            gait.Validate(bank);
            return gait;
        }

        /// <summary>
        /// Each throw below stops registration and is logged by InitializeSkin; yields happen only
        /// while waiting on Addressables loads.
        /// </summary>
        IEnumerator Register()
        {
            // A missing manifest file throws before any validation.
            manifest = JsonUtility.FromJson<AssetManifest>(
                File.ReadAllText(Path.Combine(folder, "duck-assets.json")));
            // The 94-name count matches the bindpose count required of the native mesh further
            // down.
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId ||
                string.IsNullOrWhiteSpace(manifest.revision) || manifest.nativeBoneNames == null ||
                manifest.nativeBoneNames.Length != 94)
                throw new InvalidDataException("Invalid duck asset identity");
            MotionBank motion;
            using (var stream = new MemoryStream(ReadAsset(manifest.motion), false))
                motion = MotionBank.Read(stream);
            if (motion.SkinId != SkinId) throw new InvalidDataException("Motion identity mismatch");
            // The returned clip is discarded; only the lookup of "idle", later named as
            // FallbackClip, is exercised.
            motion.Find("idle");
            CrocoStateMotionSource.ValidateBank(motion);
            var gait = DuckGait(motion);
            Mesh mesh;
            // The mesh is read against the motion bank, so the bank has to be loaded first.
            using (var stream = new MemoryStream(ReadAsset(manifest.mesh), false))
                mesh = SkinMesh.Read(stream, motion);

            // The 2x2 size is only a starting point; LoadImage resizes the texture to the decoded
            // image, keeping mipmaps and sRGB sampling.
            var albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
            {
                name = "DuckAndCoverAlbedo",
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            if (!ImageConversion.LoadImage(albedo, ReadAsset(manifest.albedo), false))
                throw new InvalidDataException("Invalid duck albedo");

            var body = BodyCatalog.FindBodyPrefab("CrocoBody");
            if (!body || !body.GetComponent<ModelLocator>())
                throw new InvalidOperationException("Croco body unavailable");
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var skinController = modelPrefab.GetComponent<ModelSkinController>();
            if (!skinController || skinController.skins == null || skinController.skins.Length == 0)
                throw new InvalidOperationException("Native Croco skins unavailable");
            // If a skin with this name already exists, registration ends quietly and registered
            // stays false.
            if (skinController.skins.Any(s => s && s.name == SkinId)) yield break;
            // The first skin is the native one whose parameters, mesh and material the fallback
            // template and the copied skin are built from.
            var native = skinController.skins[0];
            var nativeParams = native.skinDefParams;
            // Parameters held only by address are loaded asynchronously, checking the deadline
            // each frame.
            if (!nativeParams && native.skinDefParamsAddress != null && native.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<SkinDefParams>(native.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(load);
                while (!load.IsDone) { CheckDeadline(); yield return null; }
                nativeParams = load.Result;
            }
            if (!nativeParams) throw new InvalidOperationException("Native skin parameters unavailable");
            var skinned = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, nativeParams);
            var target = skinned.Single(r => r.name == "CrocoMesh");
            // The native mesh is resolved in order: the replacement's direct mesh, then its
            // Addressables key, then the renderer's shared mesh.
            var replacement = nativeParams.meshReplacements.FirstOrDefault(r => r.renderer == target);
            nativeMesh = replacement.mesh;
            if (!nativeMesh && replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                retainedAssets.Add(load);
                while (!load.IsDone) { CheckDeadline(); yield return null; }
                nativeMesh = load.Result;
            }
            if (!nativeMesh) nativeMesh = target.sharedMesh;
            // The fallback mesh must carry 94 bindposes, one per native bone name.
            if (!nativeMesh || nativeMesh.bindposes.Length != 94)
                throw new InvalidOperationException("Native fallback mesh invalid");
            // First throws when no renderer info targets CrocoMesh.
            var nativeRenderer = nativeParams.rendererInfos.First(r => r.renderer == target);
            nativeMaterial = nativeRenderer.defaultMaterial;
            if (!nativeMaterial && nativeRenderer.defaultMaterialAddress != null && nativeRenderer.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                var load = Addressables.LoadAssetAsync<Material>(nativeRenderer.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(load);
                while (!load.IsDone) { CheckDeadline(); yield return null; }
                nativeMaterial = load.Result;
            }
            if (!nativeMaterial || !nativeMaterial.shader)
                throw new InvalidOperationException("Native fallback material invalid");
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
            if (!survivor || !survivor.displayPrefab) throw new InvalidOperationException("Croco display unavailable");
            // The display model is the GameObject holding the CharacterModel under the survivor's
            // display prefab.
            var displayModelLocator = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!displayModelLocator)
                throw new InvalidOperationException("Croco display model unavailable");
            displayModelPrefab = displayModelLocator.gameObject;
            // Both templates are prepared only now that nativeMesh and nativeMaterial are set.
            PrepareTemplate(modelPrefab);
            PrepareTemplate(displayModelPrefab);
            var displaySkinController = displayModelLocator.GetComponent<ModelSkinController>()
                ?? displayModelLocator.gameObject.AddComponent<ModelSkinController>();

            // Copies the native material to keep its shader, then swaps in the albedo and switches
            // off normal mapping, emission, flowmap, forced specular and limb removal.
            var material = new Material(nativeMaterial)
            {
                name = "matEclipseAcridE2Duck"
            };
            material.SetTexture("_MainTex", albedo);
            material.SetColor("_Color", Color.white);
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_Smoothness", 0.16f);
            material.SetFloat("_SpecularStrength", 0.15f);
            material.SetFloat("_SpecularExponent", 8f);
            material.SetFloat("_EmPower", 0f);
            material.SetTexture("_EmTex", Texture2D.blackTexture);
            material.DisableKeyword("FLOWMAP");
            material.SetFloat("_FlowmapOn", 0f);
            material.SetFloat("_FlowEmissionStrength", 0f);
            material.DisableKeyword("FORCE_SPEC");
            material.SetFloat("_ForceSpecOn", 0f);
            material.DisableKeyword("LIMBREMOVAL");
            material.SetFloat("_LimbRemovalOn", 0f);
            // Registers the custom mesh and motion with factories that build effects, motion
            // source and gait timing per renderer, using the calibration from DuckGait.
            AdvancedSkinRegistry.Register(new AdvancedSkinDefinition
            {
                Mesh = mesh,
                Motion = motion,
                FallbackClip = "idle",
                AirTransitionSeconds = 0.16f,
                CreateEffects = renderer => new CrocoLeapCosmetics(renderer),
                CreateMotionSource = (animator, bank) => new CrocoModelMotionSource(animator, bank, true),
                CreateMotionTiming = (renderer, bank) => new CrocoModelGaitTiming(renderer, bank, gait)
            });

            // A mesh with no vertices replaces CrocoSpineMesh, so that renderer draws nothing
            // under this skin.
            var empty = new Mesh { name = "EclipseAcridE2EmptySpines" };
            empty.vertices = Array.Empty<Vector3>();
            empty.triangles = Array.Empty<int>();

            nativeRenderer.defaultMaterial = material;
            // Empty addresses leave only the direct material and mesh references set on the new
            // parameters.
            nativeRenderer.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var nativeParamsForCopy = ScriptableObject.CreateInstance<SkinDefParams>();
            nativeParamsForCopy.rendererInfos = new[] { nativeRenderer };
            nativeParamsForCopy.meshReplacements = new[]
            {
                new SkinDefParams.MeshReplacement {
                    renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("")
                },
                new SkinDefParams.MeshReplacement {
                    renderer = skinned.Single(r => r.name == "CrocoSpineMesh"), mesh = empty,
                    meshAddress = new AssetReferenceT<Mesh>("")
                }
            };
            // The skin builds on the native skin through baseSkins, has no unlockable, and reuses
            // the native icon.
            var duck = ScriptableObject.CreateInstance<SkinDef>();
            duck.name = SkinId;
            duck.nameToken = "ECLIPSE_PLAYTEST_ACRID_E2_DUCK_AND_COVER";
            LanguageAPI.Add(duck.nameToken, "Duck and Cover (Playtest)");
            duck.unlockableDef = null;
            duck.rootObject = modelPrefab;
            duck.baseSkins = new[] { native };
            duck.skinDefParams = nativeParamsForCopy;
            duck.icon = native.icon;
            registration = AdvancedSkinApplications.Register(duck, mesh);

            // The skin is appended last; the display controller gets a separate array holding the
            // same SkinDefs, so both list skins in the same order.
            var skins = skinController.skins.Concat(new[] { duck }).ToArray();
            skinController.skins = skins;
            displaySkinController.skins = (SkinDef[])skins.Clone();
            // Set only after both controllers hold the new skin.
            registered = true;
            Logger.LogInfo("ACRID_E2_REGISTERED revision=" + manifest.revision +
                " customBones=" + motion.Bones.Length +
                " unlocked=true audio=not_integrated items=uncalibrated");
        }

        /// <summary>
        /// Re-prepares the display template, which takes the snapshot fast path once captured, and
        /// re-copies the body controller's current skin list; errors are logged and not thrown.
        /// </summary>
        void SyncDisplaySkins()
        {
            if (!registered) return;
            try
            {
                if (!displayModelPrefab) throw new InvalidOperationException("Prepared duck display was destroyed");
                PrepareTemplate(displayModelPrefab);
                var displaySkinController = displayModelPrefab.GetComponent<ModelSkinController>();
                if (!displaySkinController)
                    throw new InvalidOperationException("Prepared duck display controller was removed");
                displaySkinController.skins =
                    (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            }
            catch (Exception exception)
            {
                Logger.LogError("ACRID_E2_DISPLAY_FAILED " + exception);
            }
        }

        /// <summary>
        /// Unhooks both events before disposing the registration, so a later event cannot reach a
        /// destroyed plugin.
        /// </summary>
        void OnDestroy()
        {
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            registration?.Dispose();
            // Cleared only if no other instance has replaced this one.
            if (instance == this) instance = null;
        }
    }
}
