/*
 * Keeps the four feet of a four-limbed rig from dropping below their rest-pose heights. The
 * constructor finds each limb's upper, lower and foot bones and records each foot's rest world Z
 * as its floor. Apply raises any foot under its floor, and Solve re-bends that limb with two-bone
 * IK, writing local rotations back into the pose array.
 */
using System;
using System.Linq;
using Eclipse.AdvancedSkins;

public sealed class AnimalContactConstraint : ISkinPoseConstraint {
    private readonly MotionBank bank; private readonly int[][] chains; private readonly float[] floor;
    public int CorrectedFeet { get; private set; }
    public AnimalContactConstraint(MotionBank bank) {
        this.bank=bank??throw new ArgumentNullException("bank");
        // Chains are ordered ForeL, ForeR, HindL, HindR, each holding upper, lower and foot bone
        // indices; a missing bone name gives -1.
        chains=new[]{"Fore","Hind"}.SelectMany(prefix=>new[]{"L","R"}.Select(side=>new[]{"Upper","Lower","Foot"}.Select(part=>Array.FindIndex(bank.Bones,b=>b.Name==prefix+part+side)).ToArray())).ToArray();
        if(chains.Any(c=>c.Any(i=>i<0)||bank.Bones[c[1]].Parent!=c[0]||bank.Bones[c[2]].Parent!=c[1]))throw new ArgumentException("Expected four two-segment limbs");
        var rest=bank.Bones.Select(b=>b.Rest).ToArray(); floor=chains.Select(c=>World(rest,c[2]).Position.Z).ToArray();
    }
    private static float Dot(V3 a,V3 b){return a.X*b.X+a.Y*b.Y+a.Z*b.Z;} private static float Length(V3 v){return (float)Math.Sqrt(Dot(v,v));}
    private static V3 Unit(V3 v){var n=Length(v);return n<.00000001f?new V3(1,0,0):v*(1f/n);} private static V3 Cross(V3 a,V3 b){return new V3(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);}
    private static V3 Rotate(Q4 q,V3 v){var r=q*new Q4(v.X,v.Y,v.Z,0)*q.Inverse;return new V3(r.X,r.Y,r.Z);}
    private static Q4 FromTo(V3 a,V3 b){
        a=Unit(a);b=Unit(b);float c=Dot(a,b);
        // For opposite directions it returns a 180-degree turn about an axis perpendicular to a,
        // crossed with whichever world axis is not nearly parallel to a.
        if(c<-.99999f){var v=Unit(Cross(a,Math.Abs(a.X)<.8?new V3(1,0,0):new V3(0,1,0)));return new Q4(v.X,v.Y,v.Z,0);}
        // The cross product paired with 1+cos, once normalized, is the half-angle quaternion that
        // turns a onto b.
        var n=Cross(a,b);return new Q4(n.X,n.Y,n.Z,1+c).Normalized();
    }
    private Pose World(Pose[] p,int i){var l=p[i];int q=bank.Bones[i].Parent;if(q<0)return l;var w=World(p,q);return new Pose(w.Position+Rotate(w.Rotation,l.Position),(w.Rotation*l.Rotation).Normalized(),new V3(1,1,1));}
    private void Solve(Pose[] p,int[] c,Pose target){
        var a=World(p,c[0]);var b=World(p,c[1]);var d=target.Position-a.Position;
        float l1=Length(p[c[1]].Position),l2=Length(p[c[2]].Position),dist=Length(d);
        // A target out of reach leaves the limb unchanged and is not counted in CorrectedFeet.
        if(dist>l1+l2+.0002f||dist<Math.Abs(l1-l2)-.0002f)return;
        float x=Math.Max(Math.Abs(l1-l2)+.00001f,Math.Min(l1+l2-.00001f,dist));var u=Unit(d);
        var pole=b.Position-a.Position;pole-=u*Dot(pole,u);if(Length(pole)<.0001f)pole=Cross(u,Math.Abs(u.Z)<.8?new V3(0,0,1):new V3(0,1,0));pole=Unit(pole);
        // This is the law of cosines. With l1=1, l2=1 and x=1.2, s=(1+1.44-1)/2.4=0.6 along the
        // line to the target, and the middle joint sits sqrt(1-0.36)=0.8 out along the pole.
        float s=(l1*l1+x*x-l2*l2)/(2*x);var elbow=a.Position+u*s+pole*(float)Math.Sqrt(Math.Max(0,l1*l1-s*s));var knee=a.Position+u*x;
        var qa=(FromTo(Rotate(a.Rotation,p[c[1]].Position),elbow-a.Position)*a.Rotation).Normalized();
        var qb=(FromTo(Rotate(b.Rotation,p[c[2]].Position),knee-elbow)*b.Rotation).Normalized();
        int parent=bank.Bones[c[0]].Parent;var parentQ=parent<0?Q4.Identity:World(p,parent).Rotation;
        // Each world rotation becomes local by removing its parent's world rotation, so the foot
        // keeps the target's world orientation.
        p[c[0]].Rotation=(parentQ.Inverse*qa).Normalized();p[c[1]].Rotation=(qa.Inverse*qb).Normalized();p[c[2]].Rotation=(qb.Inverse*target.Rotation).Normalized();CorrectedFeet++;
    }
    public void Apply(MotionLayer[] layers,Pose[] pose,bool grounded){
        CorrectedFeet=0;
        // A weight above 0.001 from any sample of a clip with Id "death" turns correction off for
        // the whole pose.
        if(!grounded||layers.Any(l=>l.Samples.Any(s=>s.Weight>.001f&&s.Clip.Id=="death")))return;
        for(int c=0;c<chains.Length;c++){var foot=World(pose,chains[c][2]);if(foot.Position.Z>=floor[c]-.0001f)continue;foot.Position.Z=floor[c];Solve(pose,chains[c],foot);}
    }
}
