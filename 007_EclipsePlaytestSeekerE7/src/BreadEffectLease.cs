/*
 * Temporarily swaps an effect object's own renderers for attached bread meshes. Initialize records
 * each renderer's enabled flag, and LateUpdate forces those renderers off every frame, stretches
 * petal meshes between bone pairs and can spin every created mesh. Dispose restores the saved
 * flags, destroys the created objects and removes the component, and disabling or destroying the
 * component also runs it.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EclipsePlaytestSeekerE7 {
public sealed class BreadEffectLease : MonoBehaviour, IDisposable {
 public bool Disposed {get;private set;}
 public bool Spin;
 float angle;
 readonly Dictionary<Renderer,bool> borrowed=new Dictionary<Renderer,bool>();
 readonly List<GameObject> created=new List<GameObject>();
 readonly List<Tuple<Transform,Transform,Transform>> petals=new List<Tuple<Transform,Transform,Transform>>();
 /// <summary>
 /// Destroyed and duplicate renderers are skipped, so the first recorded enabled state is the one
 /// restored.
 /// </summary>
 internal void Initialize(IEnumerable<Renderer> renderers){foreach(var r in renderers)if(r&&!borrowed.ContainsKey(r))borrowed.Add(r,r.enabled);}
 internal GameObject AddShape(string shape,float scale,Vector3 offset){var visual=Breaditation.Shapes.Attach(transform,shape,scale,offset);created.Add(visual);return visual;}
 internal void AddPetal(Transform a,Transform b){var visual=Breaditation.Shapes.Attach(a,"loaf",1,Vector3.zero);created.Add(visual);petals.Add(Tuple.Create(a,b,visual.transform));}
 /// <summary>
 /// Each petal sits at the midpoint from a to b in a's space, points toward b and scales with the
 /// distance; a length of 2 gives scale (1.5, 1.5, about 2.86). Below 0.0001 the previous pose is
 /// kept.
 /// </summary>
 void LateUpdate(){if(Disposed)return;foreach(var kv in borrowed)if(kv.Key)kv.Key.enabled=false;foreach(var p in petals){var a=p.Item1;var b=p.Item2;var v=p.Item3;if(a&&b&&v){var local=a.InverseTransformPoint(b.position);var length=local.magnitude;if(length>=.0001f){v.localPosition=local*.5f;v.localRotation=Quaternion.FromToRotation(Vector3.forward,local/length);v.localScale=new Vector3(length*.75f,length*.75f,length/.7f);}}}
  if(Spin){angle=(angle+35*Time.deltaTime)%360;foreach(var v in created)if(v)v.transform.localRotation=Quaternion.AngleAxis(angle,Vector3.forward);}}
 /// <summary>
 /// A flag is restored only while the renderer is still off, so one re-enabled elsewhere keeps that
 /// state.
 /// </summary>
 public void Dispose(){if(Disposed)return;Disposed=true;foreach(var kv in borrowed)if(kv.Key&&!kv.Key.enabled)kv.Key.enabled=kv.Value;borrowed.Clear();foreach(var v in created)if(v)UnityEngine.Object.Destroy(v);created.Clear();petals.Clear();UnityEngine.Object.Destroy(this);}
 void OnDisable(){Dispose();} void OnDestroy(){Dispose();}
}}
