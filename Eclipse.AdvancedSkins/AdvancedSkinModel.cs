// Advanced skin definitions, their registries, and the model component that wears them on a custom skeleton.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace Eclipse.AdvancedSkins {
/// <summary>A skin's mesh (bone slots = Motion's bones), motion, and factories for the parts created on each activation.</summary>
public sealed class AdvancedSkinDefinition {
  /// <summary>
  /// FallbackClip must exist in Motion. AirTransitionSeconds is how long the pose blends after a
  /// change between grounded and airborne; 0 means the change is instant.
  /// </summary>
  public Mesh Mesh; public MotionBank Motion; public string FallbackClip; public float AirTransitionSeconds;
  /// <summary>
  /// Each factory may be null, and then that part is not created. CreateAttachments is called only
  /// when the model has a ChildLocator.
  /// </summary>
  public Func<Animator,MotionBank,ISkinMotionSource> CreateMotionSource;
  public Func<SkinnedMeshRenderer,MotionBank,ISkinMotionTiming> CreateMotionTiming;
  public Func<MotionBank,ISkinPoseConstraint> CreatePoseConstraint;
  public Func<SkinnedMeshRenderer,ISkinEffectDriver> CreateEffects;
  public Func<SkinnedMeshRenderer,ChildLocator,ISkinEffectDriver> CreateAttachments;
}
public static class AdvancedSkinRegistry {
  /// <summary>
  /// One definition per mesh, shared across the whole process; nothing shown here removes an entry.
  /// </summary>
  static readonly Dictionary<Mesh,AdvancedSkinDefinition> byMesh=new Dictionary<Mesh,AdvancedSkinDefinition>();
  /// <summary>Keyed by mesh; rejects a repeated mesh, a missing fallback clip, bindposes not matching the bank, or a bad air time.</summary>
  public static void Register(AdvancedSkinDefinition definition){
    if(definition==null)throw new ArgumentNullException(nameof(definition));
    if(!definition.Mesh||definition.Motion==null)throw new ArgumentException("Advanced skin needs a mesh and motion");
    // Called only for its check; the clip it returns is not used.
    definition.Motion.Find(definition.FallbackClip);
    if(definition.Mesh.bindposes.Length!=definition.Motion.Bones.Length)throw new ArgumentException("Advanced skin mesh bones do not match its motion");
    // Written as !(x>=0) so that NaN is rejected as well as negative values.
    if(!(definition.AirTransitionSeconds>=0)||!Rig.Finite(definition.AirTransitionSeconds))throw new ArgumentException("Air transition must be finite and not negative");
    // The check comes before Add, so a duplicate leaves the first definition in place.
    if(byMesh.ContainsKey(definition.Mesh))throw new InvalidOperationException("Mesh already registered: "+definition.Mesh.name);byMesh.Add(definition.Mesh,definition);
  }
  internal static AdvancedSkinDefinition Find(Mesh mesh){return mesh&&byMesh.TryGetValue(mesh,out var d)?d:null;}
}
public static class AdvancedSkinApplications {
  static readonly Dictionary<SkinDef,Mesh> bySkin=new Dictionary<SkinDef,Mesh>();
  /// <summary>Ties a skin to a registered advanced mesh until the returned handle is disposed.</summary>
  public static IDisposable Register(SkinDef skin,Mesh mesh){
    // The mesh must already be in AdvancedSkinRegistry, so definitions are registered before skins
    // are tied to them.
    if(!skin)throw new ArgumentNullException(nameof(skin));if(AdvancedSkinRegistry.Find(mesh)==null)throw new InvalidOperationException("Mesh has no advanced skin definition");
    if(bySkin.ContainsKey(skin))throw new InvalidOperationException("Skin already tied: "+skin.name);bySkin.Add(skin,mesh);
    return new Tie(skin,mesh);
  }
  internal static Mesh MeshFor(SkinDef skin){return skin&&bySkin.TryGetValue(skin,out var m)?m:null;}
  sealed class Tie : IDisposable {
    SkinDef skin; readonly Mesh mesh; internal Tie(SkinDef s,Mesh m){skin=s;mesh=m;}
    /// <summary>
    /// Removes the entry only if it still maps to this mesh, then clears skin so a second Dispose
    /// does nothing.
    /// </summary>
    public void Dispose(){if(skin!=null&&bySkin.TryGetValue(skin,out var m)&&m==mesh)bySkin.Remove(skin);skin=null;}
  }
}
/// <summary>On a model (body or display). Wears the advanced skin tied to the model's current skin while the renderer shows its mesh;
/// otherwise, on failure, disable or destroy, the native skeleton comes back.</summary>
public sealed class AdvancedSkinModel : MonoBehaviour {
  /// <summary>
  /// Private but serialized, so a snapshot captured on a prefab is copied into every instance Unity
  /// makes of it.
  /// </summary>
  [SerializeField] SkinnedMeshRenderer nativeRenderer; [SerializeField] Animator nativeAnimator; [SerializeField] Transform[] nativeBones;
  [SerializeField] Transform nativeRootBone; [SerializeField] Bounds nativeBounds; [SerializeField] Mesh nativeMesh; [SerializeField] Material[] nativeMaterials;
  /// <summary>
  /// failedSkin is the skin whose Activate or Frame threw; the model stays native while that skin
  /// is current. logged limits the error log to one per failure until Prepare runs.
  /// </summary>
  AdvancedSkinDefinition active; SkinDef activeSkin,failedSkin; bool logged,first,wasGrounded;
  /// <summary>
  /// pose is this frame's result, previous is the last pose written to the bones, and from is the
  /// start of a running fade.
  /// </summary>
  Transform root; Transform[] bones; PoseMixer mixer; Pose[] pose,previous,from; float fade=1;
  ISkinMotionSource source; ISkinMotionTiming timing; ISkinPoseConstraint constraint; ISkinEffectDriver effects,attachments;
  readonly List<MotionLayer> layers=new List<MotionLayer>(); readonly List<NativeMotionCandidate> candidates=new List<NativeMotionCandidate>();
  /// <summary>
  /// The normalized time of each clip in the last frame; the two dictionaries swap every frame.
  /// </summary>
  Dictionary<MotionClip,float> cueTimes=new Dictionary<MotionClip,float>(),nextCueTimes=new Dictionary<MotionClip,float>();
  public bool HasNativeSnapshot=>nativeRenderer&&nativeAnimator&&nativeMesh&&nativeBones!=null&&nativeBones.Length>0&&nativeMaterials!=null&&nativeMaterials.Length>0;
  internal Transform[] NativeBones=>nativeBones; internal Transform NativeRootBone=>nativeRootBone; internal Transform SkeletonRoot=>root;
  /// <summary>Keeps the native renderer, animator, bones, root bone, bounds and fallback mesh and materials; the renderer must be under this model.</summary>
  public void CaptureNativeTemplate(SkinnedMeshRenderer renderer,Animator animator,Mesh fallbackMesh,Material[] fallbackMaterials){
    if(!renderer||!renderer.transform.IsChildOf(transform))throw new ArgumentException("Native renderer must be under the model");
    if(!animator)throw new ArgumentNullException(nameof(animator));
    var b=renderer.bones;if(b==null||b.Length==0||b.Any(x=>!x))throw new ArgumentException("Native renderer bones missing");
    if(!fallbackMesh||fallbackMesh.bindposes.Length!=b.Length)throw new ArgumentException("Native fallback mesh does not fit the native bones");
    if(fallbackMaterials==null||fallbackMaterials.Length==0||fallbackMaterials.Any(m=>!m))throw new ArgumentException("Native fallback materials missing");
    // Copies of the bones and materials are kept, so later changes to the renderer's arrays do not
    // alter the snapshot.
    nativeRenderer=renderer;nativeAnimator=animator;nativeBones=(Transform[])b.Clone();nativeRootBone=renderer.rootBone;nativeBounds=renderer.localBounds;
    nativeMesh=fallbackMesh;nativeMaterials=(Material[])fallbackMaterials.Clone();
  }
  /// <summary>Checks the snapshot still holds and clears a past failure, so the skin may activate again.</summary>
  public void Prepare(){
    // Throws if any native bone has been destroyed since capture.
    if(!HasNativeSnapshot||nativeBones.Any(x=>!x))throw new InvalidOperationException("Advanced skin model has no intact native snapshot");
    failedSkin=null;logged=false;
  }
  /// <summary>
  /// Returns null when there is no controller or skins array, or when the index is out of range
  /// (for example -1).
  /// </summary>
  SkinDef CurrentSkin(){var c=GetComponent<ModelSkinController>();if(!c||c.skins==null||c.currentSkinIndex<0||c.currentSkinIndex>=c.skins.Length)return null;return c.skins[c.currentSkinIndex];}
  /// <summary>
  /// LateUpdate runs after Unity's animation update, so the animator sampled in Frame already holds
  /// this frame's state.
  /// </summary>
  void LateUpdate(){
    if(!HasNativeSnapshot)return;
    // Switching to a different skin clears the failure, so the failed skin is tried again when it
    // becomes current later.
    var skin=CurrentSkin();if(skin!=failedSkin)failedSkin=null;
    AdvancedSkinDefinition def=null;
    // A definition is used only when the skin is tied to a mesh and the renderer is currently
    // showing that exact mesh.
    if(skin&&failedSkin==null){var mesh=AdvancedSkinApplications.MeshFor(skin);if(mesh&&nativeRenderer.sharedMesh==mesh)def=AdvancedSkinRegistry.Find(mesh);}
    // The skeleton is rebuilt when the definition changes or when the same definition is worn
    // under a different skin.
    if(def!=active||(def!=null&&skin!=activeSkin)){
      Deactivate();
      // If activation fails, Fail restores the native state and the frame is skipped.
      if(def!=null)try{Activate(def,skin);}catch(Exception e){Fail(e,skin);return;}
    }
    if(active!=null)try{Frame();}catch(Exception e){Fail(e,activeSkin);}
  }
  void Activate(AdvancedSkinDefinition def,SkinDef skin){
    active=def;activeSkin=skin;var bank=def.Motion;int n=bank.Bones.Length;
    // The skeleton hangs under the native renderer's transform and moves with it.
    root=new GameObject("AdvancedSkeleton").transform;root.SetParent(nativeRenderer.transform,false);
    bones=new Transform[n];
    // The bank guarantees that each parent comes before its children, so bones[b.Parent] is always
    // built first. Each bone starts in its rest pose.
    for(int i=0;i<n;i++){var b=bank.Bones[i];bones[i]=new GameObject(b.Name).transform;bones[i].SetParent(b.Parent<0?root:bones[b.Parent],false);Write(bones[i],b.Rest);}
    mixer=new PoseMixer(bank,def.FallbackClip);pose=new Pose[n];previous=new Pose[n];from=new Pose[n];fade=1;first=true;cueTimes.Clear();
    // The renderer is rebound to the new bones and root, and takes its bounds from the advanced
    // mesh.
    nativeRenderer.bones=bones;nativeRenderer.rootBone=root;nativeRenderer.localBounds=def.Mesh.bounds;
    // Without a motion source, Frame treats the body as always grounded.
    source=def.CreateMotionSource?.Invoke(nativeAnimator,bank);
    timing=def.CreateMotionTiming?.Invoke(nativeRenderer,bank);
    constraint=def.CreatePoseConstraint?.Invoke(bank);
    effects=def.CreateEffects?.Invoke(nativeRenderer);
    var locator=GetComponent<ChildLocator>();if(locator&&def.CreateAttachments!=null)attachments=def.CreateAttachments(nativeRenderer,locator);
  }
  static void Write(Transform t,Pose p){t.localPosition=p.Position.Unity;t.localRotation=p.Rotation.Unity;t.localScale=p.Scale.Unity;}
  /// <summary>
  /// Each frame samples layers, retimes them, mixes a pose, applies any fade, constrains it, writes
  /// it to the bones, plays cues and then updates effects and attachments.
  /// </summary>
  void Frame(){
    float dt=Time.deltaTime;layers.Clear();candidates.Clear();
    bool grounded=source==null||source.Sample(layers,candidates);
    var arr=layers.ToArray();timing?.Retime(arr,candidates);mixer.Evaluate(arr,pose);
    var presentation=timing as ISkinPresentationOffset;
    // When grounding changes or the timing restarts, the last written pose is copied into from and
    // a fade begins. This is skipped on the first frame, when previous holds nothing.
    if(!first&&(grounded!=wasGrounded||(presentation!=null&&presentation.Restarted))){Array.Copy(previous,from,pose.Length);fade=0;}
    first=false;wasGrounded=grounded;
    // Example: with AirTransitionSeconds 0.25 and dt 0.05, fade rises by 0.2 a frame and reaches 1
    // after five frames. With 0 it jumps straight to 1.
    if(fade<1){fade=active.AirTransitionSeconds>0?Math.Min(1,fade+dt/active.AirTransitionSeconds):1;for(int i=0;i<pose.Length;i++)pose[i]=Pose.Blend(from[i],pose[i],fade);}
    // The constraint runs after the fade, so it works on the blended pose.
    constraint?.Apply(arr,pose,grounded);
    for(int i=0;i<bones.Length;i++)Write(bones[i],pose[i]);
    // previous keeps the pose as written, after the constraint.
    Array.Copy(pose,previous,pose.Length);
    // The presentation offset applies only while grounded, and is reset while airborne or after a
    // restart.
    if(presentation!=null){root.localPosition=grounded?presentation.LocalPresentationOffset:Vector3.zero;if(!grounded||presentation.Restarted)presentation.ResetPresentation();}
    timing?.AdvanceCues(Play);
    nextCueTimes.Clear();
    foreach(var s in arr.SelectMany(l=>l.Samples??new WeightedMotion[0])){
      // Skips null clips, samples weighted under 0.5, clips whose cues the timing owns and clips
      // already seen this frame (the first sample wins).
      if(s?.Clip==null||s.Weight<.5f||(timing!=null&&timing.OwnsCues(s.Clip))||nextCueTimes.ContainsKey(s.Clip))continue;
      nextCueTimes[s.Clip]=s.Time;
      // A clip absent from the last frame only records its time, so it plays no cues on its first
      // frame.
      if(!cueTimes.TryGetValue(s.Clip,out var was))continue;
      // A cue plays if its normalized position was crossed since the last frame. Going forward
      // that means was < x <= now; on a wrap, for looped clips only, x > was or x <= now. Example:
      // was .9, now .1, and cues at .95 and .05 both play.
      foreach(var cue in s.Clip.Cues){float x=cue.Time/s.Clip.Length;if(s.Time>=was?x>was&&x<=s.Time:s.Clip.Loop&&(x>was||x<=s.Time))Play(cue.Name);}
    }
    (cueTimes,nextCueTimes)=(nextCueTimes,cueTimes);
    effects?.Update();attachments?.Update();
  }
  void Play(string sound){if(!string.IsNullOrEmpty(sound))Util.PlaySound(sound,gameObject);}
  /// <summary>
  /// Exceptions are logged and swallowed, so one failing part does not stop the others from being
  /// released.
  /// </summary>
  static void Release(object part){try{(part as IDisposable)?.Dispose();}catch(Exception e){Debug.LogError("ADVANCED_SKIN_RELEASE_FAILED "+e);}}
  void Deactivate(){
    if(active==null&&!root)return;
    // Parts are released in the reverse of the order they were created.
    Release(attachments);Release(effects);Release(constraint);Release(timing);Release(source);
    attachments=effects=null;constraint=null;timing=null;source=null;
    // The native bones, root bone and bounds are restored before the advanced skeleton is
    // destroyed.
    if(nativeRenderer){nativeRenderer.bones=nativeBones;nativeRenderer.rootBone=nativeRootBone;nativeRenderer.localBounds=nativeBounds;}
    if(root)Destroy(root.gameObject);
    root=null;bones=null;active=null;activeSkin=null;mixer=null;
  }
  void Fail(Exception e,SkinDef skin){
    if(!logged){logged=true;Debug.LogError("ADVANCED_SKIN_FALLBACK "+name+" "+e);}
    Deactivate();failedSkin=skin;
    // Putting back the native mesh and materials means the renderer no longer shows the tied mesh,
    // so LateUpdate will not pick the definition again.
    if(nativeRenderer){nativeRenderer.sharedMesh=nativeMesh;nativeRenderer.sharedMaterials=nativeMaterials;}
  }
  /// <summary>
  /// Re-enabling the component lets the next LateUpdate activate the skin again.
  /// </summary>
  void OnDisable(){Deactivate();}
  void OnDestroy(){Deactivate();}
}
}
