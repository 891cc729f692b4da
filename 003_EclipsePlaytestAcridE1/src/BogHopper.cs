/*
 * Adds a playtest skin to the CrocoBody character during RoR2 catalog startup and keeps the
 * character-select display model in step with it. Awake records the plugin folder and makes
 * SkinCatalog initialization depend on this type, so InitializeSkin runs after BodyCatalog and
 * SurvivorCatalog and steps the Register coroutine, logging and abandoning registration on any
 * exception. Register reads a JSON manifest and hash-checked asset files, resolves the native
 * mesh, material and skin parameters, prepares the body and display model templates, then appends
 * a new SkinDef to both skin controllers. After that succeeds, application load and main-menu
 * events re-sync the display skins, and OnDestroy unhooks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Eclipse.AdvancedSkins;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EclipsePlaytestAcridE1 {
    [BepInEx.BepInPlugin(Guid, "Acrid - Bog Hopper (Playtest)", Version)]
    [BepInEx.BepInDependency("com.bepis.r2api", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInDependency("com.bepis.r2api.language", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    public sealed class BogHopper : BepInEx.BaseUnityPlugin {
        public const string Guid = "eclipseplaytest.acrid.e1", Version = "0.2.3";
        public const string SkinId = "EclipsePlaytestAcridE1BogHopper";
        /// <summary>
        /// Static so the static initializer can reach the plugin; OnDestroy clears it only when it
        /// still points at this instance.
        /// </summary>
        static BogHopper instance;
        string folder;
        /// <summary>
        /// Absolute realtimeSinceStartup value, set to start plus 45 seconds in InitializeSkin and
        /// checked only while polling Addressables loads.
        /// </summary>
        float deadline;
        /// <summary>
        /// Set only at the very end of a successful Register, so SyncDisplaySkins does nothing
        /// before that or after any failure.
        /// </summary>
        bool registered;
        GameObject modelPrefab, displayModelPrefab;
        Mesh nativeMesh;
        Material nativeMaterial;
        AssetManifest manifest;
        IDisposable registration;
        /// <summary>
        /// Handles from Addressables loads of native assets; they are added here and kept
        /// referenced for the plugin's lifetime.
        /// </summary>
        readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle> retainedAssets = new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>();

        void Awake() {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // Makes SkinCatalog's initialization wait for this type's SystemInitializer, so the
            // new SkinDef exists before skins are cataloged.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(BogHopper));
            // Both hooks call the same sync; before registration finishes it returns immediately.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Runs after these two catalogs because Register needs FindBodyPrefab and
        /// FindSurvivorDefFromBody to return populated entries.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
        static System.Collections.IEnumerator InitializeSkin() {
            // Without a live plugin instance there is no folder or logger, so initialization is
            // skipped.
            if (!instance) yield break;
            instance.deadline = Time.realtimeSinceStartup + 45f;
            // C# forbids yield inside a try that has a catch, so MoveNext runs in an inner try and
            // the value is yielded outside it; any exception from Register is logged and ends the
            // sequence instead of reaching the catalog initializer.
            var registration = instance.Register();
            try {
                while (true) {
                    bool next;
                    try { next = registration.MoveNext(); }
                    catch (Exception exception) {
                        instance.Logger.LogError("ACRID_E1_REGISTRATION_FAILED " + exception);
                        yield break;
                    }
                    if (!next) yield break;
                    // Forwards each wait step (null frames while Addressables loads) to the
                    // caller.
                    yield return registration.Current;
                }
            } finally {
                (registration as IDisposable)?.Dispose();
            }
        }

        void CheckDeadline() {
            // Thrown from inside Register's polling loops and caught by InitializeSkin's catch,
            // which logs it as a registration failure.
            if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Frog asset loading timed out; other startup work continues.");
        }

        byte[] ReadAsset(AssetFile entry) {
            // Accepts only a bare file name with no ".." and a 64-character hash string, so every
            // read stays inside the plugin folder.
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) || Path.GetFileName(entry.file) != entry.file || entry.file.Contains("..") || entry.sha256 == null || entry.sha256.Length != 64)
                throw new InvalidDataException("Invalid frog asset manifest entry");
            var path = Path.Combine(folder, entry.file);
            // The size cap of 64 MiB is checked before reading; FileInfo.Length throws
            // FileNotFoundException if the file is missing.
            if (new FileInfo(path).Length > 64 * 1024 * 1024) throw new InvalidDataException("Frog asset too large");
            var bytes = File.ReadAllBytes(path);
            using (var sha = SHA256.Create()) {
                // BitConverter yields "AB-CD-..." which becomes "abcd..."; the manifest hash must
                // therefore be lowercase hex, since uppercase hex would fail the comparison.
                var actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (actual != entry.sha256) throw new InvalidDataException("Frog asset hash mismatch: " + entry.file);
            }
            return bytes;
        }

        /// <summary>
        /// If the model already carries an AdvancedSkinModel with a native snapshot, it is only
        /// re-prepared, which keeps repeat calls from SyncDisplaySkins cheap. Otherwise the single
        /// CrocoMesh renderer must have exactly the manifest's bones, name for name in slot order,
        /// before the template is captured. It reads nativeMesh, nativeMaterial and manifest, so it
        /// must run after Register has set them.
        /// </summary>
        void PrepareTemplate(GameObject model) {
            var native = model.GetComponent<AdvancedSkinModel>();
            if (native && native.HasNativeSnapshot) { native.Prepare(); return; }
            // Single throws unless exactly one renderer is named CrocoMesh.
            var target = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, null).Single(r => r.name == "CrocoMesh");
            var animator = model.GetComponent<Animator>();
            if (!animator || target.bones.Length != manifest.nativeBoneNames.Length) throw new InvalidOperationException("Frog requires the original Croco skeleton");
            for (int i = 0; i < target.bones.Length; i++) if (!target.bones[i] || target.bones[i].name != manifest.nativeBoneNames[i]) throw new InvalidOperationException("Native bone slot mismatch " + i);
            // Reuses a component found earlier that lacked a snapshot, rather than adding a second
            // one.
            var component = model.GetComponent<AdvancedSkinModel>();
            if (!component) component = model.AddComponent<AdvancedSkinModel>();
            component.CaptureNativeTemplate(target, animator, nativeMesh, new[] { nativeMaterial });
            component.Prepare();
        }


        static GaitCalibration FrogGait(MotionBank bank) {
            // ReferenceFoot is -1 if no bone is named ForeFootL, because FindIndex returns -1 on
            // no match.
            var calibration = new GaitCalibration { ReferenceFoot = Array.FindIndex(bank.Bones, b => b.Name == "ForeFootL"), ContactCues = bank.Find("walk").Cues };
            foreach (var clip in new[] { "walk", "run", "sprint", "backpedal", "strafe_left", "strafe_right" }) {
                // Travel per cycle: backpedal +1.5 on Y, strafe_left +1.5 on X, strafe_right -1.5
                // on X, and walk, run and sprint -1.5 on Y.
                calibration.TravelPerCycle.Add(clip, clip == "backpedal" ? new V3(0, 1.5f, 0) : clip == "strafe_left" ? new V3(1.5f, 0, 0) : clip == "strafe_right" ? new V3(-1.5f, 0, 0) : new V3(0, -1.5f, 0));
                // Cycles per world metre are .24 for sprint, .22 for run and .18 otherwise;
                // walking 10 metres at .18 gives 1.8 cycles.
                calibration.CyclesPerWorldMetre.Add(clip, clip == "sprint" ? .24f : clip == "run" ? .22f : .18f);
                calibration.ContactCuesByClip.Add(clip, bank.Find(clip).Cues);
            }
            calibration.MaximumCyclesPerSecond = 3.8d; calibration.Acceleration = 18d; calibration.RestartPhase = .88d;
            calibration.Presentation = new GaitPresentationSettings();
            // Validated against the same bank it was built from, after every field is set.
            calibration.Validate(bank);
            return calibration;
        }

        static ISkinPoseConstraint FrogAim(MotionBank bank, Mesh mesh) {
            // Returns -1 for an unknown name; a missing Body bone makes bank.Bones[-1] throw.
            Func<string,int> find = name => Array.FindIndex(bank.Bones, b => b.Name == name);
            var body = find("Body"); var head = find("Head"); var center = bank.Bones[body].Rest.Position;
            var ignored = new List<V3>(); var src = mesh.vertices; var weights = mesh.boneWeights;
            for (int i = 0; i < src.Length; i++) {
                var w = weights[i]; var ids = new[]{ w.boneIndex0,w.boneIndex1,w.boneIndex2,w.boneIndex3 }; var ws=new[]{w.weight0,w.weight1,w.weight2,w.weight3};
                // A vertex is collected only when each weight of at least 1e-6 belongs to Body or
                // Head; weights Head 0.7 and Body 0.3 qualify, but any weight on a limb bone
                // excludes it. Positions are stored relative to the Body rest position.
                if (Enumerable.Range(0,4).All(k=>ws[k]<1e-6f||ids[k]==body||ids[k]==head)) ignored.Add(new V3(src[i].x-center.X,src[i].y-center.Y,src[i].z-center.Z));
            }
            // Builds four upper, lower and foot chains in the order ForeL, ForeR, HindL, HindR.
            var pairs = new List<int[]>(); foreach (var bone in new[]{"Fore","Hind"}) foreach (var side in new[]{"L","R"}) pairs.Add(new[]{find(bone+"Upper"+side),find(bone+"Lower"+side),find(bone+"Foot"+side)});
            return new GroundedAimConstraint(bank,"idle",new[]{"aim_pitch","aim_yaw"},body,pairs.ToArray(),ignored.ToArray(),.25f,new[]{"death"});
        }

        System.Collections.IEnumerator Register() {
            // The manifest itself is read directly and not hash-checked; its 94 bone names must
            // match the 94 bindposes required of the native mesh further down.
            manifest = UnityEngine.JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder, "frog-assets.json")));
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId || string.IsNullOrWhiteSpace(manifest.revision) || manifest.nativeBoneNames == null || manifest.nativeBoneNames.Length != 94)
                throw new InvalidDataException("Invalid frog asset identity");
            MotionBank motion;
            using (var stream = new MemoryStream(ReadAsset(manifest.motion), false)) motion = MotionBank.Read(stream);
            if (motion.SkinId != SkinId) throw new InvalidDataException("Motion identity mismatch");
            motion.Find("idle"); CrocoStateMotionSource.ValidateBank(motion);
            var gait = FrogGait(motion);
            var profileFile = UnityEngine.JsonUtility.FromJson<AttachmentsFile>(System.Text.Encoding.UTF8.GetString(ReadAsset(manifest.attachments)));
            if (profileFile == null || profileFile.schema != 1 || profileFile.skinId != SkinId) throw new InvalidDataException("Attachment profile identity mismatch");
            var attachmentProfile = new SkinItemAttachmentProfile(profileFile.rules, motion);
            Mesh mesh;
            // The mesh reader takes the motion bank, so motion must be loaded first.
            using (var stream = new MemoryStream(ReadAsset(manifest.mesh), false)) mesh = SkinMesh.Read(stream, motion);
            // Created with a mip chain in sRGB space; LoadImage replaces the 2x2 placeholder size
            // with the decoded image's.
            var albedo = new Texture2D(2,2,TextureFormat.RGBA32,true,false){ name="BogHopperAlbedo", filterMode=FilterMode.Trilinear, anisoLevel=4 };
            if (!albedo.LoadImage(ReadAsset(manifest.albedo), false)) throw new InvalidDataException("Invalid frog albedo");
            var icon = new Texture2D(2,2,TextureFormat.RGBA32,false,false); if (!icon.LoadImage(ReadAsset(manifest.icon), false)) throw new InvalidDataException("Invalid frog icon");
            var croco = BodyCatalog.FindBodyPrefab("CrocoBody");
            if (!croco || !croco.GetComponent<ModelLocator>()) throw new InvalidOperationException("Croco body unavailable");
            modelPrefab = croco.GetComponent<ModelLocator>().modelTransform.gameObject;
            var skinController = modelPrefab.GetComponent<ModelSkinController>();
            if (!skinController || skinController.skins == null || skinController.skins.Length == 0) throw new InvalidOperationException("Native Croco skins unavailable");
            // A skin with this name already present ends registration quietly, leaving registered
            // false and displayModelPrefab unset.
            if (skinController.skins.Any(s => s && s.name == SkinId)) { yield break; }
            var baseSkin = skinController.skins[0]; var skinParams = baseSkin.skinDefParams;
            if (!skinParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid()) {
                var op = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(op);
                // Polls once per frame; CheckDeadline throws once 45 seconds have passed since
                // InitializeSkin started.
                while (!op.IsDone) { CheckDeadline(); yield return null; }
                skinParams = op.Result;
            }
            if (!skinParams) throw new InvalidOperationException("Native skin parameters unavailable");
            var nativeRenderers = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, skinParams);
            var target = nativeRenderers.Single(r => r.name == "CrocoMesh");
            var nativeRendererReplacement = skinParams.meshReplacements.FirstOrDefault(r => r.renderer == target);
            // The native mesh comes from the replacement's direct mesh, then its Addressables key,
            // then the renderer's shared mesh.
            nativeMesh = nativeRendererReplacement.mesh;
            if (!nativeMesh && nativeRendererReplacement.meshAddress != null && nativeRendererReplacement.meshAddress.RuntimeKeyIsValid()) {
                var op = Addressables.LoadAssetAsync<Mesh>(nativeRendererReplacement.meshAddress.RuntimeKey);
                retainedAssets.Add(op);
                while (!op.IsDone) { CheckDeadline(); yield return null; }
                nativeMesh = op.Result;
            }
            if (!nativeMesh) nativeMesh = target.sharedMesh;
            if (!nativeMesh || nativeMesh.bindposes.Length != 94) throw new InvalidOperationException("Native fallback mesh invalid");
            // First throws if the base parameters have no renderer info for CrocoMesh.
            var renderer = skinParams.rendererInfos.First(r => r.renderer == target);
            nativeMaterial = renderer.defaultMaterial;
            if (!nativeMaterial && renderer.defaultMaterialAddress != null && renderer.defaultMaterialAddress.RuntimeKeyIsValid()) {
                var op = Addressables.LoadAssetAsync<Material>(renderer.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(op);
                while (!op.IsDone) { CheckDeadline(); yield return null; }
                nativeMaterial = op.Result;
            }
            if (!nativeMaterial || !nativeMaterial.shader) throw new InvalidOperationException("Native fallback material invalid");
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(croco);
            if (!survivor || !survivor.displayPrefab) throw new InvalidOperationException("Croco display unavailable");
            var display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!display) throw new InvalidOperationException("Croco display model unavailable");
            displayModelPrefab = display.gameObject;
            // Both templates are prepared only now, after nativeMesh and nativeMaterial are known.
            PrepareTemplate(modelPrefab);
            PrepareTemplate(displayModelPrefab);
            var displayController = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();

            // Copies the native material so its shader is kept, then swaps in the albedo and turns
            // off emission, flowmap, forced specular and limb removal, each keyword together with
            // its float toggle.
            var material = new Material(nativeMaterial);
            material.name = "matEclipseAcridE1Frog";
            material.SetTexture("_MainTex", albedo);
            material.SetColor("_Color", Color.white);
            material.SetFloat("_NormalStrength", 0f);
            material.SetFloat("_Smoothness", .16f);
            material.SetFloat("_SpecularStrength", .15f);
            material.SetFloat("_SpecularExponent", 8f);
            material.SetFloat("_EmPower", 0f);
            material.SetTexture("_EmTex", Texture2D.blackTexture);
            material.DisableKeyword("FLOWMAP"); material.SetFloat("_FlowmapOn", 0f); material.SetFloat("_FlowEmissionStrength", 0f);
            material.DisableKeyword("FORCE_SPEC"); material.SetFloat("_ForceSpecOn", 0f);
            material.DisableKeyword("LIMBREMOVAL"); material.SetFloat("_LimbRemovalOn", 0f);

            // The factory delegates capture mesh, gait and attachmentProfile from this call.
            AdvancedSkinRegistry.Register(new AdvancedSkinDefinition {
                Mesh = mesh,
                Motion = motion,
                FallbackClip = "idle",
                AirTransitionSeconds = .16f,
                CreatePoseConstraint = body => FrogAim(body, mesh),
                CreateAttachments = (rendererTarget, anchor) => new NativeSkinItemAttachments(rendererTarget, anchor, attachmentProfile),
                CreateEffects = renderer => new CrocoLeapCosmetics(renderer),
                CreateMotionSource = (animator, body) => new CrocoModelMotionSource(animator, body, true),
                CreateMotionTiming = (rendererTarget, body) => new CrocoModelGaitTiming(rendererTarget, body, gait)});
            // A mesh with no vertices is used to replace CrocoSpineMesh in this skin.
            var empty = new Mesh { name="EclipseAcridE1EmptySpines", vertices=Array.Empty<Vector3>(), triangles=Array.Empty<int>() };
            renderer.defaultMaterial = material;
            renderer.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var bogParams = ScriptableObject.CreateInstance<SkinDefParams>();
            bogParams.rendererInfos = new[]{renderer};
            bogParams.meshReplacements = new[]{
                new SkinDefParams.MeshReplacement { renderer=target, mesh=mesh, meshAddress=new AssetReferenceT<Mesh>("")},
                new SkinDefParams.MeshReplacement { renderer=nativeRenderers.Single(r=>r.name=="CrocoSpineMesh"), mesh=empty, meshAddress=new AssetReferenceT<Mesh>("")}};

            // unlockableDef is null, and the first native skin serves as the base skin.
            var bogSkin = ScriptableObject.CreateInstance<SkinDef>();
            bogSkin.name = SkinId;
            bogSkin.nameToken = "ECLIPSE_PLAYTEST_ACRID_E1_BOG_HOPPER";
            LanguageAPI.Add(bogSkin.nameToken, "Bog Hopper (Playtest)");
            bogSkin.unlockableDef = null;
            bogSkin.rootObject = modelPrefab;
            bogSkin.baseSkins = new[]{baseSkin};
            bogSkin.skinDefParams = bogParams;
            // The sprite covers the whole icon texture, with a centered pivot.
            bogSkin.icon = Sprite.Create(icon, new Rect(0,0,icon.width,icon.height), new Vector2(.5f,.5f));
            registration = AdvancedSkinApplications.Register(bogSkin, mesh);
            // Appends the new skin last in a fresh array; the display controller gets a clone so
            // the two controllers do not share one array.
            var skins = skinController.skins.Concat(new[]{bogSkin}).ToArray();
            skinController.skins = skins;
            displayController.skins = (SkinDef[])skins.Clone();
            // Set only after both skin arrays are assigned, which enables SyncDisplaySkins.
            registered = true;
            Logger.LogInfo("ACRID_E1_REGISTERED revision=" + manifest.revision + " customBones=" + motion.Bones.Length + " unlocked=true audio=not_integrated items=frog_profile_candidate");
            yield break;
        }

        /// <summary>
        /// Runs as an event handler, so failures are logged rather than rethrown; it re-prepares
        /// the display template and re-copies the body's skin list.
        /// </summary>
        void SyncDisplaySkins() {
            if (!registered) return;
            try {
                if (!displayModelPrefab) throw new InvalidOperationException("Prepared frog display was destroyed");
                PrepareTemplate(displayModelPrefab);
                var controller = displayModelPrefab.GetComponent<ModelSkinController>();
                if (!controller) throw new InvalidOperationException("Prepared frog display controller was removed");
                controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            } catch (Exception exception) { Logger.LogError("ACRID_E1_DISPLAY_FAILED " + exception); }
        }

        void OnDestroy() {
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            // Disposes the skin-application registration only when Register got far enough to
            // create it.
            registration?.Dispose();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// JsonUtility fills only public fields of Serializable classes, so these field names must
        /// match the JSON keys.
        /// </summary>
        [Serializable]
        public sealed class AssetFile { public string file; public string sha256; }
        [Serializable]
        public sealed class AssetManifest { public int schema; public string skinId; public string revision; public AssetFile mesh, motion, albedo, attachments, icon; public string[] nativeBoneNames; }
        [Serializable]
        public sealed class AttachmentsFile { public int schema; public string skinId; public SkinItemAttachmentRule[] rules; }
    }
}
