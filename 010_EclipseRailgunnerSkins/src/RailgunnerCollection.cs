/*
 * Adds authored Railgunner skins, one per tier listed in a JSON manifest beside the plugin DLL,
 * and a sniper muzzle hook. Awake makes the SkinCatalog wait for this type. Initialize then steps
 * Register, which loads the stock default skin's parameters and material through Addressables and,
 * per tier, checks a rig against the native skeleton and reads a binary mesh, a muzzle point and
 * textures. From these it builds a SkinDef. Skins are committed to the body's ModelSkinController
 * only after every tier succeeds, then copied to the display model by SyncDisplay. While the
 * plugin is enabled, AdaptSniperMuzzle redirects supported snipe shots to the "MuzzleSniper"
 * child.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using BepInEx;
using EntityStates;
using EntityStates.Railgunner.Weapon;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Eclipse.RailgunnerSkins {
  [BepInPlugin(Guid, "Eclipse Railgunner Skins (Private Playtest)", Version)]
  [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
  public sealed class RailgunnerCollection : BaseUnityPlugin {
    public const string Guid = "eclipseplaytest.railgunner.collection";
    public const string Version = "0.1.1";
    /// <summary>
    /// Static flag that is true while this plugin component is enabled and false after it is
    /// disabled.
    /// </summary>
    public static bool PresentationEnabled;
    /// <summary>
    /// warnedMuzzle limits the muzzle warning to one log per instance; muzzleSubscribed keeps the
    /// snipe event from being subscribed twice.
    /// </summary>
    bool warnedMuzzle, muzzleSubscribed;
    /// <summary>
    /// JsonUtility data shapes; they need [Serializable] and public fields to be filled.
    /// Bone.parent is -1 or an earlier bone index, and bindpose holds 16 floats in row-major order.
    /// </summary>
    [Serializable] public sealed class Manifest { public int schema; public Tier[] tiers; }
    [Serializable] public sealed class Tier { public int tier; public string name; public string folder; }
    [Serializable] public sealed class Bone { public string name; public int parent; public float[] bindpose; }
    [Serializable] public sealed class Presentation { public int schema; public float[] sniperMuzzleBodyLocal; }
    [Serializable] public sealed class Rig { public int schema; public int tier; public string skinId; public Bone[] bones; }
    /// <summary>
    /// Renderer child names whose meshes each skin replaces: the first gets the authored mesh, the
    /// rest get an empty mesh.
    /// </summary>
    static readonly string[] Replaced = {
      "mdlRailGunnerBase","mdlRailGunnerMetal","mdlRailgunProto","mdlRailgunBackpackMesh"
    };
    /// <summary>
    /// Filled only after every tier has been built.
    /// </summary>
    public static readonly HashSet<Mesh> AuthoredMeshes = new HashSet<Mesh>();
    /// <summary>
    /// Maps each authored mesh to its muzzle point, transformed by bone slot 104's bindpose.
    /// </summary>
    public static readonly Dictionary<Mesh, Vector3> MuzzlePositions = new Dictionary<Mesh, Vector3>();
    static RailgunnerCollection instance;
    /// <summary>
    /// Every Addressables handle started by Load is recorded here.
    /// </summary>
    readonly System.Collections.Generic.List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle> handles = new System.Collections.Generic.List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle>();
    string folder;
    /// <summary>
    /// Absolute realtimeSinceStartup limit for Addressables waits, set by Initialize.
    /// </summary>
    float deadline;
    GameObject model, display;
    /// <summary>
    /// Gates SyncDisplay until Register has committed the skins.
    /// </summary>
    bool registered;
    /// <summary>
    /// Injecting the dependency makes SkinCatalog's initializer wait for this type's
    /// SystemInitializer, so the added skins exist before that catalog is built.
    /// </summary>
    void Awake() {
      instance = this;
      folder = Path.GetDirectoryName(Info.Location);
      SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(RailgunnerCollection));
      RoR2Application.onLoad += SyncDisplay;
      MainMenuController.OnMainMenuInitialised += SyncDisplay;
    }
    /// <summary>
    /// Runs after BodyCatalog and SurvivorCatalog. C# forbids yield inside a try that has a catch,
    /// so Register is stepped by hand to catch its exceptions and log them without rethrowing.
    /// </summary>
    [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
    static IEnumerator Initialize() {
      if (!instance) yield break;
      // Example: if this starts at 12 s of real time, the Addressables loads must finish before
      // 102 s.
      instance.deadline = Time.realtimeSinceStartup + 90f;
      IEnumerator work = instance.Register();
      try {
        while (true) {
          bool more;
          try { more = work.MoveNext(); }
          catch (Exception e) { instance.Logger.LogError("ECLIPSE_RAILGUNNER_REGISTRATION_FAILED " + e); yield break; }
          if (!more) yield break;
          yield return work.Current;
        }
      } finally {
        (work as IDisposable)?.Dispose();
      }
    }
    /// <summary>
    /// Iterators cannot have out parameters, so the result is returned through the set callback.
    /// The TimeoutException is thrown from MoveNext and reaches Initialize's catch.
    /// </summary>
    IEnumerator Load<T>(object key, Action<T> set) where T : UnityEngine.Object {
      var op = Addressables.LoadAssetAsync<T>(key); handles.Add(op);
      while (!op.IsDone) {
        if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Railgunner loading exceeded deadline");
        yield return null;
      }
      if (!op.Result) throw new InvalidDataException("Missing native asset " + key);
      set(op.Result);
    }
    /// <summary>
    /// Any failed check throws. controller.skins is assigned only at the end, so a throw before
    /// then leaves the body's skin list unchanged.
    /// </summary>
    IEnumerator Register() {
      var map = JsonUtility.FromJson<Manifest>(File.ReadAllText(Path.Combine(folder,"railgunner-collection.json")));
      // Manifest needs schema 1 and between 1 and 8 tiers.
      if (map == null || map.schema != 1 || map.tiers == null || map.tiers.Length < 1 || map.tiers.Length > 8) throw new InvalidDataException("Collection manifest");
      var body = BodyCatalog.FindBodyPrefab("RailgunnerBody");
      if (!body) throw new InvalidOperationException("RailgunnerBody missing");
      model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
      var survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
      if (!survivor || !survivor.displayPrefab) throw new InvalidOperationException("Railgunner display missing");
      display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject;
      var controller = model.GetComponent<ModelSkinController>();
      if (!controller || controller.skins == null || controller.skins.Length == 0) throw new InvalidOperationException("Railgunner stock skins missing");
      // The first stock skin serves as the source of native renderer data and as the base skin.
      var original = controller.skins[0];
      SkinDefParams nativeParams = original.skinDefParams;
      // When the parameters are not loaded, only their address is present. The load is stepped
      // here so its exceptions surface through Register.
      if (!nativeParams) {
        var load = Load<SkinDefParams>(original.skinDefParamsAddress.RuntimeKey, v => nativeParams = v);
        while (load.MoveNext()) yield return null;
      }
      if (!nativeParams || nativeParams.rendererInfos == null) throw new InvalidDataException("Default skin parameters unavailable");

      var target = Renderer(model, "mdlRailGunnerBase");
      // Single throws unless exactly one renderer info targets the base body renderer.
      var nativeInfo = nativeParams.rendererInfos.Single(r => r.renderer == target);
      var nativeMaterial = nativeInfo.defaultMaterial;
      if (!nativeMaterial) {
        var load = Load<Material>(nativeInfo.defaultMaterialAddress.RuntimeKey, v => nativeMaterial = v);
        while (load.MoveNext()) yield return null;
      }
      if (!nativeMaterial || !nativeMaterial.shader) throw new InvalidOperationException("Native body shader unavailable");
      for (int i = 0; i < nativeParams.rendererInfos.Length; i++)
        Logger.LogInfo("ECLIPSE_RAILGUNNER_NATIVE_RENDERER index=" + i + " path=" + (nativeParams.rendererInfos[i].renderer ? nativeParams.rendererInfos[i].renderer.name : "null"));
      // These calls only validate: Renderer throws if any required child is missing on either the
      // body model or the display model.
      foreach (var root in new[] { model, display }) {
        foreach (var path in Replaced) Renderer(root, path);
        Renderer(root, "mdlRailGunBackpackScreen");                   // required stock renderer
      }

      var added = new List<SkinDef>(controller.skins);
      var meshes = new List<Mesh>();
      var tierIds = new HashSet<int>();
      foreach (var tier in map.tiers) {
        // Tier ids must be 1–8, unique and have a name; the folder must match, e.g. tier 3
        // requires folder "e3".
        if (tier.tier < 1 || tier.tier > 8 || !tierIds.Add(tier.tier) || tier.folder != "e" + tier.tier || string.IsNullOrEmpty(tier.name)) throw new InvalidDataException("Tier identity");
        string dir = Path.Combine(folder,tier.folder);
        var rig = JsonUtility.FromJson<Rig>(File.ReadAllText(Path.Combine(dir,"rig.json")));
        ValidateRig(rig,tier.tier);
        // Checked against both skeletons so the authored bone weights resolve to the same bones on
        // the body and on the display.
        foreach (var root in new[] { model, display })
          ValidateBinding(Renderer(root,"mdlRailGunnerBase"), rig);
        Mesh mesh = ReadMesh(Path.Combine(dir,"body.meshbin"), rig);
        mesh.name = rig.skinId + "_AuthoredBodyAndRifle";
        var present = JsonUtility.FromJson<Presentation>(File.ReadAllText(Path.Combine(dir,"presentation.json")));
        if (present == null || present.schema != 1 || present.sniperMuzzleBodyLocal == null || present.sniperMuzzleBodyLocal.Length != 3 || present.sniperMuzzleBodyLocal.Any(v => float.IsNaN(v) || float.IsInfinity(v))) throw new InvalidDataException("Cosmetic muzzle presentation");
        var local = new Vector3(present.sniperMuzzleBodyLocal[0], present.sniperMuzzleBodyLocal[1], present.sniperMuzzleBodyLocal[2]);
        // Muzzle point must lie within 4 units of the origin.
        if (local.magnitude > 4f) throw new InvalidDataException("Cosmetic muzzle bounds");
        MuzzlePositions.Add(mesh, mesh.bindposes[104].MultiplyPoint3x4(local));
        // Copies the native shader and properties, then sets the new albedo and turns off normal,
        // emission, flowmap, limb-removal and forced-specular effects.
        var material = new Material(nativeMaterial);
        material.name = "matEclipseRailgunnerE" + tier.tier;
        material.SetTexture("_MainTex", Texture(Path.Combine(dir,"albedo.png")));
        material.SetColor("_Color", Color.white);
        material.SetFloat("_NormalStrength", 0f);
        material.SetFloat("_Smoothness", 0.16f);
        material.SetFloat("_SpecularStrength", 0.20f);
        material.SetFloat("_SpecularExponent", 8f);
        material.SetFloat("_EmPower", 0f);
        material.SetTexture("_EmTex", Texture2D.blackTexture);
        material.DisableKeyword("FLOWMAP");
        material.SetFloat("_FlowmapOn", 0f);
        material.SetFloat("_FlowEmissionStrength", 0f);
        material.DisableKeyword("LIMBREMOVAL");
        material.SetFloat("_LimbRemovalOn", 0f);
        material.DisableKeyword("FORCE_SPEC");
        material.SetFloat("_ForceSpecOn", 0f);
        // One empty mesh per tier, assigned to every replaced renderer except the base body.
        Mesh empty = new Mesh(); empty.name = rig.skinId + "_EmptyReplacedParts"; empty.vertices = Array.Empty<Vector3>(); empty.triangles = Array.Empty<int>();

        // RendererInfo is a struct, so editing the cloned array leaves the native parameters
        // untouched. The address is replaced by an empty reference so the entry carries only the
        // new material.
        var infos = (RoR2.CharacterModel.RendererInfo[])nativeParams.rendererInfos.Clone();
        for (int i = 0; i < infos.Length; i++)
          if (infos[i].renderer == target) { infos[i].defaultMaterial = material; infos[i].defaultMaterialAddress = new AssetReferenceT<Material>(""); }
        var replacements = Replaced.Select(path => new SkinDefParams.MeshReplacement {
          renderer = Renderer(model,path), mesh = path == "mdlRailGunnerBase" ? mesh : empty, meshAddress = new AssetReferenceT<Mesh>("")
        }).ToArray();
        var skinParams = ScriptableObject.CreateInstance<SkinDefParams>(); skinParams.name = rig.skinId + "_Params";
        skinParams.rendererInfos = infos; skinParams.meshReplacements = replacements;
        var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = rig.skinId;
        skin.nameToken = "ECLIPSE_RAILGUNNER_E" + tier.tier;
        LanguageAPI.Add(skin.nameToken, tier.name + " (Playtest)");
        skin.rootObject = model; skin.baseSkins = new SkinDef[]{ original }; skin.skinDefParams = skinParams;
        skin.unlockableDef = null;
        var icon = Texture(Path.Combine(dir,"icon.png"));
        // Sprite covers the whole icon texture with a centred pivot.
        skin.icon = Sprite.Create(icon, new Rect(0,0,icon.width,icon.height), new Vector2(.5f,.5f));
        // Checked before Add, against stock skins and earlier tiers, so a duplicate throws before
        // the list changes.
        if (added.Any(s => s && s.name == skin.name)) throw new InvalidOperationException("Duplicate skin " + skin.name);
        added.Add(skin); meshes.Add(mesh);
        Logger.LogInfo("ECLIPSE_RAILGUNNER_TIER_READY tier=" + tier.tier + " name=" + tier.name + " vertices=" + mesh.vertexCount);
      }
      // Reuses existing components, so running this again does not stack duplicates on either
      // root.
      foreach (var root in new[] { model, display }) {
        var bounds = root.GetComponent<RailgunnerBounds>() ?? root.AddComponent<RailgunnerBounds>();
        bounds.Configure(Renderer(root,"mdlRailGunnerBase"));
        var muzzle = root.GetComponent<RailgunnerMuzzle>() ?? root.AddComponent<RailgunnerMuzzle>();
        muzzle.Configure(Renderer(root,"mdlRailGunnerBase"), root.GetComponent<ChildLocator>());
      }
      foreach (var m in meshes) AuthoredMeshes.Add(m);
      // Commit point: the body's skins are replaced, then SyncDisplay copies them to the display.
      controller.skins = added.ToArray(); registered = true; SyncDisplay();
      Logger.LogInfo("ECLIPSE_RAILGUNNER_REGISTERED count=" + meshes.Count + " version=" + Version);
    }
    void OnEnable() {
      PresentationEnabled = true;
      if (!muzzleSubscribed) { BaseFireSnipe.onFireSnipe += AdaptSniperMuzzle; muzzleSubscribed = true; }
    }
    /// <summary>
    /// Calls Release on every RailgunnerMuzzle and RailgunnerBounds object in loaded scenes, not
    /// only those this plugin configured.
    /// </summary>
    void OnDisable() {
      PresentationEnabled = false;
      if (muzzleSubscribed) { BaseFireSnipe.onFireSnipe -= AdaptSniperMuzzle; muzzleSubscribed = false; }
      foreach (var muzzle in FindObjectsOfType<RailgunnerMuzzle>()) muzzle.Release();
      foreach (var bounds in FindObjectsOfType<RailgunnerBounds>()) bounds.Release();
    }
    /// <summary>
    /// Logs through the live plugin instance and does nothing when none exists.
    /// </summary>
    internal static void ReportMuzzleValidation(string reason) {
      if (instance) instance.Logger.LogWarning("ECLIPSE_RAILGUNNER_MUZZLE_VALIDATION_SKIPPED " + reason);
    }
    /// <summary>
    /// Acts only on the four named snipe states fired from "MuzzleRight" or "MuzzleSniper", and
    /// only when the model has an enabled RailgunnerMuzzle whose Ensure returns true. The state is
    /// passed to Remember before the rename. Exceptions are swallowed, so firing goes on with the
    /// stock muzzle, and only the first is logged.
    /// </summary>
    void AdaptSniperMuzzle(BaseFireSnipe state) {
      try {
        var type = state.GetType();
        if (type != typeof(FireSnipeHeavy) && type != typeof(FireSnipeLight) && type != typeof(FireSnipeSuper) && type != typeof(FireSnipeCryo)) return;
        if (state.muzzleName != "MuzzleRight" && state.muzzleName != "MuzzleSniper") return;
        if (!state.outer) return;
        var locator = state.outer.GetComponent<ModelLocator>();
        if (!locator || !locator.modelTransform) return;
        var muzzle = locator.modelTransform.GetComponent<RailgunnerMuzzle>();
        if (muzzle && muzzle.isActiveAndEnabled && muzzle.Ensure()) {
          muzzle.Remember(state);
          state.muzzleName = "MuzzleSniper";
        }
      } catch (Exception e) {
        if (!warnedMuzzle) { warnedMuzzle = true; Logger.LogWarning("ECLIPSE_RAILGUNNER_COSMETIC_MUZZLE_SKIPPED " + e.Message); }
      }
    }
    /// <summary>
    /// Called on load, on main menu start and after Register. Cloning keeps the display from
    /// sharing the body's array, so later changes to one do not show in the other.
    /// </summary>
    void SyncDisplay() {
      if (!registered || !display || !model) return;
      var target = display.GetComponent<ModelSkinController>() ?? display.AddComponent<ModelSkinController>();
      target.skins = (SkinDef[])model.GetComponent<ModelSkinController>().skins.Clone();
    }
    /// <summary>
    /// The 2×2 size is replaced by LoadImage. Mipmaps are on and linear is false, so the texture is
    /// sampled as sRGB.
    /// </summary>
    static Texture2D Texture(string path) {
      var t = new Texture2D(2,2,TextureFormat.RGBA32,true,false); t.anisoLevel = 4; t.filterMode = FilterMode.Trilinear;
      if (!t.LoadImage(File.ReadAllBytes(path),false)) throw new InvalidDataException("Image decode failed");
      return t;
    }
    /// <summary>
    /// Requires exactly 154 uniquely named bones, each with a finite 16-value bindpose. A parent
    /// must be -1 or an earlier index, e.g. bone 5 may use -1 or 0–4, so the list is in hierarchy
    /// order.
    /// </summary>
    static void ValidateRig(Rig r, int tier) {
      if (r == null || r.schema != 1 || r.tier != tier || r.skinId != "EclipseRailgunnerE" + tier || r.bones == null || r.bones.Length != 154) throw new InvalidDataException("Rig identity");
      var seen = new HashSet<string>();
      for (int i=0;i<r.bones.Length;i++) { var b=r.bones[i]; if (b==null || string.IsNullOrEmpty(b.name) || !seen.Add(b.name) || b.parent >= i || b.parent < -1 || b.bindpose == null || b.bindpose.Length != 16 || b.bindpose.Any(x=>float.IsNaN(x)||float.IsInfinity(x))) throw new InvalidDataException("Rig hierarchy/bindpose"); }
    }
    /// <summary>
    /// The name has no slash, so Find matches only a direct child of root.
    /// </summary>
    static SkinnedMeshRenderer Renderer(GameObject root, string name) {
      var t = root.transform.Find(name); if (!t) throw new InvalidOperationException("Required Railgunner renderer path missing: " + name);
      var r = t.GetComponent<SkinnedMeshRenderer>(); if (!r) throw new InvalidOperationException("Expected skinned renderer: " + name);
      return r;
    }
    /// <summary>
    /// Name and parent must match slot by slot, so rig bone i is native bone i and the authored
    /// weight indices address the same transforms.
    /// </summary>
    static void ValidateBinding(SkinnedMeshRenderer r, Rig rig) {
      if (r.bones.Length != 154) throw new InvalidOperationException("Railgunner native bone count changed");
      for (int i=0;i<154;i++) {
        var t=r.bones[i]; if (!t || t.name != rig.bones[i].name) throw new InvalidOperationException("Railgunner ordered bone mismatch "+i);
        int parent=rig.bones[i].parent; if (parent>=0 && t.parent != r.bones[parent]) throw new InvalidOperationException("Railgunner native ancestry mismatch "+i);
      }
    }
    /// <summary>
    /// Layout: "PWE1", then int32 counts of vertices, indices and bones. Next come length-prefixed
    /// UTF-8 bone names, then 64 bytes per vertex (position, normal and UV floats, then four int32
    /// bone indices and four float weights), then int32 triangle indices.
    /// </summary>
    static Mesh ReadMesh(string path, Rig rig) {
      using (var br=new BinaryReader(File.OpenRead(path))) {
        if (new string(br.ReadChars(4))!="PWE1") throw new InvalidDataException("Mesh signature");
        int v=br.ReadInt32(), i=br.ReadInt32(), b=br.ReadInt32();
        if (v<3 || v>200000 || i<3 || i>1200000 || i%3!=0 || b!=154) throw new InvalidDataException("Mesh dimensions");
        for (int k=0;k<b;k++) { int len=br.ReadInt32(); if(len<1||len>128) throw new InvalidDataException("Bone length"); if(Encoding.UTF8.GetString(br.ReadBytes(len))!=rig.bones[k].name) throw new InvalidDataException("Mesh bone slot"); }
        // Example: 1000 vertices and 3000 indices need exactly 64000 + 12000 = 76000 bytes after
        // the bone names.
        if (br.BaseStream.Length-br.BaseStream.Position != 64L*v + 4L*i) throw new InvalidDataException("Mesh length");
        var vertices=new Vector3[v]; var normals=new Vector3[v]; var uvs=new Vector2[v]; var weights=new BoneWeight[v];
        for (int k=0;k<v;k++) {
          vertices[k]=new Vector3(br.ReadSingle(),br.ReadSingle(),br.ReadSingle()); normals[k]=new Vector3(br.ReadSingle(),br.ReadSingle(),br.ReadSingle()); uvs[k]=new Vector2(br.ReadSingle(),br.ReadSingle());
          var idx=new int[4]; var wt=new float[4]; for(int j=0;j<4;j++) { idx[j]=br.ReadInt32(); if(idx[j]<0||idx[j]>=b) throw new InvalidDataException("Weight bone"); }
          for(int j=0;j<4;j++) wt[j]=br.ReadSingle();
          // Normals must be unit length and weights non-negative summing to 1, each within 0.002.
          if (!Finite(vertices[k]) || !Finite(normals[k]) || float.IsNaN(uvs[k].x+uvs[k].y) || float.IsInfinity(uvs[k].x+uvs[k].y) || Math.Abs(normals[k].magnitude-1f)>.002 || wt.Any(x=>float.IsNaN(x)||float.IsInfinity(x)||x<0) || Math.Abs(wt.Sum()-1f)>.002) throw new InvalidDataException("Vertex attributes");
          weights[k]=new BoneWeight{boneIndex0=idx[0],boneIndex1=idx[1],boneIndex2=idx[2],boneIndex3=idx[3],weight0=wt[0],weight1=wt[1],weight2=wt[2],weight3=wt[3]};
        }
        var triangles=new int[i]; for(int k=0;k<i;k++) { triangles[k]=br.ReadInt32(); if(triangles[k]<0||triangles[k]>=v) throw new InvalidDataException("Mesh index"); }
        // Initializers run in source order, so the UInt32 index format is set before the
        // triangles. It is needed once vertices exceed 65535.
        var mesh=new Mesh{name=Path.GetFileName(path),indexFormat=IndexFormat.UInt32,vertices=vertices,normals=normals,uv=uvs,triangles=triangles,boneWeights=weights};
        // Bindpose value j*4+m goes to row j, column m.
        var bind=new Matrix4x4[b]; for(int k=0;k<b;k++) for(int j=0;j<4;j++) for(int m=0;m<4;m++) bind[k][j,m]=rig.bones[k].bindpose[j*4+m];
        // Tangents are computed last because they need the normals and UVs already assigned.
        mesh.bindposes=bind; mesh.RecalculateBounds(); mesh.RecalculateTangents(); return mesh;
      }
    }
    /// <summary>
    /// Any NaN or infinite component makes the sum NaN or infinite, so one sum test covers all
    /// three.
    /// </summary>
    static bool Finite(Vector3 v) => !float.IsNaN(v.x+v.y+v.z) && !float.IsInfinity(v.x+v.y+v.z);
    void OnDestroy() {
      BaseFireSnipe.onFireSnipe -= AdaptSniperMuzzle;
      RoR2Application.onLoad -= SyncDisplay; MainMenuController.OnMainMenuInitialised -= SyncDisplay;
      // Cleared only if it is this object, so a newer instance stays registered.
      if (instance == this) instance = null;
    }
  }
}
