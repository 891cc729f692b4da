// Gait calibration and the timing that drives locomotion clips from the Croco body's speed.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace Eclipse.AdvancedSkins {
/// <summary>Opt-in presentation offset: the skeleton root shifts to cancel foot slide, clamped to a fraction of the clip's stride.</summary>
public sealed class GaitPresentationSettings { public float MaximumStrideFraction=.25f; }
/// <summary>Per locomotion clip: bank travel per cycle (also its direction of motion), cycles per world metre and contact cues.</summary>
public sealed class GaitCalibration {
  /// <summary>
  /// ReferenceFoot indexes bank.Bones, and the default of -1 fails Validate, so it must be set.
  /// ContactCues is the fallback cue list for any clip without its own entry in ContactCuesByClip.
  /// </summary>
  public int ReferenceFoot=-1; public MotionCue[] ContactCues;
  public readonly Dictionary<string,V3> TravelPerCycle=new Dictionary<string,V3>();
  public readonly Dictionary<string,float> CyclesPerWorldMetre=new Dictionary<string,float>();
  public readonly Dictionary<string,MotionCue[]> ContactCuesByClip=new Dictionary<string,MotionCue[]>();
  /// <summary>
  /// MaximumCyclesPerSecond caps the target rate. Acceleration is the largest change of rate per
  /// second, in cycles per second squared. RestartPhase is the normalized phase the gait resumes at
  /// after standing.
  /// </summary>
  public double MaximumCyclesPerSecond=3, Acceleration=8, RestartPhase;
  public GaitPresentationSettings Presentation;
  internal MotionCue[] CuesFor(string clip)=>ContactCuesByClip.TryGetValue(clip,out var c)?c:ContactCues;
  /// <summary>
  /// Validate throws on the first problem it finds. bank.Find throws KeyNotFoundException for an
  /// unknown clip id.
  /// </summary>
  public void Validate(MotionBank bank){
    if(bank==null)throw new ArgumentNullException(nameof(bank));
    if(ReferenceFoot<0||ReferenceFoot>=bank.Bones.Length)throw new ArgumentException("Gait reference foot missing");
    if(ContactCues==null)throw new ArgumentException("Gait contact cues missing");
    if(TravelPerCycle.Count==0)throw new ArgumentException("Gait has no locomotion clips");
    foreach(var kv in TravelPerCycle){
      bank.Find(kv.Key);
      // Retime uses this vector for the direction of motion and the stride length. A near-zero
      // travel would give no direction, so it is rejected.
      if(!Rig.Finite(kv.Value.X)||!Rig.Finite(kv.Value.Y)||!Rig.Finite(kv.Value.Z)||Rig.Length(kv.Value)<1e-6f)throw new ArgumentException("Gait travel of "+kv.Key+" must be finite and non-zero");
      if(!CyclesPerWorldMetre.TryGetValue(kv.Key,out var rate)||!(rate>0)||!Rig.Finite(rate))throw new ArgumentException("Gait rate of "+kv.Key+" must be positive");
    }
    // With the loop above, this makes TravelPerCycle and CyclesPerWorldMetre hold exactly the same
    // clip ids.
    foreach(var id in CyclesPerWorldMetre.Keys)if(!TravelPerCycle.ContainsKey(id))throw new ArgumentException("Gait rate without travel: "+id);
    // Cue times are in seconds and must fall within the clip's length, because Retime divides them
    // by that length to get a phase.
    foreach(var kv in ContactCuesByClip)if(kv.Value==null||kv.Value.Any(c=>c.Time<0||c.Time>bank.Find(kv.Key).Length))throw new ArgumentException("Gait cues of "+kv.Key+" invalid");
    // The negated comparisons also reject NaN, since every comparison with NaN is false.
    if(!(MaximumCyclesPerSecond>0)||double.IsInfinity(MaximumCyclesPerSecond))throw new ArgumentException("Gait maximum rate must be positive");
    if(!(Acceleration>0)||double.IsInfinity(Acceleration))throw new ArgumentException("Gait acceleration must be positive");
    if(!(RestartPhase>=0&&RestartPhase<1))throw new ArgumentException("Gait restart phase must be in 0..1");
    if(Presentation!=null&&!(Presentation.MaximumStrideFraction>=0&&Presentation.MaximumStrideFraction<=1))throw new ArgumentException("Gait presentation fraction must be in 0..1");
  }
}
/// <summary>One gait phase shared by the locomotion samples. Its rate follows the body's speed along each clip's travel, capped and
/// eased by Acceleration; it restarts at RestartPhase after standing. Crossed cues are queued; the presentation offset re-anchors
/// when the reference foot reaches its lowest point in the clip (its contact).</summary>
public sealed class CrocoModelGaitTiming : ISkinMotionTiming, ISkinPresentationOffset, IDisposable {
  readonly SkinnedMeshRenderer renderer; readonly GaitCalibration gait;
  /// <summary>
  /// contact maps each clip id to the normalized time at which the reference foot is lowest.
  /// pending holds cue names crossed since the last AdvanceCues.
  /// </summary>
  readonly Dictionary<string,float> contact=new Dictionary<string,float>(); readonly List<string> pending=new List<string>();
  /// <summary>
  /// phase stays in 0..1 and rate is in cycles per second. last is the renderer's world position on
  /// the previous frame, and it is valid only while hasLast is true.
  /// </summary>
  double phase,rate; bool moving,disposed,hasLast; Vector3 last; V3 offset; CharacterMotor motor; bool motorSearched;
  public bool Restarted{get;private set;}
  public CrocoModelGaitTiming(SkinnedMeshRenderer renderer,MotionBank bank,GaitCalibration gait){
    // The null check uses Unity's bool conversion, so a destroyed renderer is rejected as well.
    this.renderer=renderer?renderer:throw new ArgumentNullException(nameof(renderer));if(bank==null)throw new ArgumentNullException(nameof(bank));
    this.gait=gait??throw new ArgumentNullException(nameof(gait));gait.Validate(bank);
    var rest=bank.RestPose();var pose=new Pose[rest.Length];
    foreach(var id in gait.TravelPerCycle.Keys){
      var clip=bank.Find(id);float best=0,low=float.MaxValue;
      // This tries 64 evenly spaced times and keeps the one with the lowest world Z for the foot.
      // A later sample must be lower by more than 1e-6 to win, so the earliest of near-ties is
      // kept. For example, a lowest point at i=16 gives contact 0.25.
      for(int i=0;i<64;i++){Array.Copy(rest,pose,rest.Length);clip.Apply(pose,i/64f);float z=Rig.World(bank,pose,gait.ReferenceFoot).Position.Z;if(z<low-1e-6f){low=z;best=i/64f;}}
      contact[id]=best;
    }
  }
  Vector3 Velocity(){
    // The motor is looked up only once, and a null result is cached as well.
    if(!motorSearched){motorSearched=true;var cm=renderer.GetComponentInParent<CharacterModel>();var body=cm?cm.body:null;motor=body?body.characterMotor:null;}
    return motor?motor.velocity:Vector3.zero;
  }
  /// <summary>
  /// The second test catches a point that is passed after next goes beyond 1. For example, from .9
  /// to 1.1 crosses x=.05, because 1.05 lies within that span.
  /// </summary>
  static bool Crossed(double from,double to,double x)=>(x>from&&x<=to)||(x+1>from&&x+1<=to);
  public void Retime(MotionLayer[] composed,IEnumerable<NativeMotionCandidate> observed){
    if(disposed||composed==null)return;
    var loco=composed.Where(l=>l?.Samples!=null).SelectMany(l=>l.Samples).Where(s=>s?.Clip!=null&&s.Weight>.001f&&gait.TravelPerCycle.ContainsKey(s.Clip.Id)).ToList();
    float dt=Time.deltaTime;var t=renderer.transform;
    // With no locomotion sample weighted, the gait is marked as standing, so the next movement
    // restarts it at RestartPhase.
    if(loco.Count==0){moving=false;rate=0;hasLast=false;return;}
    // Restarted stays true until ResetPresentation clears it.
    if(!moving){moving=true;phase=gait.RestartPhase;rate=0;offset=default;Restarted=true;hasLast=false;}
    var v=Velocity();v.y=0;double target=0,total=0;V3 travel=default;
    foreach(var s in loco){
      var tr=gait.TravelPerCycle[s.Clip.Id];var dir=t.TransformDirection(tr.Unity);dir.y=0;float n=dir.magnitude;
      // This is the horizontal speed along the clip's travel direction in world space, with
      // backward motion clamped to zero. For example, 4 m/s along that direction at 0.5 cycles per
      // metre adds 2 cycles/s, scaled by the sample's weight.
      float along=n<1e-6f?0:Math.Max(0,(v.x*dir.x+v.z*dir.z)/n);
      target+=s.Weight*along*gait.CyclesPerWorldMetre[s.Clip.Id];total+=s.Weight;travel+=tr*s.Weight;
    }
    // total is above zero because every locomotion sample weighs more than .001.
    target=Math.Min(target/total,gait.MaximumCyclesPerSecond);travel*=(float)(1/total);
    // Rate moves toward the target by at most Acceleration*dt each frame. For example, at 8 with
    // dt=.02, the step is .16, so going from 0 to 2 takes about 13 frames.
    double step=gait.Acceleration*dt;rate+=Math.Max(-step,Math.Min(step,target-rate));
    double next=phase+rate*dt;
    // Weight decides first. Candidate rank order only breaks ties, because the later sort is
    // stable. If no observed sample is a locomotion sample, the heaviest locomotion sample leads.
    var lead=observed?.Where(c=>c?.Motion?.Samples!=null).OrderBy(c=>c.SourceRank).SelectMany(c=>c.Motion.Samples).Where(loco.Contains).OrderByDescending(s=>s.Weight).FirstOrDefault()
      ??loco.OrderByDescending(s=>s.Weight).First();
    foreach(var cue in gait.CuesFor(lead.Clip.Id)??new MotionCue[0])if(Crossed(phase,next,cue.Time/lead.Clip.Length))pending.Add(cue.Name);
    if(gait.Presentation!=null){
      var pos=t.position;
      // The offset accumulates the clip's travel for this phase step minus the renderer's own x/y
      // movement since the last frame, expressed in its current local axes.
      if(hasLast){var moved=-t.InverseTransformPoint(last);offset+=travel*(float)(next-phase)-new V3(moved.x,moved.y,0);}
      last=pos;hasLast=true;
      // Crossing the lead clip's foot contact re-anchors the offset to zero.
      if(Crossed(phase,next,contact[lead.Clip.Id]))offset=default;
      // For example, a travel of X/Y length 1.2 with a fraction of .25 caps the offset at .3, so
      // an offset of length .5 is scaled down to .3.
      float max=Rig.Length(new V3(travel.X,travel.Y,0))*gait.Presentation.MaximumStrideFraction,len=Rig.Length(offset);
      if(len>max)offset*=max/len;
    }
    phase=next-Math.Floor(next);
    // WeightedMotion is a class, so these writes retime the samples that the mixer reads.
    foreach(var s in loco)s.Time=(float)phase;
  }
  public bool OwnsCues(MotionClip clip)=>!disposed&&clip!=null&&gait.TravelPerCycle.ContainsKey(clip.Id);
  /// <summary>
  /// The queue is copied before it is cleared, so cues queued while emit runs wait for the next
  /// call. It is also cleared when nothing can receive the cues.
  /// </summary>
  public void AdvanceCues(Action<string> emit){if(disposed||emit==null){pending.Clear();return;}var cues=pending.ToArray();pending.Clear();foreach(var c in cues)emit(c);}
  public Vector3 LocalPresentationOffset=>disposed?Vector3.zero:offset.Unity;
  public void ResetPresentation(){offset=default;Restarted=false;hasLast=false;}
  public void Dispose(){disposed=true;pending.Clear();offset=default;}
}
}
