/*
 * Replaces a Seeker's native skill visuals with bread shapes by putting a BreadEffectLease on each
 * effect object. Update runs each frame: it drops dead leases, follows the actor's vehicle seat,
 * reads effect objects from private fields of the current entity states, and every half second
 * scans the model for lotus meshes. Global seat events also attach and release the vehicle lease.
 * Dispose unsubscribes those events and ends every lease, so it must run before the instance is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

namespace EclipsePlaytestSeekerE7 {
sealed class BreadNativeEffects : ISkinEffectDriver, IDisposable {
 /// <summary>
 /// Each field lookup is null when the field is missing or has another type, and Update then skips
 /// that state's branch.
 /// </summary>
 static readonly FieldInfo indicator=CheckedField(typeof(EntityStates.Seeker.UnseenHand),"areaIndicatorInstance",typeof(GameObject));
 static readonly FieldInfo charge=CheckedField(typeof(EntityStates.Seeker.BaseChargePalmBlast),"chargeVfxInstanceTransform",typeof(Transform));
 static readonly FieldInfo lotus=CheckedField(typeof(EntityStates.Seeker.Meditate),"lotus",typeof(GameObject));
 static FieldInfo CheckedField(Type t,string name,Type expected){var f=t.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);return f!=null&&f.FieldType==expected?f:null;}
 readonly Dictionary<GameObject,BreadEffectLease> leases=new Dictionary<GameObject,BreadEffectLease>();
 readonly SkinnedMeshRenderer renderer;readonly Transform modelRoot;readonly CharacterBody actor;readonly EntityStateMachine[] machines;
 BreadHudColors colors;VehicleSeat seat;BreadEffectLease vehicle;bool disposed;float nextDisplayCheck;
 /// <summary>
 /// Throws when the renderer has no CharacterModel parent, or when an actor is given whose model
 /// transform does not contain the renderer. Entity state machines are cached once from the actor.
 /// </summary>
 internal BreadNativeEffects(SkinnedMeshRenderer renderer,CharacterBody actor){this.renderer=renderer;this.actor=actor;var m=renderer.GetComponentInParent<CharacterModel>();if(!m)throw new InvalidOperationException("Bread model unavailable");modelRoot=m.transform;if(actor){if(!actor.modelLocator||!actor.modelLocator.modelTransform||!renderer.transform.IsChildOf(actor.modelLocator.modelTransform))throw new InvalidOperationException("Bread actor model ownership mismatch");machines=actor.GetComponents<EntityStateMachine>();}colors=new BreadHudColors(actor);VehicleSeat.onPassengerEnterGlobal+=Enter;VehicleSeat.onPassengerExitGlobal+=Exit;}
 /// <summary>
 /// The array copy lets entries be removed while looping; a lease is dropped when its root or lease
 /// object is gone or already disposed.
 /// </summary>
 public void Update(){if(disposed||!renderer)return;foreach(var kv in leases.ToArray())if(!kv.Key||!kv.Value||kv.Value.Disposed){if(kv.Value)kv.Value.Dispose();leases.Remove(kv.Key);}
  // Polling the seat here catches passenger changes that the events missed; the old vehicle lease
  // is released before a new one is attached.
  if(actor){var s=VehicleSeat.FindVehicleSeatWithPassenger(actor.gameObject,seat);if(s!=seat){ReleaseVehicle();if(s)AttachVehicle(s);}
   foreach(var m in machines){var state=m?m.state:null;if(state==null)continue;
    // Only indicators cast by this actor get a pretzel, which lies flat and sits slightly raised.
    if(indicator!=null&&state is EntityStates.Seeker.UnseenHand){var target=indicator.GetValue(state) as GameObject;var ind=target?target.GetComponent<UnseenHandIndicator>():null;if(ind&&ind.caster==actor)Attach(target,"pretzel",.8f,Vector3.up*.04f,false,true);}
    if(charge!=null&&state is EntityStates.Seeker.BaseChargePalmBlast){var target=charge.GetValue(state) as Transform;if(target&&target.IsChildOf(actor.modelLocator.modelTransform))Attach(target.gameObject,"pretzel",.65f,Vector3.zero,false,false);}
    if(lotus!=null&&state is EntityStates.Seeker.Meditate){var target=lotus.GetValue(state) as GameObject;if(target&&target.transform.IsChildOf(actor.modelLocator.modelTransform))AttachLotus(target);}
   }}
  // Unscaled time keeps the scan at half a second even when game time is slowed or paused. It
  // finds lotus meshes that are not reached through the Meditate state.
  if(Time.unscaledTime>=nextDisplayCheck){nextDisplayCheck=Time.unscaledTime+.5f;foreach(var child in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)){if(child.name=="meshSeekerLotus"&&child.bones.Length==20&&child.transform.IsChildOf(modelRoot))AttachLotus(child.gameObject);}}
 }
 void Enter(VehicleSeat current,GameObject passenger){if(!disposed&&actor&&passenger==actor.gameObject){ReleaseVehicle();AttachVehicle(current);}}
 /// <summary>
 /// Releases on an exit from the tracked seat even if the passenger is someone else.
 /// </summary>
 void Exit(VehicleSeat current,GameObject passenger){if(current==seat||(actor&&passenger==actor.gameObject))ReleaseVehicle();}
 /// <summary>
 /// Only Sojourn vehicles with flattenable effects are leased. Renderers under blast radius
 /// indicators are left out, so those stay visible while the rest give way to a large spinning
 /// pretzel.
 /// </summary>
 void AttachVehicle(VehicleSeat current){if(!current||current.currentPassengerBody!=actor)return;var sojourn=current.GetComponent<SojournVehicleBase>();if(!sojourn||!sojourn.effectsToFlatten)return;seat=current;var root=sojourn.effectsToFlatten;var preserve=new HashSet<Renderer>();var full=sojourn as SojournVehicle;if(full&&full.blastRadiusIndicators!=null)foreach(var indicator in full.blastRadiusIndicators)if(indicator)foreach(var r in indicator.GetComponentsInChildren<Renderer>(true))preserve.Add(r);var renderers=root.GetComponentsInChildren<Renderer>(true).Where(r=>!preserve.Contains(r)).ToArray();vehicle=root.AddComponent<BreadEffectLease>();vehicle.Initialize(renderers);vehicle.AddShape("pretzel",3.2f,Vector3.zero);vehicle.Spin=true;}
 void ReleaseVehicle(){if(vehicle)vehicle.Dispose();vehicle=null;seat=null;}
 /// <summary>
 /// A root that is outside a valid scene or already leased is ignored. With hideMeshes false no
 /// renderer is borrowed, so the native effect stays visible beside the shape.
 /// </summary>
 void Attach(GameObject root,string shape,float scale,Vector3 offset,bool hideMeshes,bool horizontal){if(!root||!root.scene.IsValid()||leases.ContainsKey(root))return;var renderers=hideMeshes?root.GetComponentsInChildren<Renderer>(true).Where(r=>r is MeshRenderer||r is SkinnedMeshRenderer).ToArray():new Renderer[0];var lease=root.AddComponent<BreadEffectLease>();lease.Initialize(renderers);var visual=lease.AddShape(shape,scale,offset);if(horizontal)visual.transform.localRotation=Quaternion.Euler(90,0,0);leases.Add(root,lease);}
 /// <summary>
 /// Each lotus mesh needs all nine base and tip bone pairs, named 001 to 009. If any one is
 /// missing, the method returns without a lease and a later call tries again. A lotus that already
 /// sits under a lease is skipped.
 /// </summary>
 void AttachLotus(GameObject root){if(!root||!root.scene.IsValid()||leases.ContainsKey(root))return;var renderers=root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.name=="meshSeekerLotus"&&r.bones.Length==20).ToArray();if(renderers.Length==0||renderers.Any(r=>r.GetComponentInParent<BreadEffectLease>()))return;var pairs=new List<Tuple<Transform,Transform>>();foreach(var mesh in renderers)for(int i=1;i<=9;i++){var basePart=mesh.bones.FirstOrDefault(b=>b&&b.name=="Petal.Base."+i.ToString("000"));var tip=mesh.bones.FirstOrDefault(t=>t&&t.name=="Petal.Tip."+i.ToString("000"));if(!basePart||!tip)return;pairs.Add(Tuple.Create(basePart,tip));}var lease=root.AddComponent<BreadEffectLease>();lease.Initialize(renderers.Cast<Renderer>().ToArray());foreach(var p in pairs)lease.AddPetal(p.Item1,p.Item2);leases.Add(root,lease);}
 public void Dispose(){if(disposed)return;disposed=true;colors?.Dispose();colors=null;VehicleSeat.onPassengerEnterGlobal-=Enter;VehicleSeat.onPassengerExitGlobal-=Exit;ReleaseVehicle();foreach(var lease in leases.Values)if(lease)lease.Dispose();leases.Clear();}
}}
