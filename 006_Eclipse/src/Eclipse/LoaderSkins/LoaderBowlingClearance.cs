/*
 * Keeps the mech hands out of a zone centered on the chest bone, using the same push, reach search
 * and two-bone solve as the head-based version. Paw points are stored in the space of each hand's
 * end bone. The radius combines the world scales of the chest, the end bone and the renderer.
 * Apply reads every position fresh on each call and writes only arm and hand rotations.
 */
using System;
using RoR2;
using UnityEngine;

namespace Eclipse.LoaderSkins {
sealed class LoaderBowlingClearance {
	readonly Transform space, head; readonly Vector3 neck, skull; readonly CharacterBody body;
	readonly Transform[] centers=new Transform[2], upperArm=new Transform[2], foreArm=new Transform[2], hand=new Transform[2];
	readonly Vector3[] paw=new Vector3[2];
	public LoaderBowlingClearance(Transform model, Transform rendererSpace, Transform[] visual, LoaderRig rig) {
		space=rendererSpace; body=model.GetComponentInParent<CharacterBody>();
		int hi=Find(rig,"chest"); head=visual[hi];
		// Both ends use the same local point, so axis is zero in Apply and every closest-point
		// projection returns axisStart, which makes the zone a sphere.
		neck=Local(rig,hi,new Vector3(0,.065f,1.33f)); skull=Local(rig,hi,new Vector3(0,.065f,1.33f));
		for(int s=0;s<2;s++){
			string side=s==0?"l":"r"; int ai=Find(rig,"mech.upper_arm."+side), bi=Find(rig,"mech.lower_arm."+side), ci=Find(rig,"mech.hand."+side);
			int ei=Find(rig,"mech.hand.end."+side);
			upperArm[s]=visual[ai]; foreArm[s]=visual[bi]; hand[s]=visual[ci]; centers[s]=visual[ei];
			// The offset is added to the hand bone's bind origin but mapped through the end bone's
			// bind pose, so paw is relative to the end bone that Apply transforms it by.
			Matrix4x4 center=Bind(rig,ei); Vector3 bindPaw=Bind(rig,ci).inverse.GetColumn(3);
			paw[s]=center.MultiplyPoint3x4(bindPaw+new Vector3(s==0?.07f:-.07f,-.086f,.066f));
		}
	}
	/// <summary>
	/// Uses the largest absolute axis of the world scale, so mirrored or non-uniform scales still
	/// give a positive size.
	/// </summary>
	static float MaxScale(Transform t){Vector3 s=t.lossyScale;return Mathf.Max(Mathf.Abs(s.x),Mathf.Abs(s.y),Mathf.Abs(s.z));}
	/// <summary>
	/// Throws in the constructor on the first bone name not found.
	/// </summary>
	static int Find(LoaderRig rig,string name){for(int i=0;i<rig.bones.Length;i++)if(rig.bones[i].name==name)return i;throw new InvalidOperationException("Missing bowling bone "+name);}
	static Matrix4x4 Bind(LoaderRig rig,int i){Matrix4x4 m=new Matrix4x4();for(int k=0;k<16;k++)m[k/4,k%4]=rig.bones[i].bindpose[k];return m;}
	static Vector3 Local(LoaderRig rig,int i,Vector3 point){return Bind(rig,i).MultiplyPoint3x4(point);}
	public void Apply() {
		// Skips dead bodies; without a body or health component it still runs.
		if(body&&body.healthComponent&&!body.healthComponent.alive)return;
		Vector3 axisStart=head.TransformPoint(neck), axis=head.TransformPoint(skull)-axisStart;
		// axisRadius follows the chest's world scale, e.g. 0.49 at scale 1.
		float renderScale=MaxScale(space), axisRadius=.49f*MaxScale(head);
		for(int s=0;s<2;s++){
			// A side is skipped when its end bone is scaled below 0.01.
			float scale=MaxScale(centers[s]); if(scale<.01f)continue;
			// At unit scale everywhere the radius is 0.49 + 0.33 + 0.025 = 0.845.
			float radius=axisRadius+.33f*scale+.025f*renderScale;
			Vector3 p=centers[s].TransformPoint(paw[s]);
			Vector3 closest=axisStart+axis*Mathf.Clamp01(Vector3.Dot(p-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));
			Vector3 v=p-closest; float d=v.magnitude;
			if(d>=radius)continue;
			// The bias fades in over a penetration of 0.2 times the renderer scale and tilts each
			// hand toward its own side in renderer space.
			float transition=Mathf.SmoothStep(0,1,(radius-d)/(.2f*renderScale)); Vector3 bias=space.TransformDirection(new Vector3(s==0?-.25f:.25f,0,0))*transition;
			Vector3 dir=(v+bias).normalized; if(dir.sqrMagnitude<.5f)dir=space.TransformDirection(s==0?Vector3.left:Vector3.right);
			// The target shifts the hand by the vector that carries the paw to the sphere surface.
			Vector3 target=hand[s].position+(closest+dir*radius-p);
			float maxReach=(foreArm[s].position-upperArm[s].position).magnitude+(hand[s].position-foreArm[s].position).magnitude-.0005f;
			// If the stretched arm cannot reach that target, a point is searched between the
			// preferred push (far) and a push straight out from where the paw would sit if placed
			// at the shoulder (near).
			if((target-upperArm[s].position).magnitude>maxReach){
				Vector3 bad=upperArm[s].position+p-hand[s].position,q=axisStart+axis*Mathf.Clamp01(Vector3.Dot(bad-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));
				Vector3 lateral=(bad-q).normalized;if(lateral.sqrMagnitude<.5f)lateral=space.TransformDirection(s==0?Vector3.left:Vector3.right);
				Vector3 near=q+lateral*radius,far=closest+dir*radius;float min=0,max=1;
				// Fourteen bisection steps on the surface-projected blend. max moves toward far
				// whenever the candidate lies within reach of bad, and that distance equals the
				// shoulder-to-target distance.
				for(int i=0;i<14;i++){float t=(min+max)*.5f;Vector3 x=Vector3.Lerp(far,near,t);Vector3 axisPoint=axisStart+axis*Mathf.Clamp01(Vector3.Dot(x-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));x=axisPoint+(x-axisPoint).normalized*radius;if((x-bad).magnitude<=maxReach-.0001f)max=t;else min=t;}
				Vector3 usable=Vector3.Lerp(far,near,max),cu=axisStart+axis*Mathf.Clamp01(Vector3.Dot(usable-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));usable=cu+(usable-cu).normalized*radius;target=hand[s].position+usable-p;
			}
			// The hand's world rotation is captured before the arm bones turn, so it survives the
			// solve.
			Quaternion orientation=hand[s].rotation;
			Solve(s,target,orientation);
		}
	}
	/// <summary>
	/// Law-of-cosines two-bone solve. d is clamped to the triangle's range before the elbow is
	/// placed: for example, l0=0.5, l1=0.4 and d=1.2 become d=0.8995.
	/// </summary>
	void Solve(int s,Vector3 target,Quaternion orientation) {
		Vector3 A=upperArm[s].position,B=foreArm[s].position,C=hand[s].position,T=target-A;
		float l0=(B-A).magnitude,l1=(C-B).magnitude,d=T.magnitude;
		if(l0<.001f||l1<.001f||d<.001f)return;
		Vector3 dir=T/d;
		d=Mathf.Clamp(d,Mathf.Abs(l0-l1)+.0005f,l0+l1-.0005f);
		Vector3 pv=Vector3.ProjectOnPlane(B-A,dir);
		// This fallback pole is used when the current elbow sits on the shoulder-to-target line.
		if(pv.sqrMagnitude<1e-5f)pv=Vector3.ProjectOnPlane(space.TransformDirection(new Vector3(s==0?-.5f:.5f,.4f,.1f)),dir);
		Vector3 pole=pv.normalized;if(pole.sqrMagnitude<.5f)return;
		float x=(l0*l0+d*d-l1*l1)/(2f*d),h=Mathf.Sqrt(Mathf.Max(0,l0*l0-x*x));Vector3 newB=A+dir*x+pole*h;
		upperArm[s].rotation=Quaternion.FromToRotation(B-A,newB-A)*upperArm[s].rotation;
		// Aims the forearm using positions read after the upper-arm turn, then restores the hand's
		// saved rotation.
		foreArm[s].rotation=Quaternion.FromToRotation(hand[s].position-foreArm[s].position,A+dir*d-foreArm[s].position)*foreArm[s].rotation;
		hand[s].rotation=orientation;
	}
}
}
