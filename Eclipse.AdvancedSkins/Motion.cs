// Motion bank model, layered samples, the pose mixer and the interfaces a skin's parts implement.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Eclipse.AdvancedSkins {
public sealed class MotionBone {
  public readonly string Name; public readonly int Parent; public readonly Pose Rest;
  internal MotionBone(string name,int parent,Pose rest){Name=name;Parent=parent;Rest=rest;}
}
public struct MotionCue { public readonly float Time; public readonly string Name; internal MotionCue(float time,string name){Time=time;Name=name;} }
public struct MotionKey { public readonly float Time; public readonly Pose Pose; internal MotionKey(float time,Pose pose){Time=time;Pose=pose;} }
public sealed class MotionTrack { public readonly int Bone; public readonly MotionKey[] Keys; internal MotionTrack(int bone,MotionKey[] keys){Bone=bone;Keys=keys;} }
/// <summary>Length and key and cue times are in seconds; sampling takes a time normalized to the length.</summary>
public sealed class MotionClip {
  public readonly string Id; public readonly float Length; public readonly bool Loop; public readonly MotionTrack[] Tracks; public readonly MotionCue[] Cues;
  internal MotionClip(string id,float length,bool loop,MotionTrack[] tracks,MotionCue[] cues){Id=id;Length=length;Loop=loop;Tracks=tracks;Cues=cues;}
  /// <summary>Looping clips wrap the normalized time and interpolate from the last key back to the first; others clamp.</summary>
  internal Pose Sample(MotionTrack track,float normalized){
    var k=track.Keys;float t=normalized;
    if(Loop)t-=(float)Math.Floor(t);else t=t<0?0:t>1?1:t;
    t*=Length;
    if(k.Length==1||(!Loop&&t<=k[0].Time))return k[0].Pose;
    for(int i=1;i<k.Length;i++)if(t<=k[i].Time){if(t<k[i-1].Time)break;float span=k[i].Time-k[i-1].Time;return span<=0?k[i].Pose:Pose.Blend(k[i-1].Pose,k[i].Pose,(t-k[i-1].Time)/span);}
    var last=k[k.Length-1];if(!Loop)return last.Pose;
    float wrap=Length-last.Time+k[0].Time,into=t>=last.Time?t-last.Time:t+Length-last.Time;
    return wrap<=0?k[0].Pose:Pose.Blend(last.Pose,k[0].Pose,into/wrap);
  }
  internal void Apply(Pose[] pose,float normalized){foreach(var tr in Tracks)pose[tr.Bone]=Sample(tr,normalized);}
}
public sealed partial class MotionBank {
  public readonly string SkinId; public readonly MotionBone[] Bones;
  readonly Dictionary<string,MotionClip> byId;
  MotionBank(string skinId,MotionBone[] bones,MotionClip[] clips){SkinId=skinId;Bones=bones;byId=clips.ToDictionary(c=>c.Id);}
  public MotionClip Find(string id){if(id!=null&&byId.TryGetValue(id,out var c))return c;throw new KeyNotFoundException("Motion clip missing: "+id);}
  internal bool Has(string id)=>id!=null&&byId.ContainsKey(id);
  internal Pose[] RestPose()=>Bones.Select(b=>b.Rest).ToArray();
}
public enum MotionBlend { Override, Additive }
/// <summary>Time is normalized 0..1 over the clip. A class, so timing that filters layers still retimes the shared samples.</summary>
public sealed class WeightedMotion {
  public MotionClip Clip; public float Time; public float Weight;
  public WeightedMotion(){} public WeightedMotion(MotionClip clip,float time,float weight){Clip=clip;Time=time;Weight=weight;}
}
/// <summary>BoneMask null means every bone.</summary>
public sealed class MotionLayer { public string Group; public int Priority; public MotionBlend Blend; public bool[] BoneMask; public WeightedMotion[] Samples=new WeightedMotion[0]; }
/// <summary>What the native animator was seen playing: its layer index, rank 0 for a settled state and 1 during a transition.</summary>
public sealed class NativeMotionCandidate { public int SourceLayer; public int SourceRank; public MotionLayer Motion; }
public interface ISkinPoseConstraint { void Apply(MotionLayer[] layers,Pose[] pose,bool grounded); }
/// <summary>Fills the layers to mix and what they were read from; returns whether the character stands on ground.</summary>
public interface ISkinMotionSource { bool Sample(List<MotionLayer> layers,List<NativeMotionCandidate> candidates); }
public interface ISkinMotionTiming { void Retime(MotionLayer[] composed,IEnumerable<NativeMotionCandidate> observed); bool OwnsCues(MotionClip clip); void AdvanceCues(Action<string> emit); }
/// <summary>An offset of the skeleton root in renderer space; Restarted reports a gait restart until ResetPresentation.</summary>
public interface ISkinPresentationOffset { Vector3 LocalPresentationOffset{get;} bool Restarted{get;} void ResetPresentation(); }
public interface ISkinEffectDriver : IDisposable { void Update(); }
/// <summary>Starts from the fallback clip's first frame, then applies layers by ascending priority.</summary>
public sealed class PoseMixer {
  readonly MotionBank bank; readonly Pose[] basePose,acc; readonly float[] accWeight;
  public PoseMixer(MotionBank bank,string fallbackClip){
    this.bank=bank??throw new ArgumentNullException(nameof(bank));
    basePose=bank.RestPose();bank.Find(fallbackClip).Apply(basePose,0);acc=new Pose[basePose.Length];accWeight=new float[basePose.Length];
  }
  static bool Masked(MotionLayer l,int b)=>l.BoneMask==null||(b<l.BoneMask.Length&&l.BoneMask[b]);
  /// <summary>Override moves masked bones toward the weighted average of the samples (fully once weights reach 1); Additive adds each sample's change from its track's first key.</summary>
  public void Evaluate(MotionLayer[] layers,Pose[] pose){
    if(pose==null||pose.Length!=basePose.Length)throw new ArgumentException("Pose length must match the bank's bones");
    Array.Copy(basePose,pose,pose.Length);if(layers==null)return;
    foreach(var l in layers.Where(l=>l!=null&&l.Samples!=null).OrderBy(l=>l.Priority)){
      var samples=l.Samples.Where(s=>s!=null&&s.Clip!=null&&s.Weight>0&&Rig.Finite(s.Weight)&&Rig.Finite(s.Time)).ToArray();if(samples.Length==0)continue;
      if(l.Blend==MotionBlend.Additive){
        foreach(var s in samples){float w=Math.Min(1,s.Weight);foreach(var tr in s.Clip.Tracks){if(!Masked(l,tr.Bone))continue;var k=s.Clip.Sample(tr,s.Time);var k0=tr.Keys[0].Pose;ref var p=ref pose[tr.Bone];
          p.Position+=(k.Position-k0.Position)*w;p.Rotation=(p.Rotation*Rig.Slerp(Q4.Identity,(k0.Rotation.Inverse*k.Rotation).Normalized(),w)).Normalized();p.Scale+=(k.Scale-k0.Scale)*w;}}
        continue;
      }
      Array.Clear(accWeight,0,accWeight.Length);float total=0;
      foreach(var s in samples){total+=s.Weight;foreach(var tr in s.Clip.Tracks){if(!Masked(l,tr.Bone))continue;int b=tr.Bone;var k=s.Clip.Sample(tr,s.Time);
        acc[b]=accWeight[b]==0?k:Pose.Blend(acc[b],k,s.Weight/(accWeight[b]+s.Weight));accWeight[b]+=s.Weight;}}
      for(int b=0;b<pose.Length;b++)if(accWeight[b]>0)pose[b]=Pose.Blend(pose[b],acc[b],accWeight[b]/Math.Max(1,total));
    }
  }
}
}
