/*
 * Each LateUpdate, finds the owned cyclone projectiles behind this ghost's authority and
 * prediction transforms and adds a BreadEffectLease over each one's VFX root renderers. It then
 * poses a group of three pretzel shapes at the first root found, scaled to match it. Leases for
 * roots no longer found are released each frame, and all of them on disable.
 */
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace EclipsePlaytestSeekerE7
{
	public sealed class BreadCycloneGhost:MonoBehaviour
	{
		ProjectileGhostController ghost;Transform bread;
		void Awake(){ghost=GetComponent<ProjectileGhostController>();}
		void LateUpdate()
		{
			// This early return skips the lease cleanup below, so existing leases stay until a
			// later frame or OnDisable.
			if(!ghost||Breaditation.Shapes==null)return;
			var needed=new HashSet<GameObject>();Transform anchor=null;
			// Both transforms can lead to the same root; the set and dictionary keep it to one
			// entry and one lease.
			foreach(var source in new[] {ghost.authorityTransform,ghost.predictionTransform})
			{
				var projectile=source?source.GetComponent<ProjectileController>():null;var body=projectile&&projectile.owner?projectile.owner.GetComponent<CharacterBody>():null;
				if(!projectile||!BreadImpactRouting.Own(body)||projectile.catalogIndex!=Breaditation.CycloneIndex)continue;
				var ball=projectile.GetComponent<SeekerCycloneController>();var root=ball?ball.projectileVfxRootObject:null;
				if(!root)continue;
				needed.Add(root);if(!anchor)anchor=root.transform;
				// One lease per root, covering inactive renderers too; a lease that ended itself is replaced.
				if(!hidden.TryGetValue(root,out var held)||held.Disposed){var lease=root.AddComponent<BreadEffectLease>();lease.Initialize(root.GetComponentsInChildren<Renderer>(true));hidden[root]=lease;}
			}
			// ToArray copies the entries so they can be removed while looping; destroyed roots
			// test false and are dropped too.
			foreach(var pair in hidden.ToArray())if(!pair.Key||!needed.Contains(pair.Key)){if(pair.Value)pair.Value.Dispose();hidden.Remove(pair.Key);}
			if(!anchor){if(bread)bread.gameObject.SetActive(false);return;}
			if(!bread)
			{
				var parent=new GameObject("BreaditationCyclone");bread=parent.transform;bread.SetParent(transform,false);
				for(int i=0;i<3;i++)Breaditation.Shapes.Attach(bread,"pretzel",2.2f,new Vector3(0,(i-1)*0.45f,0)).transform.localRotation=Quaternion.Euler(0,i*60,15*(i-1));
			}
			bread.gameObject.SetActive(true);bread.position=anchor.position;bread.rotation=anchor.rotation;
			// Dividing by the ghost's own scale makes the world scale match the root, e.g. root 2
			// under ghost 0.5 gives local 4.
			var s=anchor.lossyScale;var ls=transform.lossyScale;bread.localScale=new Vector3(Ratio(s.x,ls.x),Ratio(s.y,ls.y),Ratio(s.z,ls.z));
		}
		static float Ratio(float a,float b)=>Mathf.Abs(b)>.0001f?Mathf.Clamp(Mathf.Abs(a/b),.05f,12f):1;
		void OnDisable()
		{
			foreach(var lease in hidden.Values)if(lease)lease.Dispose();
			hidden.Clear();if(bread)Object.Destroy(bread.gameObject);bread=null;
		}
		readonly Dictionary<GameObject,BreadEffectLease> hidden=new Dictionary<GameObject,BreadEffectLease>();
	}
}
