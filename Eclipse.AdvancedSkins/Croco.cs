// The Croco (Acrid) animator read as skin motion, and the leap cosmetics of a Croco advanced skin.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace Eclipse.AdvancedSkins {
/// <summary>The Croco state table: animator layer states ("Layer.State" or "State") to bank clips. "Body.Run" picks walk, run, sprint, backpedal
/// and strafes from forwardSpeed, rightSpeed (1 = full move speed) and isSprinting; aim layers follow aimPitchCycle and aimYawCycle.</summary>
public static class CrocoStateMotionSource {
  internal const string Locomotion="*";
  static readonly string[] Required={"idle","walk","run","sprint","backpedal","strafe_left","strafe_right","jump","death"};
  internal static readonly (string Layer,MotionBlend Blend,(string State,string Clip)[] States)[] Table={
    ("Body",MotionBlend.Override,new[]{("Idle","idle"),("Run",Locomotion),("Sprint","sprint"),("Jump","jump"),("AscendDescend","jump"),("Leap","jump"),("Death","death")}),
    ("Gesture, Override",MotionBlend.Override,new[]{("Slash1","slash_left"),("Slash2","slash_right"),("Slash3","slam"),("Bite","slam")})};
  internal static readonly (string Layer,string Parameter,string Clip)[] Aim={("AimPitch","aimPitchCycle","aim_pitch"),("AimYaw","aimYawCycle","aim_yaw")};
  /// <summary>Throws when a clip the table needs is missing; slash_left, slash_right, slam, aim_pitch and aim_yaw are optional.</summary>
  public static void ValidateBank(MotionBank bank){if(bank==null)throw new ArgumentNullException(nameof(bank));foreach(var id in Required)bank.Find(id);}
}
/// <summary>Samples a Croco model's animator (which must have a Body layer) through the state table. With sampleAim the aim cycles drive additive aim clips.</summary>
public sealed class CrocoModelMotionSource : ISkinMotionSource {
  readonly Animator animator; readonly MotionBank bank; readonly bool sampleAim; readonly CharacterModel model;
  public CrocoModelMotionSource(Animator animator,MotionBank bank,bool sampleAim){
    this.animator=animator?animator:throw new ArgumentNullException(nameof(animator));this.bank=bank??throw new ArgumentNullException(nameof(bank));
    CrocoStateMotionSource.ValidateBank(bank);if(animator.GetLayerIndex("Body")<0)throw new InvalidOperationException("Croco animator has no Body layer");this.sampleAim=sampleAim;model=animator.GetComponent<CharacterModel>();
  }
  WeightedMotion At(string id,float normalized,float weight){var c=bank.Find(id);return new WeightedMotion(c,c.Loop?normalized-(float)Math.Floor(normalized):Mathf.Clamp01(normalized),weight);}
  WeightedMotion[] Move(float normalized){
    float f=animator.GetFloat("forwardSpeed"),r=animator.GetFloat("rightSpeed"),sum=Math.Abs(f)+Math.Abs(r);
    if(sum<.01f)return new[]{At("idle",normalized,1)};
    string ahead=f<0?"backpedal":animator.GetBool("isSprinting")?"sprint":Math.Sqrt(f*f+r*r)>=.6?"run":"walk";
    var list=new List<WeightedMotion>();
    if(f!=0)list.Add(At(ahead,normalized,Math.Abs(f)/sum));
    if(r!=0)list.Add(At(r>0?"strafe_right":"strafe_left",normalized,Math.Abs(r)/sum));
    return list.ToArray();
  }
  static void Add(List<MotionLayer> layers,List<NativeMotionCandidate> candidates,string group,int priority,MotionBlend blend,int source,bool transition,WeightedMotion[] samples){
    var layer=new MotionLayer{Group=group,Priority=priority,Blend=blend,Samples=samples};layers.Add(layer);
    candidates.Add(new NativeMotionCandidate{SourceLayer=source,SourceRank=transition?1:0,Motion=layer});
  }
  public bool Sample(List<MotionLayer> layers,List<NativeMotionCandidate> candidates){
    var table=CrocoStateMotionSource.Table;
    for(int t=0;t<table.Length;t++){
      int li=animator.GetLayerIndex(table[t].Layer);if(li<0)continue;var info=animator.GetCurrentAnimatorStateInfo(li);
      foreach(var (state,clip) in table[t].States){
        if(!info.IsName(table[t].Layer+"."+state)&&!info.IsName(state))continue;
        if(clip==CrocoStateMotionSource.Locomotion||bank.Has(clip))Add(layers,candidates,table[t].Layer,t,table[t].Blend,li,animator.IsInTransition(li),clip==CrocoStateMotionSource.Locomotion?Move(info.normalizedTime):new[]{At(clip,info.normalizedTime,1)});
        break;
      }
    }
    if(sampleAim)foreach(var (layer,parameter,clip) in CrocoStateMotionSource.Aim)
      if(bank.Has(clip))Add(layers,candidates,layer,table.Length,MotionBlend.Additive,animator.GetLayerIndex(layer),false,new[]{At(clip,animator.GetFloat(parameter),1)});
    var body=model?model.body:null;var motor=body?body.characterMotor:null;
    return !motor||motor.isGrounded;
  }
}
/// <summary>While the body is in a leap state, hides renderers hanging on the native skeleton, which the custom mesh no longer uses.</summary>
public sealed class CrocoLeapCosmetics : ISkinEffectDriver {
  readonly SkinnedMeshRenderer renderer; readonly AdvancedSkinModel model; readonly List<Renderer> hidden=new List<Renderer>();
  EntityStateMachine[] machines; bool disposed;
  public CrocoLeapCosmetics(SkinnedMeshRenderer renderer){
    this.renderer=renderer?renderer:throw new ArgumentNullException(nameof(renderer));
    model=renderer.GetComponentInParent<AdvancedSkinModel>();if(!model||!model.HasNativeSnapshot)throw new InvalidOperationException("Leap cosmetics need a captured advanced skin model");
  }
  bool Leaping{get{
    if(machines==null){var cm=renderer.GetComponentInParent<CharacterModel>();var body=cm?cm.body:null;if(!body)return false;machines=body.GetComponents<EntityStateMachine>();}
    foreach(var m in machines){var s=m?m.state:null;for(var t=s?.GetType();t!=null;t=t.BaseType)if(t.Name.EndsWith("Leap",StringComparison.Ordinal))return true;}
    return false;}}
  public void Update(){
    if(disposed)return;
    if(!Leaping){Restore();return;}
    var root=model.NativeRootBone;if(!root)return;var own=model.SkeletonRoot;
    foreach(var r in root.GetComponentsInChildren<Renderer>(true))
      if(r&&r!=renderer&&r.enabled&&!(own&&r.transform.IsChildOf(own))){r.enabled=false;hidden.Add(r);}
  }
  void Restore(){foreach(var r in hidden)if(r)r.enabled=true;hidden.Clear();}
  public void Dispose(){if(disposed)return;disposed=true;Restore();}
}
}
