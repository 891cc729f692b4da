// Vector, rotation and pose values of the motion data, with the skeleton helpers the framework shares.
using System;
using UnityEngine;
namespace Eclipse.AdvancedSkins {
public struct V3 {
  public float X,Y,Z;
  public V3(float x,float y,float z){X=x;Y=y;Z=z;}
  public static V3 operator+(V3 a,V3 b)=>new V3(a.X+b.X,a.Y+b.Y,a.Z+b.Z);
  public static V3 operator-(V3 a,V3 b)=>new V3(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
  public static V3 operator*(V3 a,float s)=>new V3(a.X*s,a.Y*s,a.Z*s);
  internal Vector3 Unity=>new Vector3(X,Y,Z);
  internal static V3 From(Vector3 v)=>new V3(v.x,v.y,v.z);
}
/// <summary>Rotation as X, Y, Z, W with the Hamilton product; a*b applies b first.</summary>
public struct Q4 {
  public float X,Y,Z,W;
  public Q4(float x,float y,float z,float w){X=x;Y=y;Z=z;W=w;}
  public static Q4 Identity=>new Q4(0,0,0,1);
  public static Q4 operator*(Q4 a,Q4 b)=>new Q4(a.W*b.X+a.X*b.W+a.Y*b.Z-a.Z*b.Y,a.W*b.Y-a.X*b.Z+a.Y*b.W+a.Z*b.X,a.W*b.Z+a.X*b.Y-a.Y*b.X+a.Z*b.W,a.W*b.W-a.X*b.X-a.Y*b.Y-a.Z*b.Z);
  /// <summary>Conjugate over squared length, so it also inverts an unnormalized rotation.</summary>
  public Q4 Inverse{get{float n=X*X+Y*Y+Z*Z+W*W;return n<1e-12f?Identity:new Q4(-X/n,-Y/n,-Z/n,W/n);}}
  public Q4 Normalized(){float n=(float)Math.Sqrt(X*X+Y*Y+Z*Z+W*W);return n<1e-12f?Identity:new Q4(X/n,Y/n,Z/n,W/n);}
  internal Quaternion Unity=>new Quaternion(X,Y,Z,W);
}
public struct Pose {
  public V3 Position; public Q4 Rotation; public V3 Scale;
  public Pose(V3 position,Q4 rotation,V3 scale){Position=position;Rotation=rotation;Scale=scale;}
  /// <summary>Lerps position and scale and slerps rotation along the shorter arc; t is clamped to 0..1.</summary>
  public static Pose Blend(Pose a,Pose b,float t){t=t<0?0:t>1?1:t;return new Pose(a.Position+(b.Position-a.Position)*t,Rig.Slerp(a.Rotation,b.Rotation,t),a.Scale+(b.Scale-a.Scale)*t);}
}
/// <summary>Shared math on bank skeletons (Z up). World poses compose position and rotation only, as the parts' solvers do.</summary>
static class Rig {
  internal static float Dot(V3 a,V3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
  internal static float Length(V3 v)=>(float)Math.Sqrt(Dot(v,v));
  internal static V3 Unit(V3 v){float l=Length(v);return l<1e-8f?new V3(1,0,0):v*(1/l);}
  internal static V3 Cross(V3 a,V3 b)=>new V3(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
  internal static V3 Rotate(Q4 q,V3 v){var r=q*new Q4(v.X,v.Y,v.Z,0)*q.Inverse;return new V3(r.X,r.Y,r.Z);}
  internal static bool Finite(float f)=>!float.IsNaN(f)&&!float.IsInfinity(f);
  internal static Q4 Slerp(Q4 a,Q4 b,float t){
    float d=a.X*b.X+a.Y*b.Y+a.Z*b.Z+a.W*b.W;if(d<0){d=-d;b=new Q4(-b.X,-b.Y,-b.Z,-b.W);}
    float wa=1-t,wb=t;
    if(d<.9995f){float th=(float)Math.Acos(d),s=(float)Math.Sin(th);wa=(float)Math.Sin((1-t)*th)/s;wb=(float)Math.Sin(t*th)/s;}
    return new Q4(a.X*wa+b.X*wb,a.Y*wa+b.Y*wb,a.Z*wa+b.Z*wb,a.W*wa+b.W*wb).Normalized();
  }
  internal static Q4 FromTo(V3 a,V3 b){
    a=Unit(a);b=Unit(b);float d=Dot(a,b);
    if(d<-.99999f){var v=Unit(Cross(a,Math.Abs(a.X)<.8f?new V3(1,0,0):new V3(0,1,0)));return new Q4(v.X,v.Y,v.Z,0);}
    var c=Cross(a,b);return new Q4(c.X,c.Y,c.Z,1+d).Normalized();
  }
  internal static Pose World(MotionBank bank,Pose[] p,int i){
    var l=p[i];int q=bank.Bones[i].Parent;if(q<0)return new Pose(l.Position,l.Rotation,new V3(1,1,1));
    var w=World(bank,p,q);return new Pose(w.Position+Rotate(w.Rotation,l.Position),(w.Rotation*l.Rotation).Normalized(),new V3(1,1,1));
  }
  /// <summary>Two-bone solve of chain (upper, lower, end) onto target; the knee keeps its current bending side. False when out of reach.</summary>
  internal static bool Solve(MotionBank bank,Pose[] p,int[] c,Pose target){
    var a=World(bank,p,c[0]);var b=World(bank,p,c[1]);var d=target.Position-a.Position;
    float l1=Length(p[c[1]].Position),l2=Length(p[c[2]].Position),dist=Length(d);
    if(dist>l1+l2+2e-4f||dist<Math.Abs(l1-l2)-2e-4f)return false;
    float x=Math.Max(Math.Abs(l1-l2)+1e-5f,Math.Min(l1+l2-1e-5f,dist));var u=Unit(d);
    var pole=b.Position-a.Position;pole-=u*Dot(pole,u);if(Length(pole)<1e-4f)pole=Cross(u,Math.Abs(u.Z)<.8f?new V3(0,0,1):new V3(0,1,0));pole=Unit(pole);
    float s=(l1*l1+x*x-l2*l2)/(2*x);var knee=a.Position+u*s+pole*(float)Math.Sqrt(Math.Max(0,l1*l1-s*s));var end=a.Position+u*x;
    var qa=(FromTo(Rotate(a.Rotation,p[c[1]].Position),knee-a.Position)*a.Rotation).Normalized();
    var qb=(FromTo(Rotate(b.Rotation,p[c[2]].Position),end-knee)*b.Rotation).Normalized();
    int parent=bank.Bones[c[0]].Parent;var pq=parent<0?Q4.Identity:World(bank,p,parent).Rotation;
    p[c[0]].Rotation=(pq.Inverse*qa).Normalized();p[c[1]].Rotation=(qa.Inverse*qb).Normalized();p[c[2]].Rotation=(qb.Inverse*target.Rotation).Normalized();
    return true;
  }
}
}
