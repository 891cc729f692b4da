/*
 * Adds a bread-themed skin to the Seeker survivor and themes the projectiles of those who wear it.
 * Awake subscribes the handlers and makes SkinCatalog's initializer wait for this class.
 * Initialize then steps Register one frame at a time and catches anything it throws. Register
 * finds the Seeker body, display and skin controller, and loads any missing base assets via
 * Addressables under one shared deadline. From them it builds a recolored material, a shape bank,
 * a cloned body mesh and a SkinDef. It then adds bread components, publishes the static fields and
 * appends the skin. SyncDisplay mirrors the model's skin array onto the display, and
 * ProjectileStart puts a spinning loaf on the ghosts of owned projectiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EclipsePlaytestSeekerE7 {
  /// <summary>
  /// BepInEx will not load this plugin unless both R2API and LanguageAPI are present.
  /// </summary>
  [BepInPlugin(Guid, "Eclipse Playtest Seeker E7 Breaditation", Version)]
  [BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
  public sealed class Breaditation : BaseUnityPlugin {
    public const string Guid = "eclipseplaytest.seeker.e7";
    public const string Version = "0.1.0";
    /// <summary>
    /// Used as the SkinDef name, as the prefix of its params name and to detect a skin already
    /// appended to the controller.
    /// </summary>
    public const string SkinName = "skinSeekerBreaditation";
    const string CycloneKey = "RoR2/DLC2/Seeker/SeekerCyclone.prefab";
    /// <summary>
    /// Set together only once registration has succeeded; until then every bread component stays idle.
    /// </summary>
    internal static BreadShapeBank Shapes;
    /// <summary>
    /// Stays -1 until registration. ProjectileStart also exits while Shapes is null, so before
    /// registration this value is never compared.
    /// </summary>
    public static int CycloneIndex = -1;
    public static Mesh BodyMesh;
    public static SkinDef ActiveSkin;
    static Breaditation instance;
    /// <summary>
    /// Every Addressables handle that Load opens is added here.
    /// </summary>
    readonly List<AsyncOperationHandle> handles = new List<AsyncOperationHandle>();
    BreadImpactRouting routing;
    string folder;
    /// <summary>
    /// Set once by Initialize and read by every Load, so all loads of one registration share a
    /// single budget.
    /// </summary>
    float deadline;
    GameObject model, display;
    /// <summary>
    /// Becomes true only after the skin is appended, and gates SyncDisplay.
    /// </summary>
    bool registered;
    void Awake() {
      // The static Initialize reaches the plugin through this field, because the game calls it
      // without an instance.
      instance = this;
      // The folder that holds the plugin assembly; albedo.png, icon.png and bread-effects.bfx are
      // read from it.
      folder = Path.GetDirectoryName(Info.Location);
      // SkinCatalog's initializer waits for this class, so the skin is on the controller when the
      // catalog collects skins.
      SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(Breaditation));
      RoR2Application.onLoad += SyncDisplay;
      MainMenuController.OnMainMenuInitialised += SyncDisplay;
      ContentManager.collectContentPackProviders += AddContentProvider;
      On.RoR2.Projectile.ProjectileController.Start += ProjectileStart;
      routing = new BreadImpactRouting();
    }
    /// <summary>
    /// Runs only after the body, survivor and projectile catalogs are ready, so FindBodyPrefab,
    /// FindSurvivorDefFromBody and catalogIndex return real values. Because it returns an
    /// IEnumerator, the game can run it across several frames.
    /// </summary>
    [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog), typeof(ProjectileCatalog))]
    static IEnumerator Initialize() {
      // If no plugin instance exists, nothing is registered.
      if (!instance) yield break;
      // One 60-second real-time budget for every Addressables load of this registration.
      instance.deadline = Time.realtimeSinceStartup + 60f;
      var work = instance.Register();
      // Only MoveNext is guarded (a yield cannot sit in a try with a catch); any throw, a load
      // timeout included, is logged and ends registration with nothing registered.
      while (true) {
        bool more;
        try { more = work.MoveNext(); }
        catch (Exception e) { instance.Logger.LogError("ECLIPSEPLAYTEST_SEEKER_E7_REGISTRATION_FAILED " + e); yield break; }
        if (!more) yield break;
        // Each pending step of Register costs one frame.
        yield return null;
      }
    }
    /// <summary>
    /// Nested coroutine. Callers drain it with while(MoveNext) yield, so a timeout or a missing
    /// asset is thrown up through Register's MoveNext into the catch in Initialize.
    /// </summary>
    IEnumerator Load<T>(object key, Action<T> set) where T : UnityEngine.Object {
      var op = Addressables.LoadAssetAsync<T>(key); handles.Add(op);
      while (!op.IsDone) {
        if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Breaditation loading exceeded deadline");
        yield return null;
      }
      // A load that finishes with no object, or with a destroyed one, counts as a failure instead
      // of leaving a null behind.
      if (!op.Result) throw new InvalidDataException("Missing Seeker native asset " + key);
      set(op.Result);
    }
    IEnumerator Register() {
      var body = BodyCatalog.FindBodyPrefab("SeekerBody");
      if (!body) throw new InvalidOperationException("SeekerBody missing");
      // The body prefab's model object: the skin, the controller changes and the bread components
      // all go on it.
      model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
      var survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
      if (!survivor || !survivor.displayPrefab) throw new InvalidOperationException("Seeker display missing");
      // The search includes inactive children, so a CharacterModel on an inactive object in the
      // display prefab is still found.
      display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject;
      var controller = model.GetComponent<ModelSkinController>();
      if (!controller || controller.skins.Length == 0) throw new InvalidOperationException("Seeker skins missing");
      // A second run will not append the same skin twice.
      if (controller.skins.Any(s => s && s.name == SkinName)) throw new InvalidOperationException("Duplicate skin " + SkinName);
      // The first skin is the default: it becomes the base skin and supplies the body renderer's
      // info.
      var baseSkin = controller.skins[0];
      var baseParams = baseSkin.skinDefParams;
      // The base params may exist only as an address. In that case they are loaded, still under
      // the shared deadline.
      if (!baseParams) { var load = Load<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey, v => baseParams = v); while (load.MoveNext()) yield return null; }
      // Single throws unless exactly one skinned renderer is named meshSeekerBody, and First on
      // the next line throws unless the base params hold an info for it.
      var target = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, baseParams).Single(r => r.name == "meshSeekerBody");
      var info = baseParams.rendererInfos.First(r => r.renderer == target);
      var nativeMaterial = info.defaultMaterial;
      if (!nativeMaterial) { var load = Load<Material>(info.defaultMaterialAddress.RuntimeKey, v => nativeMaterial = v); while (load.MoveNext()) yield return null; }
      if (!nativeMaterial || !nativeMaterial.shader || !target.sharedMesh) throw new InvalidOperationException("Seeker native body unavailable");
      GameObject cyclone = null;
      { var load = Load<GameObject>(CycloneKey, v => cyclone = v); while (load.MoveNext()) yield return null; }
      var cycloneProjectile = cyclone.GetComponent<ProjectileController>();
      if (!cycloneProjectile || !cycloneProjectile.ghostPrefab || !cyclone.GetComponent<SeekerCycloneController>()) throw new InvalidOperationException("Seeker cyclone projectile incomplete");

      // Copying the native material keeps its shader and settings. Only the albedo is replaced,
      // and emission is switched off through a zero _EmPower and a black _EmTex.
      var material = new Material(nativeMaterial) { name = "matBreaditation" };
      material.SetTexture("_MainTex", Texture(Path.Combine(folder, "albedo.png")));
      material.SetColor("_Color", Color.white);
      material.SetFloat("_EmPower", 0f);
      material.SetTexture("_EmTex", Texture2D.blackTexture);
      var shapes = new BreadShapeBank(Path.Combine(folder, "bread-effects.bfx"), material);
      SkinDef skin; Mesh mesh;
      try {
        // Every shape the effects attach must be in the bank, so a missing one fails here.
        foreach (var shape in new[] { "pretzel", "crumb", "bagel", "loaf" }) shapes.Get(shape);
        // The skin's own copy of the native mesh: being shown it is what marks the body as wearing bread.
        mesh = UnityEngine.Object.Instantiate(target.sharedMesh); mesh.name = "BreaditationSeekerBody";
        // Starts from the base skin's info for the body renderer and swaps in the bread material
        // with an empty material address.
        var bread = info; bread.defaultMaterial = material; bread.defaultMaterialAddress = new AssetReferenceT<Material>("");
        var skinParams = ScriptableObject.CreateInstance<SkinDefParams>(); skinParams.name = SkinName + "Params";
        skinParams.rendererInfos = new[] { bread };
        // The replacement targets the same body renderer and gives it the cloned mesh.
        skinParams.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = target, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>("") } };
        skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = SkinName;
        skin.nameToken = "ECLIPSEPLAYTEST_SEEKER_E7_BREADITATION";
        LanguageAPI.Add(skin.nameToken, "Seeker - Breaditation (Playtest)");
        var icon = Texture(Path.Combine(folder, "icon.png"));
        // The sprite covers the whole icon texture and has its pivot at the center.
        skin.icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
        skin.unlockableDef = null; skin.rootObject = model; skin.baseSkins = new[] { baseSkin }; skin.skinDefParams = skinParams;
      } catch { shapes.Dispose(); throw; }
      // The body model and the lobby display each get one theme host and one bounds component;
      // components already present are not added again.
      foreach (var root in new[] { model, display }) {
        if (!root.GetComponent<BreadThemeHost>()) root.AddComponent<BreadThemeHost>();
        if (!root.GetComponent<BreaditationBounds>()) root.AddComponent<BreaditationBounds>();
      }
      // The component goes on the ghost prefab itself, so every cyclone ghost spawned from it
      // carries it.
      if (!cycloneProjectile.ghostPrefab.GetComponent<BreadCycloneGhost>()) cycloneProjectile.ghostPrefab.AddComponent<BreadCycloneGhost>();
      // Shapes becomes non-null here, and from then on ProjectileStart acts.
      Shapes = shapes; BodyMesh = mesh; CycloneIndex = cycloneProjectile.catalogIndex; ActiveSkin = skin;
      // The skin is appended last, so a failure above leaves the stock list untouched.
      controller.skins = controller.skins.Append(skin).ToArray(); registered = true; SyncDisplay();
      Logger.LogInfo("ECLIPSEPLAYTEST_SEEKER_E7_REGISTERED skin=" + SkinName + " cyclone=" + CycloneIndex + " version=" + Version);
    }
    /// <summary>
    /// When the ContentManager collects providers, BreadEffectContent is added as one of them.
    /// </summary>
    void AddContentProvider(ContentManager.AddContentPackProviderDelegate add) { add(new BreadEffectContent()); }
    /// <summary>
    /// Called on application load, on main menu init and after registration; does nothing before
    /// registration succeeds. The display gets its own copy of the model's array.
    /// </summary>
    void SyncDisplay() {
      if (!registered || !display || !model) return;
      // If the display has no ModelSkinController, one is added.
      var target = display.GetComponent<ModelSkinController>() ?? display.AddComponent<ModelSkinController>();
      target.skins = (SkinDef[])model.GetComponent<ModelSkinController>().skins.Clone();
      Logger.LogInfo("ECLIPSEPLAYTEST_SEEKER_E7_DISPLAY_READY skins=" + target.skins.Length);
    }
    /// <summary>
    /// The native Start (which spawns the ghost) runs first. The cyclone's ghost is left to
    /// BreadCycloneGhost; other ghosts of a wearer's projectiles hide their meshes behind a spinning loaf.
    /// </summary>
    void ProjectileStart(On.RoR2.Projectile.ProjectileController.orig_Start orig, ProjectileController self) {
      orig(self);
      // Exits before registration, for the cyclone, for a projectile with no ghost or owner, and
      // when BreadImpactRouting.Own rejects the owner's CharacterBody.
      if (!self || Shapes == null || self.catalogIndex == CycloneIndex || !self.ghost || !self.owner || !BreadImpactRouting.Own(self.owner.GetComponent<CharacterBody>())) return;
      var ghost = self.ghost.gameObject;
      // A ghost that already has the visual is skipped, so a repeated Start does not stack loaves.
      if (ghost.GetComponent<BreadGhostVisual>()) return;
      var visual = ghost.AddComponent<BreadGhostVisual>();
      // Every mesh and skinned mesh renderer under the ghost is collected, inactive ones included.
      visual.NativeMeshes = ghost.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
      visual.Bread = Shapes.Attach(ghost.transform, "loaf", 1.2f, Vector3.zero).transform;
      visual.Spin = true;
    }
    /// <summary>
    /// Builds a mipmapped sRGB texture. A missing file throws from ReadAllBytes, and an image that
    /// will not decode throws below.
    /// </summary>
    static Texture2D Texture(string path) {
      // LoadImage resizes the 2x2 placeholder to the decoded image.
      var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = Path.GetFileName(path), anisoLevel = 4, filterMode = FilterMode.Trilinear };
      // Passing false as the second argument keeps the texture readable after loading.
      if (!t.LoadImage(File.ReadAllBytes(path), false)) throw new InvalidDataException("Breaditation image decode failed " + path);
      return t;
    }
    /// <summary>
    /// Reverses every subscription made in Awake. The static instance is cleared only if it still
    /// points at this plugin.
    /// </summary>
    void OnDestroy() {
      RoR2Application.onLoad -= SyncDisplay;
      MainMenuController.OnMainMenuInitialised -= SyncDisplay;
      ContentManager.collectContentPackProviders -= AddContentProvider;
      On.RoR2.Projectile.ProjectileController.Start -= ProjectileStart;
      routing?.Dispose(); routing = null;
      if (instance == this) instance = null;
    }
  }
}
