// Item displays on native ChildLocator children follow custom bones while an advanced skin is worn.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace Eclipse.AdvancedSkins {
/// <summary>child: a ChildLocator name where the game hangs item displays; bone: the bank bone they follow;
/// position, rotation (Euler degrees) and scale place them relative to that bone.</summary>
[Serializable] public sealed class SkinItemAttachmentRule { public string child, bone; public Vector3 position, rotation; public float scale=1; }
public sealed class SkinItemAttachmentProfile {
  internal readonly (string Child,int Bone,Vector3 Position,Quaternion Rotation,float Scale)[] Rules;
  /// <summary>Rejects a missing or duplicate child, an unknown bone, non-finite placement or a scale that is not positive.</summary>
  public SkinItemAttachmentProfile(SkinItemAttachmentRule[] rules,MotionBank bank){
    if(rules==null)throw new ArgumentNullException(nameof(rules));if(bank==null)throw new ArgumentNullException(nameof(bank));
    var seen=new HashSet<string>();
    Rules=rules.Select(r=>{
      if(r==null||string.IsNullOrWhiteSpace(r.child)||!seen.Add(r.child))throw new ArgumentException("Attachment rule child missing or repeated");
      int b=Array.FindIndex(bank.Bones,x=>x.Name==r.bone);if(b<0)throw new ArgumentException("Attachment bone not in bank: "+r.bone);
      var f=new[]{r.position.x,r.position.y,r.position.z,r.rotation.x,r.rotation.y,r.rotation.z,r.scale};
      if(!f.All(Rig.Finite)||!(r.scale>0))throw new ArgumentException("Attachment placement invalid for "+r.child);
      return (r.child,b,r.position,Quaternion.Euler(r.rotation.x,r.rotation.y,r.rotation.z),r.scale);
    }).ToArray();
  }
}
/// <summary>Each frame moves objects newly hung under a rule's native child (not bones, not locator entries) onto an anchor on the
/// rule's custom bone, keeping their local placement; Dispose hangs them back and removes the anchors.</summary>
public sealed class NativeSkinItemAttachments : ISkinEffectDriver {
  readonly List<(Transform Native,Transform Anchor)> pairs=new List<(Transform,Transform)>();
  readonly List<(Transform Item,Transform Home)> moved=new List<(Transform,Transform)>();
  readonly HashSet<Transform> keep; readonly ChildLocator locator; bool disposed;
  public NativeSkinItemAttachments(SkinnedMeshRenderer renderer,ChildLocator anchor,SkinItemAttachmentProfile profile){
    if(!renderer)throw new ArgumentNullException(nameof(renderer));if(!anchor)throw new ArgumentNullException(nameof(anchor));if(profile==null)throw new ArgumentNullException(nameof(profile));
    var model=renderer.GetComponentInParent<AdvancedSkinModel>();if(!model||!model.HasNativeSnapshot)throw new InvalidOperationException("Attachments need a captured advanced skin model");
    locator=anchor;keep=new HashSet<Transform>(model.NativeBones.Where(b=>b));var bones=renderer.bones;
    foreach(var r in profile.Rules){
      var native=anchor.FindChild(r.Child);if(!native)continue;
      if(r.Bone>=bones.Length||!bones[r.Bone])throw new InvalidOperationException("Custom bone missing for "+r.Child);
      var a=new GameObject("ItemAnchor_"+r.Child).transform;a.SetParent(bones[r.Bone],false);
      a.localPosition=r.Position;a.localRotation=r.Rotation;a.localScale=Vector3.one*r.Scale;pairs.Add((native,a));
    }
  }
  public void Update(){
    if(disposed)return;moved.RemoveAll(m=>!m.Item);
    foreach(var (native,a) in pairs){
      if(!native||!a)continue;
      for(int i=native.childCount-1;i>=0;i--){var c=native.GetChild(i);if(keep.Contains(c)||Array.Exists(locator.transformPairs,x=>x.transform==c))continue;moved.Add((c,native));c.SetParent(a,false);}
    }
  }
  public void Dispose(){
    if(disposed)return;disposed=true;
    foreach(var (item,home) in moved)if(item&&home)item.SetParent(home,false);
    moved.Clear();foreach(var p in pairs)if(p.Anchor)UnityEngine.Object.Destroy(p.Anchor.gameObject);pairs.Clear();
  }
}
}
