/*
 * Two per-frame visual helpers. BreadGhostVisual keeps listed native renderers hidden and spins a
 * bread transform at 120 degrees per second. BreaditationBounds widens the Seeker body renderer's
 * local bounds to an 8-unit cube while its shared mesh is Breaditation.BodyMesh, and puts the
 * earlier bounds back when that stops or the component is disabled.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace EclipsePlaytestSeekerE7 {
 public sealed class BreadGhostVisual : MonoBehaviour {public Renderer[] NativeMeshes;public Transform Bread;public bool Spin;float angle;void LateUpdate(){if(NativeMeshes!=null)foreach(Renderer r in NativeMeshes)if(r)r.enabled=false;if(Bread&&Spin){angle=(angle+120f*Time.deltaTime)%360f;Bread.localRotation=Quaternion.AngleAxis(angle,Vector3.forward);}}}
 public sealed class BreaditationBounds:MonoBehaviour{
  SkinnedMeshRenderer target;bool acquired;Bounds previous,owned;
  void LateUpdate(){if(!target)target=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(this,true,null).FirstOrDefault(r=>r.name=="meshSeekerBody");if(!target||!Breaditation.BodyMesh||target.sharedMesh!=Breaditation.BodyMesh){Release();return;}if(acquired)return;previous=target.localBounds;owned=new Bounds(previous.center,new Vector3(8,8,8));target.localBounds=owned;acquired=true;}
  /// <summary>
  /// Old bounds are restored only if the current bounds are still the ones set here.
  /// </summary>
  void Release(){if(acquired&&target&&target.localBounds==owned)target.localBounds=previous;acquired=false;}
  void OnDisable(){Release();}
 }
}
