// Keeps a grounded quadruped's feet planted and its body shell above the floor while aim clips bend the body.
using System;
using System.Linq;
namespace Eclipse.AdvancedSkins {
/// <summary>While grounded and no disable clip is weighted: lifts the body bone (by at most maxLift) until the shell, given relative to
/// the body's rest position, clears the floor (the lowest rest foot), then solves each limb (upper, lower, foot) so its foot stands where
/// the pose without the aim samples puts it.</summary>
public sealed class GroundedAimConstraint : ISkinPoseConstraint {
  readonly MotionBank bank; readonly PoseMixer mixer; readonly Pose[] plain,rest; readonly string[] aimClips,disableClips;
  readonly int body; readonly int[][] limbs; readonly V3[] shell; readonly float maxLift,floor;
  public int CorrectedFeet{get;private set;}
  public float Lift{get;private set;}
  public GroundedAimConstraint(MotionBank bank,string baseClip,string[] aimClips,int body,int[][] limbs,V3[] shell,float maxLift,string[] disableClips){
    this.bank=bank??throw new ArgumentNullException(nameof(bank));
    if(body<0||body>=bank.Bones.Length)throw new ArgumentException("Body bone missing");
    if(limbs==null||limbs.Length!=4||limbs.Any(c=>c==null||c.Length!=3||c.Any(i=>i<0||i>=bank.Bones.Length)||bank.Bones[c[1]].Parent!=c[0]||bank.Bones[c[2]].Parent!=c[1]))throw new ArgumentException("Expected four two-segment limbs");
    if(!(maxLift>=0)||!Rig.Finite(maxLift))throw new ArgumentException("Lift bound must be finite and not negative");
    mixer=new PoseMixer(bank,baseClip);this.aimClips=aimClips??new string[0];this.disableClips=disableClips??new string[0];
    this.body=body;this.limbs=limbs.Select(c=>(int[])c.Clone()).ToArray();this.shell=shell??new V3[0];this.maxLift=maxLift;
    plain=new Pose[bank.Bones.Length];rest=bank.RestPose();floor=this.limbs.Min(c=>Rig.World(bank,rest,c[2]).Position.Z);
  }
  static bool Weighted(MotionLayer[] layers,string[] ids)=>layers.Any(l=>l?.Samples!=null&&l.Samples.Any(s=>s?.Clip!=null&&s.Weight>.001f&&ids.Contains(s.Clip.Id)));
  public void Apply(MotionLayer[] layers,Pose[] pose,bool grounded){
    CorrectedFeet=0;Lift=0;layers=layers??new MotionLayer[0];
    if(!grounded||Weighted(layers,disableClips))return;
    mixer.Evaluate(layers.Where(l=>l?.Samples!=null).Select(l=>new MotionLayer{Group=l.Group,Priority=l.Priority,Blend=l.Blend,BoneMask=l.BoneMask,
      Samples=l.Samples.Where(s=>s?.Clip==null||!aimClips.Contains(s.Clip.Id)).ToArray()}).ToArray(),plain);
    var targets=limbs.Select(c=>Rig.World(bank,plain,c[2])).ToArray();
    if(shell.Length>0){
      var w=Rig.World(bank,pose,body);var turn=(w.Rotation*Rig.World(bank,rest,body).Rotation.Inverse).Normalized();
      float low=shell.Min(v=>(w.Position+Rig.Rotate(turn,v)).Z);
      if(low<floor){
        Lift=Math.Min(floor-low,maxLift);int parent=bank.Bones[body].Parent;
        var up=parent<0?new V3(0,0,Lift):Rig.Rotate(Rig.World(bank,pose,parent).Rotation.Inverse,new V3(0,0,Lift));
        pose[body].Position+=up;
      }
    }
    for(int i=0;i<limbs.Length;i++){
      var f=Rig.World(bank,pose,limbs[i][2]);var q=f.Rotation;var t=targets[i].Rotation;
      if(Rig.Length(f.Position-targets[i].Position)<1e-4f&&Math.Abs(q.X*t.X+q.Y*t.Y+q.Z*t.Z+q.W*t.W)>.99999f)continue;
      if(Rig.Solve(bank,pose,limbs[i],targets[i]))CorrectedFeet++;
    }
  }
}
}
