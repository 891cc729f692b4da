/*
 * Adds custom skin tiers to the Loader survivor. The skin data comes from a JSON manifest,
 * per-tier rig files, binary meshes and PNG textures in the plugin's folder. Awake hooks catalog
 * initialization. The Initialize coroutine then drives Register, which validates every file and
 * clones the Loader's native material and renderer setup for each tier. It appends the new
 * SkinDefs to the body model's skin controller and fills the static lookup tables. SyncDisplay
 * copies the resulting skin list onto the character-select display. The ProjectileController.Start
 * hook attaches a visual component to the three Loader projectiles recorded during registration.
 */
using BepInEx;
using HG;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Projectile;
using RoR2.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace Eclipse.LoaderSkins
{
    [BepInPlugin(Guid,"Eclipse Loader Skins (Private Playtest)",Version)]
    [BepInDependency(R2API.R2API.PluginGUID)]
    [BepInDependency(LanguageAPI.PluginGUID)]
    public sealed class LoaderCollection:BaseUnityPlugin
    {
        /// <summary>
        /// Version is also written into the final registration log line.
        /// </summary>
        public const string Guid="eclipseplaytest.loader.collection",Version="0.1.3";
        /// <summary>
        /// Set in Awake so the static initializer can reach this plugin. It is cleared in OnDestroy
        /// only if it still points at this object.
        /// </summary>
        static LoaderCollection instance;
        string folder;
        /// <summary>
        /// Absolute realtimeSinceStartup value after which any pending Addressables load throws a
        /// TimeoutException.
        /// </summary>
        float deadline;
        GameObject model,display;
        bool registered;
        /// <summary>
        /// Filled only after every tier has passed validation. Keys are each tier's body mesh and
        /// skinId, so a second registration would throw on Add.
        /// </summary>
        public static readonly Dictionary<Mesh,LoaderDefinition> ByMesh=new Dictionary<Mesh,LoaderDefinition>();
        public static readonly Dictionary<string,LoaderDefinition> BySkin=new Dictionary<string,LoaderDefinition>();
        /// <summary>
        /// Maps a projectile catalog index to the prefab name that ProjectileStart passes to
        /// LoaderProjectileVisual.Configure.
        /// </summary>
        public static readonly Dictionary<int,string> ProjectileKinds=new Dictionary<int,string>();
        /// <summary>
        /// Every handle created by Load is kept here.
        /// </summary>
        readonly List<AsyncOperationHandle>handles=new List<AsyncOperationHandle>();
        
        void Awake()
        {
            instance=this;
            folder=Path.GetDirectoryName(Info.Location);
            // Registers this type as a dependency of SkinCatalog's initializer, so the skins
            // appended in Register are present before that catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog),typeof(LoaderCollection));
            // SyncDisplay does nothing until registration has finished, so subscribing this early
            // is harmless.
            RoR2Application.onLoad+=SyncDisplay;
            MainMenuController.OnMainMenuInitialised+=SyncDisplay;
            On.RoR2.Projectile.ProjectileController.Start+=ProjectileStart;
        }
        
        /// <summary>
        /// Runs after the body, survivor and projectile catalogs, because Register looks up
        /// LoaderBody, its SurvivorDef and projectile catalog indices.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog),typeof(SurvivorCatalog),typeof(ProjectileCatalog))]
        static IEnumerator Initialize()
        {
            // If Awake never ran, there is no plugin instance and registration is skipped
            // silently.
            if(!instance)yield break;
            // Allows 90 seconds of real time for all asset loads combined, for example from t=12s
            // until t=102s.
            instance.deadline=Time.realtimeSinceStartup+90f;
            var r=instance.Register();
            bool ok;
            // C# forbids yield return inside a try that has a catch, so Register is stepped by
            // hand. Only MoveNext is wrapped, which logs any failure and ends initialization
            // instead of letting the exception escape.
            try{ok=r.MoveNext();}catch(Exception e){instance.Logger.LogError("ECLIPSE_LOADER_REGISTRATION_FAILED "+e);yield break;}
            while(ok){yield return r.Current;try{ok=r.MoveNext();}catch(Exception e){instance.Logger.LogError("ECLIPSE_LOADER_REGISTRATION_FAILED "+e);yield break;}}
        }
        
        /// <summary>
        /// Polls the async load once per frame. The result is passed to the callback because an
        /// iterator cannot return a value; callers read it back through a captured local.
        /// </summary>
        IEnumerator Load<T>(object key,Action<T>set) where T:UnityEngine.Object
        {
            var op=Addressables.LoadAssetAsync<T>(key);
            handles.Add(op);
            while(!op.IsDone)
            {
                if(Time.realtimeSinceStartup>deadline)throw new TimeoutException("Loader asset loading exceeded deadline");
                yield return null;
            }
            // A load that completes with a null or destroyed asset counts as a failure, just like
            // a timeout.
            if(!op.Result)throw new InvalidDataException("Missing Loader native asset "+key);
            set(op.Result);
        }
        
        IEnumerator Register()
        {
            var manifest=JsonUtility.FromJson<Manifest>(File.ReadAllText(Path.Combine(folder,"loader-collection.json")));
            // The manifest must declare schema 1 and contain between one and eight tiers. Anything
            // else aborts before any game object is touched.
            if(manifest==null||manifest.schema!=1||manifest.tiers==null||manifest.tiers.Length<1||manifest.tiers.Length>8)
                throw new InvalidDataException("Loader collection manifest");
            var prefab=BodyCatalog.FindBodyPrefab("LoaderBody");
            if(!prefab)throw new InvalidOperationException("LoaderBody missing");
            model=prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            var survivor=SurvivorCatalog.FindSurvivorDefFromBody(prefab);
            if(!survivor||!survivor.displayPrefab)throw new InvalidOperationException("Loader display missing");
            // The display's CharacterModel may sit on an inactive child, hence includeInactive.
            display=survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject;
            var controller=model.GetComponent<ModelSkinController>();
            // Skin 0 is treated as the base skin. Its parameters supply the renderer list and
            // material that every tier copies.
            if(!controller||controller.skins.Length==0)throw new InvalidOperationException("Loader skins missing");
            SkinDef baseSkin=controller.skins[0];
            SkinDefParams baseParams=baseSkin.skinDefParams;
            // When the base skin's parameters are not already referenced directly, they are loaded
            // from their address.
            if(!baseParams)for(var l=Load<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey,v=>baseParams=v);l.MoveNext();)yield return l.Current;
            // Single throws unless exactly one renderer is named PilotFemaleMesh. That renderer is
            // the one whose mesh and material each tier replaces.
            SkinnedMeshRenderer target=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model,true,baseParams).Single(r=>r.name=="PilotFemaleMesh");
            CharacterModel.RendererInfo old=baseParams.rendererInfos.First(r=>r.renderer==target);
            Material nativeMaterial=old.defaultMaterial;
            if(!nativeMaterial)for(var l=Load<Material>(old.defaultMaterialAddress.RuntimeKey,v=>nativeMaterial=v);l.MoveNext();)yield return l.Current;
            // The material must exist and carry a shader, because every tier material is
            // constructed as a copy of it.
            if(!nativeMaterial||!nativeMaterial.shader)throw new InvalidOperationException("Loader native material unavailable");
            var skins=new List<SkinDef>(controller.skins);
            var defs=new List<LoaderDefinition>();
            var seen=new HashSet<int>();
            foreach(var t in manifest.tiers)
            {
                // Each tier number must be between 1 and 8, appear only once, and live in a folder
                // named after it. For example, tier 3 must use folder "e3".
                if(t.tier<1||t.tier>8||!seen.Add(t.tier)||t.folder!="e"+t.tier||String.IsNullOrEmpty(t.name))
                    throw new InvalidDataException("Loader tier identity");
                string dir=Path.Combine(folder,t.folder);
                var rig=JsonUtility.FromJson<LoaderRig>(File.ReadAllText(Path.Combine(dir,"rig.json")));
                ValidateRig(rig,t.tier);
                var d=new LoaderDefinition{Tier=t.tier,Name=t.name,Rig=rig};
                d.Body=ReadMesh(Path.Combine(dir,"body.meshbin"),rig);
                d.Hook=ReadMesh(Path.Combine(dir,"hook.meshbin"),null);
                d.Yank=ReadMesh(Path.Combine(dir,"yank.meshbin"),null);
                d.Pylon=ReadMesh(Path.Combine(dir,"pylon.meshbin"),null);
                // The copy keeps the native shader and its properties. The lines that follow
                // override the albedo, reset color and normal strength, and disable emission,
                // flowmap, limb-removal and forced-specular.
                d.Material=new Material(nativeMaterial){name="matEclipseLoaderE"+t.tier};
                var m=d.Material;
                m.SetTexture("_MainTex",Texture(Path.Combine(dir,"albedo.png")));
                m.SetColor("_Color",Color.white);
                m.SetFloat("_NormalStrength",0f);
                // Only tier 5 gets the glossier values (smoothness 0.65, specular 0.45). All other
                // tiers use 0.12 and 0.18.
                m.SetFloat("_Smoothness",t.tier==5?.65f:.12f);
                m.SetFloat("_SpecularStrength",t.tier==5?.45f:.18f);
                m.SetFloat("_SpecularExponent",8f);
                m.SetFloat("_EmPower",0f);m.SetTexture("_EmTex",Texture2D.blackTexture);
                m.DisableKeyword("FLOWMAP");m.SetFloat("_FlowmapOn",0f);
                m.SetFloat("_FlowEmissionStrength",0f);
                m.DisableKeyword("LIMBREMOVAL");m.SetFloat("_LimbRemovalOn",0f);
                m.DisableKeyword("FORCE_SPEC");m.SetFloat("_ForceSpecOn",0f);
                // A zero-vertex mesh that replaces the two companion renderers, so only the tier
                // body mesh is drawn.
                var empty=new Mesh{name="EclipseLoaderE"+t.tier+"EmptyNativeCompanions"};
                empty.vertices=Array.Empty<Vector3>();empty.triangles=Array.Empty<int>();
                // Cloning the array keeps the edit to the target entry out of the base skin's own
                // renderer list.
                var infos=(CharacterModel.RendererInfo[])baseParams.rendererInfos.Clone();
                for(int i=0;i<infos.Length;i++)if(infos[i].renderer==target)
                {
                    infos[i].defaultMaterial=m;
                    infos[i].defaultMaterialAddress=new AssetReferenceT<Material>("");
                }
                var replacements=new List<SkinDefParams.MeshReplacement>();
                foreach(var r in EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model,true,baseParams))
                    if(r==target||r.name=="LoaderMechMesh"||r.name=="PilotFemaleFoldedOverJumpsuit")
                        replacements.Add(new SkinDefParams.MeshReplacement{renderer=r,
                            mesh=r==target?d.Body:empty,meshAddress=new AssetReferenceT<Mesh>("")});
                // Exactly three renderers must match: the target and the two named companions. A
                // missing or duplicated name aborts registration.
                if(replacements.Count!=3)throw new InvalidOperationException("Unexpected Loader companion set");
                var parameters=ScriptableObject.CreateInstance<SkinDefParams>();
                parameters.rendererInfos=infos;parameters.meshReplacements=replacements.ToArray();
                var skin=ScriptableObject.CreateInstance<SkinDef>();
                skin.name=rig.skinId;skin.nameToken="ECLIPSE_LOADER_E"+t.tier;
                LanguageAPI.Add(skin.nameToken,t.name+" (Playtest)");
                // The base skin is listed in baseSkins, and the skin has no unlockable.
                skin.rootObject=model;skin.baseSkins=new[]{baseSkin};skin.skinDefParams=parameters;skin.unlockableDef=null;
                var icon=Texture(Path.Combine(dir,"icon.png"));
                skin.icon=Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f));
                d.Marker=new SkinDefMarker{Skin=skin};
                defs.Add(d);
                // The check covers both the native skins and tiers added earlier in this loop,
                // since all of them end up in one controller array.
                if(skins.Any(s=>s&&s.name==skin.name))throw new InvalidOperationException("Duplicate Loader skin "+skin.name);
                skins.Add(skin);
            }
            foreach(var obj in new[]{model,display})
            {
                // Both the body model and the display model must expose one PilotFemaleMesh
                // renderer with exactly 136 bones. For every tier, bone i's name must equal rig
                // bone i's name, because tier meshes store weights by bone index.
                var renderer=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(obj,true,null).Single(x=>x.name=="PilotFemaleMesh");
                foreach(var d in defs)
                    for(int i=0;i<136;i++)
                        if(renderer.bones.Length!=136||!renderer.bones[i]||renderer.bones[i].name!=d.Rig.bones[i].name)
                            throw new InvalidOperationException("Loader ordered native bone mismatch "+i);
            }
            
            // These three prefabs are loaded only to read their catalog indices for
            // ProjectileKinds.
            string[] names={"LoaderHook","LoaderYankHook","LoaderPylon"};
            foreach(var name in names)
            {
                GameObject p=null;
                for(var l=Load<GameObject>("RoR2/Base/Loader/"+name+".prefab",v=>p=v);l.MoveNext();)yield return l.Current;
                var pc=p.GetComponent<ProjectileController>();
                if(!pc)throw new InvalidOperationException("Loader projectile controller missing");
                ProjectileKinds[pc.catalogIndex]=name;
            }
            foreach(var obj in new[]{model,display})
            {
                // An existing LoaderVisualRig is reused, so running this twice does not add a
                // second component.
                var h=obj.GetComponent<LoaderVisualRig>()??obj.AddComponent<LoaderVisualRig>();
                h.Configure(EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(obj,true,null).Single(r=>r.name=="PilotFemaleMesh"));
            }
            foreach(var d in defs)
            {
                // Both tables are written only after all tiers, bone checks and projectile lookups
                // have succeeded.
                ByMesh.Add(d.Body,d);BySkin.Add(d.Rig.skinId,d);
                instance.Logger.LogInfo("ECLIPSE_LOADER_TIER_READY tier="+d.Tier+" name="+d.Name);
            }
            // registered must be set before SyncDisplay, or its guard would return early and the
            // display would keep its old skin list.
            controller.skins=skins.ToArray();registered=true;SyncDisplay();
            instance.Logger.LogInfo("ECLIPSE_LOADER_REGISTERED count="+defs.Count+" version="+Version);
        }
        
        void SyncDisplay()
        {
            // Does nothing before registration, or if either model has gone.
            if(!registered||!display||!model)return;
            (display.GetComponent<ModelSkinController>()??display.AddComponent<ModelSkinController>()).skins=
                (SkinDef[])model.GetComponent<ModelSkinController>().skins.Clone();
        }
        
        /// <summary>
        /// The original Start runs first. The visual is attached only for projectiles whose catalog
        /// index was recorded during registration, and an existing component is reused.
        /// </summary>
        void ProjectileStart(On.RoR2.Projectile.ProjectileController.orig_Start orig,ProjectileController self)
        {
            orig(self);
            if(!self||!ProjectileKinds.ContainsKey(self.catalogIndex))return;
            var v=self.GetComponent<LoaderProjectileVisual>()??self.gameObject.AddComponent<LoaderProjectileVisual>();
            v.Configure(self,ProjectileKinds[self.catalogIndex]);
        }
        
        static Texture2D Texture(string path)
        {
            // The 2x2 size is replaced by LoadImage with the decoded image dimensions. Mipmaps are
            // enabled and the texture is treated as sRGB (linear=false).
            var t=new Texture2D(2,2,TextureFormat.RGBA32,true,false);
            t.anisoLevel=4;t.filterMode=FilterMode.Trilinear;
            if(!ImageConversion.LoadImage(t,File.ReadAllBytes(path),false))throw new InvalidDataException("Loader image decode failed");
            return t;
        }
        
        static void ValidateRig(LoaderRig r,int tier)
        {
            // The rig must match the tier it was loaded for. For example, tier 2 requires tier=2
            // and skinId "EclipseLoaderE2", with exactly 136 bones.
            if(r==null||r.schema!=1||r.tier!=tier||r.skinId!="EclipseLoaderE"+tier||r.bones==null||r.bones.Length!=136)
                throw new InvalidDataException("Loader rig identity");
            var names=new HashSet<string>();
            for(int i=0;i<r.bones.Length;i++)
            {
                var b=r.bones[i];
                // Bone names must be unique. Each parent index must be -1 (a root) or an earlier
                // bone, so parents always precede their children.
                if(b==null||!names.Add(b.name)||b.parent>=i||b.parent<-1)throw new InvalidDataException("Loader rig hierarchy");
                foreach(var v in new[]{b.position,b.scale,b.nativePosition,b.nativeScale})
                    if(v==null||v.Length!=3||v.Any(x=>Single.IsNaN(x)||Single.IsInfinity(x)))throw new InvalidDataException("Loader rig vector");
                foreach(var q in new[]{b.rotation,b.nativeRotation})
                    if(q==null||q.Length!=4||q.Any(x=>Single.IsNaN(x)||Single.IsInfinity(x))||Math.Abs(q.Sum(x=>x*x)-1)>.005)
                        throw new InvalidDataException("Loader rig quaternion");
                if(b.bindpose==null||b.bindpose.Length!=16||b.bindpose.Any(x=>Single.IsNaN(x)||Single.IsInfinity(x))||
                   b.nativeScale.Any(x=>Math.Abs(x)<.000001))
                    throw new InvalidDataException("Loader rig bind pose");
            }
        }
        
        static Mesh ReadMesh(string path,LoaderRig rig)
        {
            using(var reader=new BinaryReader(File.OpenRead(path)))
            {
                // File layout: a 4-character signature, then vertex, index and bone counts, then
                // length-prefixed UTF-8 bone names, then 64-byte vertices, then int32 indices.
                if(new string(reader.ReadChars(4))!="PWE1")throw new InvalidDataException("Loader mesh signature");
                int vc=reader.ReadInt32(),ic=reader.ReadInt32(),bc=reader.ReadInt32();
                // Skinned body meshes must list the rig's 136 bones. Projectile meshes (rig null)
                // must list exactly one bone, named "root".
                if(vc<3||vc>200000||ic<3||ic>1200000||ic%3!=0||bc!=(rig==null?1:136))throw new InvalidDataException("Loader mesh dimensions");
                for(int i=0;i<bc;i++){int n=reader.ReadInt32();if(n<1||n>128)throw new InvalidDataException("Loader bone length");
                    if(Encoding.UTF8.GetString(reader.ReadBytes(n))!=(rig==null?"root":rig.bones[i].name))throw new InvalidDataException("Loader mesh bone slot");}
                // Each vertex has 3+3+2 floats, 4 int32 bone ids and 4 float weights, which is 64
                // bytes. So vc=1000 and ic=3000 require exactly 64000+12000=76000 bytes after the
                // header.
                if(reader.BaseStream.Length-reader.BaseStream.Position!=64L*vc+4L*ic)throw new InvalidDataException("Loader mesh length");
                var vertices=new Vector3[vc];var normals=new Vector3[vc];var uv=new Vector2[vc];
                var weights=new BoneWeight[vc];
                for(int i=0;i<vc;i++)
                {
                    vertices[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                    normals[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                    uv[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                    int[]ids=new int[4];float[]ws=new float[4];
                    // Bone ids must index the declared bone list. With a single root bone, every
                    // id must therefore be 0.
                    for(int k=0;k<4;k++){ids[k]=reader.ReadInt32();if(ids[k]<0||ids[k]>=bc)throw new InvalidDataException("Loader weight bone");}
                    for(int k=0;k<4;k++)ws[k]=reader.ReadSingle();
                    if(!Finite(vertices[i])||!Finite(normals[i])||
                       Single.IsNaN(uv[i].x+uv[i].y)||Single.IsInfinity(uv[i].x+uv[i].y)||
                       Math.Abs(normals[i].magnitude-1)>.002||ws.Any(x=>Single.IsNaN(x)||Single.IsInfinity(x)||x<0)||
                       Math.Abs(ws.Sum()-1)>.002)throw new InvalidDataException("Loader vertex attributes");
                    weights[i]=new BoneWeight{boneIndex0=ids[0],boneIndex1=ids[1],boneIndex2=ids[2],boneIndex3=ids[3],
                        weight0=ws[0],weight1=ws[1],weight2=ws[2],weight3=ws[3]};
                }
                var triangles=new int[ic];
                for(int i=0;i<ic;i++){triangles[i]=reader.ReadInt32();if(triangles[i]<0||triangles[i]>=vc)throw new InvalidDataException("Loader mesh index");}
                // 32-bit indices allow meshes above 65535 vertices, since up to 200000 are
                // accepted.
                var mesh=new Mesh{name=Path.GetFileName(path),indexFormat=UnityEngine.Rendering.IndexFormat.UInt32,
                    vertices=vertices,normals=normals,uv=uv,triangles=triangles};
                // Only the body mesh receives bone weights and bind poses. Projectile meshes keep
                // their validated weights unused.
                if(rig!=null)
                {
                    mesh.boneWeights=weights;
                    var bindposes=new Matrix4x4[bc];
                    // Bind pose element [r,c] is read from index r*4+c, so the 16 rig values are
                    // in row-major order.
                    for(int i=0;i<bc;i++)for(int r=0;r<4;r++)for(int c=0;c<4;c++)bindposes[i][r,c]=rig.bones[i].bindpose[r*4+c];
                    mesh.bindposes=bindposes;
                }
                mesh.RecalculateBounds();mesh.RecalculateTangents();
                return mesh;
            }
        }
        
        /// <summary>
        /// Summing the components catches any NaN component, and any infinite one, since infinities
        /// yield an infinite or NaN sum.
        /// </summary>
        static bool Finite(Vector3 v){return !Single.IsNaN(v.x+v.y+v.z)&&!Single.IsInfinity(v.x+v.y+v.z);}
        /// <summary>
        /// Unsubscribes everything Awake subscribed.
        /// </summary>
        void OnDestroy()
        {
            RoR2Application.onLoad-=SyncDisplay;
            MainMenuController.OnMainMenuInitialised-=SyncDisplay;
            On.RoR2.Projectile.ProjectileController.Start-=ProjectileStart;
            if(instance==this)instance=null;
        }
        
        /// <summary>
        /// Deserialized with JsonUtility, so the public field names must match the JSON keys.
        /// </summary>
        [Serializable]public sealed class Manifest{public int schema;public Tier[]tiers;}
        [Serializable]public sealed class Tier{public int tier;public string name;public string folder;}
    }
}
