/*
 * Pushes a rig's two mech hands out of a clearance zone around the head each time Apply is called,
 * then bends each arm so the hand lands at the pushed-out spot. The constructor resolves bones by
 * name and caches the head segment and paw points in bone-local space. Apply measures each paw
 * against that segment, finds a target the arm can reach, and passes it to Solve, which rotates
 * the upper arm, forearm and hand. Index 0 of every per-side array is the left side and 1 the
 * right.
 */
using System;
using RoR2;
using UnityEngine;

namespace Eclipse.LoaderSkins {
sealed class LoaderBearClearance {
	readonly Transform space, head;
	readonly Vector3 neck, skull;
	readonly CharacterBody body;
	readonly Transform[] upperArm = new Transform[2], foreArm = new Transform[2], hand = new Transform[2];
	readonly Vector3[] paw = new Vector3[2];
	public LoaderBearClearance(Transform model, Transform rendererSpace, Transform[] visual, LoaderRig rig) {
		space = rendererSpace; body = model.GetComponentInParent<CharacterBody>();
		int hi=Find(rig,"head");
		// Neck and skull are run through the head bone's bind pose so that head.TransformPoint can
		// turn them into the ends of a world-space segment in Apply.
		head=visual[hi]; neck=Local(rig,hi,new Vector3(0f,0.1f,1.75f)); skull=Local(rig,hi,new Vector3(0f,-0.035f,2.4f));
		for(int s=0;s<2;s++){
			string side=s==0?"l":"r";
			int ai=Find(rig,"mech.upper_arm."+side), bi=Find(rig,"mech.lower_arm."+side), ci=Find(rig,"mech.hand."+side);
			upperArm[s]=visual[ai]; foreArm[s]=visual[bi]; hand[s]=visual[ci];
			// The inverse bind pose's translation column gives the wrist origin; the paw is that
			// origin nudged 0.08 outward on x, down and back, then mapped into hand-bone space.
			Matrix4x4 wrist=Bind(rig,ci); Vector3 bindPaw=wrist.inverse.GetColumn(3);
			paw[s]=wrist.MultiplyPoint3x4(bindPaw+new Vector3(s==0?-0.08f:0.08f,-0.025f,-0.16f));
		}
	}
	/// <summary>
	/// Throws on the first missing bone, so a rig without one of the named bones fails in the
	/// constructor rather than in Apply.
	/// </summary>
	static int Find(LoaderRig rig,string name){for(int i=0;i<rig.bones.Length;i++)if(rig.bones[i].name==name)return i;throw new InvalidOperationException("Missing bear bone "+name);}
	/// <summary>
	/// Fills the matrix row by row from the 16 stored floats: element k goes to row k/4, column
	/// k%4.
	/// </summary>
	static Matrix4x4 Bind(LoaderRig rig,int i){Matrix4x4 m=new Matrix4x4();for(int k=0;k<16;k++)m[k/4,k%4]=rig.bones[i].bindpose[k];return m;}
	static Vector3 Local(LoaderRig rig,int i,Vector3 point){return Bind(rig,i).MultiplyPoint3x4(point);}
	public void Apply() {
		// Does nothing once the body is dead; a missing body or health component does not stop it.
		if(body && body.healthComponent && !body.healthComponent.alive) return;
		Vector3 axisStart=head.TransformPoint(neck), axis=head.TransformPoint(skull)-axisStart;
		// Clearance radius is 0.68 times the largest absolute axis of the renderer's world scale,
		// e.g. 0.68 at unit scale and 1.36 at scale 2.
		float globalScale=0.68f*Mathf.Max(Mathf.Abs(space.lossyScale.x),Mathf.Abs(space.lossyScale.y),Mathf.Abs(space.lossyScale.z));
		for(int s=0;s<2;s++){
			Vector3 p=hand[s].TransformPoint(paw[s]);
			// Nearest point on the neck-to-skull segment: the projection factor is clamped to 0..1
			// and the divisor floored at 1e-5, so a zero-length axis yields axisStart.
			Vector3 closest=axisStart+axis*Mathf.Clamp01(Vector3.Dot(p-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));
			Vector3 v=p-closest; float d=v.magnitude;
			// Paws already at or beyond the radius are left as posed.
			if(d>=globalScale) continue;
			// The divisor simplifies to 0.2 times the max scale, so the outward side bias ramps
			// from 0 at the surface to full once the paw is that deep inside.
			float transition=Mathf.SmoothStep(0f,1f,(globalScale-d)/(0.2f*globalScale/0.68f));
			Vector3 sideBias=space.TransformDirection(new Vector3(s==0?-0.25f:0.25f,0f,0f))*transition;
			// If the bias and the offset cancel out, the push falls back to the renderer's own
			// left or right.
			Vector3 dir=(v+sideBias).normalized; if(dir.sqrMagnitude<0.5f)dir=space.TransformDirection(s==0?Vector3.left:Vector3.right);
			// Moves the hand by the same vector that carries the paw onto the radius surface along
			// dir.
			Vector3 target=hand[s].position+(closest+dir*globalScale-p);
			// Length of the fully stretched arm minus a small margin, matching the upper clamp in
			// Solve.
			float maxReach=(foreArm[s].position-upperArm[s].position).magnitude+(hand[s].position-foreArm[s].position).magnitude-0.0005f;
			if((target-upperArm[s].position).magnitude>maxReach){
				// For any surface point, its distance from this point equals the
				// shoulder-to-target distance, so the reach test below needs no target built per
				// step.
				Vector3 unreachablePaw=upperArm[s].position+p-hand[s].position;
				Vector3 q=axisStart+axis*Mathf.Clamp01(Vector3.Dot(unreachablePaw-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));
				Vector3 lateral=(unreachablePaw-q).normalized; if(lateral.sqrMagnitude<0.5f)lateral=space.TransformDirection(s==0?Vector3.left:Vector3.right);
				Vector3 near=q+lateral*globalScale, far=closest+dir*globalScale;
				float min=0f,max=1f;
				// Bisection from far (t=0, the preferred push) toward near (t=1). Each candidate
				// is pushed back onto the radius surface, and max keeps the reachable end, so
				// after 14 halvings it lies within 1/16384 of the reachable blend nearest far.
				for(int i=0;i<14;i++){
					float test=(min+max)*.5f; Vector3 t=Vector3.Lerp(far,near,test);
					Vector3 axisPoint=axisStart+axis*Mathf.Clamp01(Vector3.Dot(t-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));
					t=axisPoint+(t-axisPoint).normalized*globalScale;
					if((t-unreachablePaw).magnitude<=maxReach-.0001f)max=test;else min=test;
				}
				Vector3 usable=Vector3.Lerp(far,near,max), u=axisStart+axis*Mathf.Clamp01(Vector3.Dot(usable-axisStart,axis)/Mathf.Max(axis.sqrMagnitude,1e-5f));
				usable=u+(usable-u).normalized*globalScale;
				target=hand[s].position+usable-p;
			}
			// The hand's world rotation is saved before the parent bones turn, so Solve can put it
			// back.
			Quaternion orientation=hand[s].rotation;
			Solve(s,target,orientation);
		}
	}
	/// <summary>
	/// Two-bone solve in world space: the shoulder stays fixed, the elbow is placed by the law of
	/// cosines, and then the forearm is aimed at the target.
	/// </summary>
	void Solve(int s,Vector3 target,Quaternion orientation) {
		Vector3 A=upperArm[s].position,B=foreArm[s].position,C=hand[s].position,T=target-A;
		float l0=(B-A).magnitude,l1=(C-B).magnitude,d=T.magnitude;
		// Bails out on degenerate bones or on a target at the shoulder, leaving the pose
		// untouched.
		if(l0<.001f||l1<.001f||d<.001f)return;
		Vector3 dir=T/d;
		// Clamps the distance into the range a triangle with sides l0 and l1 can span. dir is
		// taken first, so the direction still follows the true target.
		d=Mathf.Clamp(d,Mathf.Abs(l0-l1)+.0005f,l0+l1-.0005f);
		Vector3 pv=Vector3.ProjectOnPlane(B-A,dir);
		// When the elbow lies on the line to the target, a fixed renderer-space bend direction is
		// used instead.
		if(pv.sqrMagnitude<1e-5f)pv=Vector3.ProjectOnPlane(space.TransformDirection(new Vector3(s==0?-.5f:.5f,.4f,.1f)),dir);
		Vector3 pole=pv.normalized; if(pole.sqrMagnitude<.5f)return;
		// x is how far along dir the elbow sits and h is its offset toward the pole; for l0=l1=1
		// and d=1.5, x=0.75 and h is about 0.66.
		float x=(l0*l0+d*d-l1*l1)/(2f*d), h=Mathf.Sqrt(Mathf.Max(0f,l0*l0-x*x));
		Vector3 newB=A+dir*x+pole*h;
		upperArm[s].rotation=Quaternion.FromToRotation(B-A,newB-A)*upperArm[s].rotation;
		// Reads the forearm and hand positions again instead of reusing B and C, so any motion
		// from the upper-arm rotation counts before aiming at A+dir*d.
		foreArm[s].rotation=Quaternion.FromToRotation(hand[s].position-foreArm[s].position,A+dir*d-foreArm[s].position)*foreArm[s].rotation;
		// Restores the saved world rotation so the hand does not carry over the arm's turn.
		hand[s].rotation=orientation;
	}
}
}
