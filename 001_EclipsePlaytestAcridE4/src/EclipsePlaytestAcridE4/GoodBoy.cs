/*
 * Adds a "Good Boy (Playtest)" skin to Acrid's (CrocoBody) skin list. It loads a JSON manifest and
 * the hash-checked motion, attachment, mesh and image files from the plugin folder, then resolves
 * the native skin's mesh and material, loading them through Addressables if needed. It then
 * prepares the gameplay and lobby display models and appends a new SkinDef to both skin
 * controllers. Unity objects created along the way are tracked and destroyed if registration does
 * not commit. Display-model skins are re-synced on load and each time the main menu initialises.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Eclipse.AdvancedSkins;
using RoR2;
using RoR2.UI.MainMenu;
using R2API;
using R2API.Utils;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace EclipsePlaytestAcridE4
{
  [BepInPlugin(Guid,"Acrid - Good Boy (Playtest)",Version)]
  [BepInDependency("com.bepis.r2api",BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("com.bepis.r2api.language",BepInDependency.DependencyFlags.HardDependency)]
  public sealed class GoodBoy:BaseUnityPlugin
  {
    public const string Guid="eclipseplaytest.acrid.e4",Version="0.1.2",SkinId="EclipsePlaytestAcridE4GoodBoy";
    /// <summary>
    /// registryCommitted is set once the advanced-skin definition is in the registry, and
    /// registered once the skin arrays are swapped; either flag stops ReleaseUncommitted from
    /// tearing down what was built.
    /// </summary>
    static GoodBoy instance; string folder; float deadline; bool registered,registryCommitted;
    GameObject modelPrefab,displayModelPrefab; Mesh nativeMesh; Material nativeMaterial; AssetManifest manifest;
    IDisposable registration;
    /// <summary>
    /// Unity objects created during Register through Own; ReleaseUncommitted destroys them if
    /// registration never commits.
    /// </summary>
    readonly List<UnityEngine.Object> pendingObjects=new List<UnityEngine.Object>();
    /// <summary>
    /// Addressables handles opened during Register, kept so they can be released on failure.
    /// </summary>
    readonly List<AsyncOperationHandle> retainedAssets=new List<AsyncOperationHandle>();
    /// <summary>
    /// Plain serializable classes so JsonUtility can fill their public fields from the manifest and
    /// attachment JSON.
    /// </summary>
    [Serializable] public sealed class AssetFile{public string file,sha256;}
    [Serializable] public sealed class AssetManifest{public int schema;public string skinId,revision;public AssetFile mesh,motion,albedo,attachments,icon;public string[] nativeBoneNames;}
    [Serializable] public sealed class AttachmentsFile{public int schema;public string skinId;public SkinItemAttachmentRule[] rules;}
    void Awake()
    {
      instance=this;folder=Path.GetDirectoryName(Info.Location);
      // Makes SkinCatalog's system initializer depend on this type's initializer, so
      // InitializeSkin is ordered ahead of it.
      SystemInitializerInjector.InjectDependency(typeof(SkinCatalog),typeof(GoodBoy));
      RoR2Application.onLoad+=SyncDisplaySkins;MainMenuController.OnMainMenuInitialised+=SyncDisplaySkins;
    }
    /// <summary>
    /// Runs after the body and survivor catalogs, because Register looks up CrocoBody and its
    /// survivor display.
    /// </summary>
    [SystemInitializer(typeof(BodyCatalog),typeof(SurvivorCatalog))]
    static IEnumerator InitializeSkin()
    {
      if(!instance)yield break;
      // Gives the whole registration 45 real-time seconds, but the limit is only checked while
      // waiting on Addressables loads.
      instance.deadline=Time.realtimeSinceStartup+45f;
      var routine=instance.Register();
      // MoveNext is driven by hand because a yield cannot sit inside a try with a catch; any
      // exception is logged and ends the routine instead of escaping into startup.
      try{while(true){bool more;try{more=routine.MoveNext();}catch(Exception ex){instance.Logger.LogError("ACRID_E4_REGISTRATION_FAILED "+ex);break;}
          if(!more)break;yield return routine.Current;}}
      finally{(routine as IDisposable)?.Dispose();if(instance)instance.ReleaseUncommitted();}
    }
    IEnumerator Register()
    {
      manifest=JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder,"animal-assets.json")));
      // The manifest must declare 94 native bone names; the same count is checked against the
      // native mesh bindposes and each template's bone array.
      if(manifest==null||manifest.schema!=1||manifest.skinId!=SkinId||string.IsNullOrWhiteSpace(manifest.revision)||manifest.nativeBoneNames==null||manifest.nativeBoneNames.Length!=94)
        throw new InvalidDataException("Invalid animal asset identity");
      MotionBank bank;
      using(var mf=new MemoryStream(ReadAsset(manifest.motion),false))bank=MotionBank.Read(mf);
      if(bank.SkinId!=SkinId)throw new InvalidDataException("Motion identity mismatch");
      bank.Find("idle");CrocoStateMotionSource.ValidateBank(bank);GaitCalibration gait=AnimalGait(bank);
      var attachments=JsonUtility.FromJson<AttachmentsFile>(Encoding.UTF8.GetString(ReadAsset(manifest.attachments)));
      if(attachments==null||attachments.schema!=1||attachments.skinId!=SkinId)throw new InvalidDataException("Attachment profile identity mismatch");
      var attachmentProfile=new SkinItemAttachmentProfile(attachments.rules,bank);
      Mesh loadedMesh;
      // The mesh is read against the motion bank, so the bank must be loaded first.
      using(var mf=new MemoryStream(ReadAsset(manifest.mesh),false))loadedMesh=Own(SkinMesh.Read(mf,bank));
      var albedo=Own(new Texture2D(2,2,TextureFormat.RGBA32,true,false){name="GoodBoyAlbedo",filterMode=FilterMode.Trilinear,anisoLevel=4});
      if(!ImageConversion.LoadImage(albedo,ReadAsset(manifest.albedo),false))throw new InvalidDataException("Invalid animal albedo");
      var icon=Own(new Texture2D(2,2,TextureFormat.RGBA32,false,false));
      if(!ImageConversion.LoadImage(icon,ReadAsset(manifest.icon),false))throw new InvalidDataException("Invalid animal icon");
      var body=BodyCatalog.FindBodyPrefab("CrocoBody");
      if(!body||!body.GetComponent<ModelLocator>())throw new InvalidOperationException("Croco body unavailable");
      modelPrefab=body.GetComponent<ModelLocator>().modelTransform.gameObject;
      var source=modelPrefab.GetComponent<ModelSkinController>();
      if(!source||source.skins==null||source.skins.Length==0)throw new InvalidOperationException("Native Croco skins unavailable");
      // If a skin with this name is already present, the routine ends without setting either flag,
      // so the objects loaded above are destroyed in the finally block.
      if(source.skins.Any(s=>s&&s.name==SkinId))yield break;
      var nativeSkin=source.skins[0];var p=nativeSkin.skinDefParams;
      // When the native skin holds only an address, the parameters are loaded asynchronously,
      // yielding one frame per poll until done or past the deadline.
      if(!p&&nativeSkin.skinDefParamsAddress!=null&&nativeSkin.skinDefParamsAddress.RuntimeKeyIsValid()){
        var request=Addressables.LoadAssetAsync<SkinDefParams>(nativeSkin.skinDefParamsAddress.RuntimeKey);retainedAssets.Add(request);
        while(!request.IsDone){CheckDeadline();yield return null;}p=request.Result;
      }
      if(!p)throw new InvalidOperationException("Native skin parameters unavailable");
      var nativeRenderers=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab,true,p);
      // Single throws unless exactly one renderer is named CrocoMesh.
      var targetRenderer=nativeRenderers.Single(r=>r.name=="CrocoMesh");
      var meshReplacement=p.meshReplacements.FirstOrDefault(r=>r.renderer==targetRenderer);nativeMesh=meshReplacement.mesh;
      if(!nativeMesh&&meshReplacement.meshAddress!=null&&meshReplacement.meshAddress.RuntimeKeyIsValid()){
        var request=Addressables.LoadAssetAsync<Mesh>(meshReplacement.meshAddress.RuntimeKey);retainedAssets.Add(request);
        while(!request.IsDone){CheckDeadline();yield return null;}nativeMesh=request.Result;
      }
      // If neither the replacement entry nor its address gives a mesh, the renderer's current
      // shared mesh is used.
      if(!nativeMesh)nativeMesh=targetRenderer.sharedMesh;
      if(!nativeMesh||nativeMesh.bindposes.Length!=94)throw new InvalidOperationException("Native fallback mesh invalid");
      var fallbackRenderer=p.rendererInfos.First(r=>r.renderer==targetRenderer);nativeMaterial=fallbackRenderer.defaultMaterial;
      if(!nativeMaterial&&fallbackRenderer.defaultMaterialAddress!=null&&fallbackRenderer.defaultMaterialAddress.RuntimeKeyIsValid()){
        var request=Addressables.LoadAssetAsync<Material>(fallbackRenderer.defaultMaterialAddress.RuntimeKey);retainedAssets.Add(request);
        while(!request.IsDone){CheckDeadline();yield return null;}nativeMaterial=request.Result;
      }
      if(!nativeMaterial||!nativeMaterial.shader)throw new InvalidOperationException("Native fallback material invalid");
      var survivor=SurvivorCatalog.FindSurvivorDefFromBody(body);
      if(!survivor||!survivor.displayPrefab)throw new InvalidOperationException("Croco display unavailable");
      var displayModel=survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
      if(!displayModel)throw new InvalidOperationException("Croco display model unavailable");
      // Both the gameplay and display models must carry an Animator and the exact bone slot order
      // from the manifest before anything is changed on them.
      displayModelPrefab=displayModel.gameObject;ValidateTemplate(modelPrefab);ValidateTemplate(displayModelPrefab);
      var spineRenderer=nativeRenderers.Single(r=>r.name=="CrocoSpineMesh");
      // PrepareTemplate captures nativeMesh and nativeMaterial, so it has to run after they are
      // resolved above.
      PrepareTemplate(modelPrefab);PrepareTemplate(displayModelPrefab);
      var displayController=displayModel.GetComponent<ModelSkinController>()??displayModel.gameObject.AddComponent<ModelSkinController>();
      // Cloning the native material keeps its shader and properties; the calls below then swap in
      // the albedo and turn off normal strength, emission, flowmap, forced specular and
      // limb-removal features.
      var material=Own(new Material(nativeMaterial){name="matEclipseAcridE4GoodBoy"});
      material.SetTexture("_MainTex",albedo);material.SetColor("_Color",Color.white);material.SetFloat("_NormalStrength",0);
      material.SetFloat("_Smoothness",0.09f);material.SetFloat("_SpecularStrength",0.15f);material.SetFloat("_SpecularExponent",8);
      material.SetFloat("_EmPower",0);material.SetTexture("_EmTex",Texture2D.blackTexture);material.DisableKeyword("FLOWMAP");material.SetFloat("_FlowmapOn",0);
      material.SetFloat("_FlowEmissionStrength",0);material.DisableKeyword("FORCE_SPEC");material.SetFloat("_ForceSpecOn",0);
      material.DisableKeyword("LIMBREMOVAL");material.SetFloat("_LimbRemovalOn",0);
      var definition=new AdvancedSkinDefinition{Mesh=loadedMesh,Motion=bank,FallbackClip="idle",AirTransitionSeconds=.16f,
        CreatePoseConstraint=motion=>new AnimalContactConstraint(motion),
        CreateAttachments=(renderer,anchor)=>new NativeSkinItemAttachments(renderer,anchor,attachmentProfile),
        CreateEffects=renderer=>new CrocoLeapCosmetics(renderer),
        CreateMotionSource=(animator,motion)=>new CrocoModelMotionSource(animator,motion,true),
        CreateMotionTiming=(renderer,motion)=>new CrocoModelGaitTiming(renderer,motion,gait)};
      // A mesh with no vertices or triangles replaces the spine renderer's mesh, so that renderer
      // draws nothing with this skin.
      var emptySpines=Own(new Mesh{name="EclipseAcridE4EmptySpines"});
      emptySpines.vertices=Array.Empty<Vector3>();emptySpines.triangles=Array.Empty<int>();
      // The renderer info taken from the native params now points at the new material and becomes
      // the only renderer entry of the replacement params.
      fallbackRenderer.defaultMaterial=material;
      fallbackRenderer.defaultMaterialAddress=new AssetReferenceT<Material>("");
      var replacementParams=Own(ScriptableObject.CreateInstance<SkinDefParams>());
      replacementParams.rendererInfos=new[]{fallbackRenderer};
      replacementParams.meshReplacements=new[]{
        new SkinDefParams.MeshReplacement{renderer=targetRenderer,mesh=loadedMesh,meshAddress=new AssetReferenceT<Mesh>("")},
        new SkinDefParams.MeshReplacement{renderer=spineRenderer,mesh=emptySpines,meshAddress=new AssetReferenceT<Mesh>("")}};
      var skin=Own(ScriptableObject.CreateInstance<SkinDef>());skin.name=SkinId;
      skin.nameToken="ECLIPSE_PLAYTEST_ACRID_E4_GOOD_BOY";LanguageAPI.Add(skin.nameToken,"Good Boy (Playtest)");
      // A null unlockable makes the skin available without unlocking, and the native skin is
      // listed as its base skin.
      skin.unlockableDef=null;skin.rootObject=modelPrefab;skin.baseSkins=new[]{nativeSkin};skin.skinDefParams=replacementParams;
      // The sprite covers the whole icon texture with a centred pivot.
      skin.icon=Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f));
      Own(skin.icon);var skins=source.skins.Concat(new[]{skin}).ToArray();
      // The display controller gets its own copy of the array rather than sharing the gameplay
      // controller's instance.
      var displaySkins=(SkinDef[])skins.Clone();
      // Registry commits come before the skin arrays are swapped; once registryCommitted is true,
      // a later exception no longer releases the loaded objects.
      AdvancedSkinRegistry.Register(definition);registryCommitted=true;registration=AdvancedSkinApplications.Register(skin,loadedMesh);
      source.skins=skins;displayController.skins=displaySkins;registered=true;
      Logger.LogInfo("ACRID_E4_REGISTERED revision="+manifest.revision+" customBones="+bank.Bones.Length+" unlocked=true audio=not_integrated items=species_profile_candidate");
    }
    T Own<T>(T value) where T:UnityEngine.Object{pendingObjects.Add(value);return value;}
    void ReleaseUncommitted()
    {
      // Nothing is released once either commit step has happened.
      if(registered||registryCommitted)return;
      registration?.Dispose();registration=null;
      foreach(var asset in retainedAssets)if(asset.IsValid())Addressables.Release(asset);
      retainedAssets.Clear();
      foreach(var obj in pendingObjects)if(obj)UnityEngine.Object.Destroy(obj);
      pendingObjects.Clear();
    }
    static GaitCalibration AnimalGait(MotionBank bank)
    {
      // ReferenceFoot is the index of HindFootL in the bank's bones, or -1 if there is none;
      // walk's cues also serve as the default contact cues.
      var gait=new GaitCalibration{ReferenceFoot=System.Array.FindIndex(bank.Bones,b=>b.Name=="HindFootL"),ContactCues=bank.Find("walk").Cues};
      foreach(var id in new[]{"walk","run","sprint","backpedal","strafe_left","strafe_right"}){
        // Speed is 6.8 for run, 8.4 for sprint and 4.4 otherwise; for example, strafe_left gets
        // travel (4.4, 0, 0) and 0.26 cycles per metre.
        float speed=id=="run"?6.8f:id=="sprint"?8.4f:4.4f;
        // Forward clips travel along negative Y, backpedal along positive Y, and strafe_left and
        // strafe_right along positive and negative X.
        gait.TravelPerCycle.Add(id,id=="backpedal"?new V3(0,speed,0):id=="strafe_left"?new V3(speed,0,0):id=="strafe_right"?new V3(-speed,0,0):new V3(0,-speed,0));
        gait.CyclesPerWorldMetre.Add(id,id=="sprint"?.2f:id=="run"?.23f:.26f);
        gait.ContactCuesByClip.Add(id,bank.Find(id).Cues);
      }
      // Validate checks the filled calibration against the bank before it is returned.
      gait.MaximumCyclesPerSecond=2.8;gait.Acceleration=10;gait.Validate(bank);return gait;
    }
    void CheckDeadline(){if(Time.realtimeSinceStartup>deadline)throw new TimeoutException("Animal asset loading timed out; other startup work continues.");}
    byte[] ReadAsset(AssetFile entry)
    {
      // The entry must be a bare file name with no directory part and no "..", and its hash must
      // be 64 characters, the hex length of a SHA-256 digest.
      if(entry==null||string.IsNullOrWhiteSpace(entry.file)||Path.GetFileName(entry.file)!=entry.file||entry.file.Contains("..")||entry.sha256==null||entry.sha256.Length!=64)
        throw new InvalidDataException("Invalid animal asset manifest entry");
      // Files over 64 × 1024 × 1024 = 67,108,864 bytes are rejected before being read into memory.
      string path=Path.Combine(folder,entry.file);if(new FileInfo(path).Length>64*1024*1024)throw new InvalidDataException("Animal asset too large");
      byte[] data=File.ReadAllBytes(path);
      // The digest is turned into lowercase hex without dashes and compared exactly, so the
      // manifest must store lowercase hex.
      using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant()!=entry.sha256)throw new InvalidDataException("Animal asset hash mismatch: "+entry.file);
      return data;
    }
    void ValidateTemplate(GameObject model)
    {
      var renderer=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model,true).Single(r=>r.name=="CrocoMesh");
      if(!model.GetComponent<Animator>()||renderer.bones.Length!=manifest.nativeBoneNames.Length)throw new InvalidOperationException("Original Croco template is required");
      for(int i=0;i<renderer.bones.Length;i++)if(!renderer.bones[i]||renderer.bones[i].name!=manifest.nativeBoneNames[i])throw new InvalidOperationException("Native bone slot mismatch "+i);
    }
    void PrepareTemplate(GameObject model)
    {
      var existing=model.GetComponent<AdvancedSkinModel>();
      // A model prepared earlier only has Prepare re-run; the bone checks and native capture are
      // skipped.
      if(existing&&existing.HasNativeSnapshot){existing.Prepare();return;}
      var renderer=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model,true).Single(r=>r.name=="CrocoMesh");
      var animator=model.GetComponent<Animator>();
      if(!animator||renderer.bones.Length!=manifest.nativeBoneNames.Length)throw new InvalidOperationException("Animal requires the original Croco skeleton");
      for(int i=0;i<renderer.bones.Length;i++)if(!renderer.bones[i]||renderer.bones[i].name!=manifest.nativeBoneNames[i])throw new InvalidOperationException("Native bone slot mismatch "+i);
      var model2=model.GetComponent<AdvancedSkinModel>()??model.AddComponent<AdvancedSkinModel>();
      // Captures the native renderer, animator, mesh and material as the template the advanced
      // skin works from.
      model2.CaptureNativeTemplate(renderer,animator,nativeMesh,new[]{nativeMaterial});model2.Prepare();
    }
    void SyncDisplaySkins()
    {
      // Does nothing until Register has swapped in the new skin arrays.
      if(!registered)return;
      try
      {
        if(!displayModelPrefab)throw new InvalidOperationException("Prepared animal display was destroyed");
        PrepareTemplate(displayModelPrefab);
        var controller=displayModelPrefab.GetComponent<ModelSkinController>();
        if(!controller)throw new InvalidOperationException("Prepared animal display controller was removed");
        // Copies the gameplay model's current skin list so the lobby display offers the same
        // skins, including the new one.
        controller.skins=(SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
      }
      catch(Exception ex){Logger.LogError("ACRID_E4_DISPLAY_FAILED "+ex);}
    }
    void OnDestroy()
    {
      // Cleanup runs before the event handlers are removed, and the registration handle is
      // disposed even after a commit.
      ReleaseUncommitted();RoR2Application.onLoad-=SyncDisplaySkins;MainMenuController.OnMainMenuInitialised-=SyncDisplaySkins;
      registration?.Dispose();if(instance==this)instance=null;
    }
  }
}
