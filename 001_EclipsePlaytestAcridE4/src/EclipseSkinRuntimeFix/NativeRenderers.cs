/*
 * Gathers the data used to sort a character's renderers for skinning. GetSkinRenderers collects
 * every child renderer of type T, plus the renderers referenced by the skin parameters and by the
 * model's base renderer infos. It passes these sets, each renderer's path relative to the owner,
 * and a native-path test to Select. IsKnownNativePath matches a path against a fixed list after
 * removing a (Clone) suffix from its first segment.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EclipseSkinRuntimeFix {
internal static partial class NativeRenderers {
private static readonly HashSet<string> NativePaths=new HashSet<string>(StringComparer.Ordinal){
"mdlLoader/PilotFemaleMesh","mdlLoader/LoaderMechMesh","mdlLoader/PilotFemaleFoldedOverJumpsuit",
"mdlFalseSon/FalseSon_Body","mdlFalseSon/FalseSon_Cloth","mdlFalseSon/L_FalseSon_Weapon",
"mdlSeeker/meshSeekerBody","mdlSeeker/meshSeekerCloth","mdlSeeker/meshSeekerGlass",
"mdlChef/meshChef","mdlChef/meshChefPizzaCutter","mdlChef/meshlChefCleaver","mdlChef/meshChefOven","mdlChef/meshChefIceBox",
"mdlCroco/CrocoMesh","mdlCroco/CrocoSpineMesh",
"mdlHuntress/HuntressMesh","mdlHuntress/BowMesh","mdlHuntress/HuntressScarfMesh",
"mdlHuntress (1)/HuntressMesh","mdlHuntress (1)/BowMesh","mdlHuntress (1)/HuntressScarfMesh",
"mdlMerc/MercMesh","mdlMerc/MercSwordMesh","mdlTreebot/TreebotBotMesh","mdlTreebot/TreebotRootMesh","mdlTreebot/TreebotLeafletMesh","mdlTreebot/TreebotFlowerMesh",
"mdlVoidSurvivor/mdlVoidSurvivorBody","mdlVoidSurvivor/mdlVoidSurvivorHead","mdlVoidSurvivor/mdlVoidSurvivorMetal","mdlVoidSurvivor/metalcollar.001",
"mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh","mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh","mdlBandit2/Bandit2AccessoriesMesh"
};
public static T[] GetSkinRenderers<T>(this Component owner,bool inactive=false,SkinDefParams parameters=null) where T:Renderer{
return GetSkinRenderers<T>(owner.gameObject,inactive,parameters);
}
public static T[] GetSkinRenderers<T>(this GameObject owner,bool inactive=false,SkinDefParams parameters=null) where T:Renderer{
T[] all=owner.GetComponentsInChildren<T>(inactive);
// The CharacterModel may sit on the owner or on an ancestor, and the skin controller is looked up
// on the owner first, then on that model.
var model=owner.GetComponent<CharacterModel>()??owner.GetComponentInParent<CharacterModel>();
var controller=owner.GetComponent<ModelSkinController>()??(model?model.GetComponent<ModelSkinController>():null);
var skinRefs=new HashSet<Renderer>();
// When no parameters are given, it uses the first skin's skinDefParams. A missing controller or an
// empty skin list leaves p unset, so no skin references are collected.
var p=parameters;if(!p&&controller&&controller.skins!=null&&controller.skins.Length>0&&controller.skins[0])p=controller.skins[0].skinDefParams;
if(p){
if(p.rendererInfos!=null)foreach(var v in p.rendererInfos)if(v.renderer)skinRefs.Add(v.renderer);
if(p.meshReplacements!=null)foreach(var v in p.meshReplacements)if(v.renderer)skinRefs.Add(v.renderer);
}
var modelRefs=new HashSet<Renderer>();
if(model&&model.baseRendererInfos!=null)foreach(var v in model.baseRendererInfos)if(v.renderer)modelRefs.Add(v.renderer);
// Paths begin with the owner's own name, which lets them line up with the model-rooted entries in
// NativePaths.
return Select(all,x=>x.name,x=>skinRefs.Contains(x),x=>modelRefs.Contains(x),x=>Path(x.transform,owner.transform),x=>IsKnownNativePath(Path(x.transform,owner.transform)));
}
internal static bool IsKnownNativePath(string path){
if(path==null)return false;
int split=path.IndexOf('/');if(split<0)return false;
// For example, mdlCroco(Clone)/CrocoMesh becomes mdlCroco/CrocoMesh and matches. Only the first
// segment is stripped, and a path with no slash, such as the owner alone, never matches.
string root=path.Substring(0,split);if(root.EndsWith("(Clone)",StringComparison.Ordinal))root=root.Substring(0,root.Length-7);
return NativePaths.Contains(root+path.Substring(split));
}
private static string Path(Transform t,Transform root){
var parts=new System.Collections.Generic.List<string>();
// The walk goes upward and includes root's own name. If root is not an ancestor, it runs to the
// top of the hierarchy. Reversing the list puts the names in root-first order.
for(;t;t=t.parent){parts.Add(t.name);if(t==root)break;}parts.Reverse();return string.Join("/",parts);
}
}
}
