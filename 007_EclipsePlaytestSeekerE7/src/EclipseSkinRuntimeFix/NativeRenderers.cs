/*
 * Extension methods gather a model's renderers of type T and pass them to Select with per-renderer
 * tests. These tests ask whether the skin parameters list the renderer, whether the
 * CharacterModel's base renderer infos list it, and whether its path from the owner is in a fixed
 * set of native paths. Paths are case-sensitive, and IsKnownNativePath ignores a "(Clone)" suffix
 * on the first segment, so instantiated models match their prefab names. The fixed set is built
 * once in the static constructor and only read afterwards.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace EclipseSkinRuntimeFix
{
	internal static partial class NativeRenderers
	{
		static readonly HashSet<string> NativePaths;
		/// <summary>
		/// Forwards to the GameObject overload, so both take the same route.
		/// </summary>
		public static T[] GetSkinRenderers<T>(this Component owner,bool inactive=false,SkinDefParams parameters=null) where T:Renderer => owner.gameObject.GetSkinRenderers<T>(inactive,parameters);
		public static T[] GetSkinRenderers<T>(this GameObject owner,bool inactive=false,SkinDefParams parameters=null) where T:Renderer
		{
			var candidates=owner.GetComponentsInChildren<T>(inactive);
			// The model is looked up on the owner first, then on its parents; the controller falls
			// back to the model's object.
			var body=owner.GetComponent<CharacterModel>()??owner.GetComponentInParent<CharacterModel>();
			var controller=owner.GetComponent<ModelSkinController>()??(body?body.GetComponent<ModelSkinController>():null);
			var skinRefs=new HashSet<Renderer>();
			var skin=parameters;
			// Explicit parameters win; otherwise the controller's first skin is used, and a
			// missing or empty skin list leaves skinRefs empty.
			if(!skin&&controller&&controller.skins!=null&&controller.skins.Length>0&&controller.skins[0])skin=controller.skins[0].skinDefParams;
			if(skin)
			{
				if(skin.rendererInfos!=null)foreach(var info in skin.rendererInfos)if(info.renderer)skinRefs.Add(info.renderer);
				if(skin.meshReplacements!=null)foreach(var r in skin.meshReplacements)if(r.renderer)skinRefs.Add(r.renderer);
			}
			var modelRefs=new HashSet<Renderer>();
			if(body&&body.baseRendererInfos!=null)foreach(var info in body.baseRendererInfos)if(info.renderer)modelRefs.Add(info.renderer);
			// Paths are taken relative to owner, so their first segment is the owner's own name.
			return Select<T>(candidates,x=>x.name,x=>skinRefs.Contains(x),x=>modelRefs.Contains(x),x=>Path(x.transform,owner.transform),x=>IsKnownNativePath(Path(x.transform,owner.transform)));
		}
		internal static bool IsKnownNativePath(string path)
		{
			if(path==null)return false;
			// A path with no slash is only the root object, so it never counts as native.
			int slash=path.IndexOf('/');
			if(slash<0)return false;
			string root=path.Substring(0,slash);
			// Removes the 7-character suffix, so "mdlSeeker(Clone)/meshSeekerBody" checks as
			// "mdlSeeker/meshSeekerBody"; only the first segment is changed.
			if(root.EndsWith("(Clone)",StringComparison.Ordinal))root=root.Substring(0,root.Length-7);
			return NativePaths.Contains(root+path.Substring(slash));
		}
		/// <summary>
		/// Walks up from t and stops after root; if root is not an ancestor, the path runs to the
		/// top of the hierarchy and will not match.
		/// </summary>
		static string Path(Transform t,Transform root){var parts=new List<string>();for(var x=t;x;x=x.parent){parts.Add(x.name);if(x==root)break;}parts.Reverse();return string.Join("/",parts);}
		static NativeRenderers(){
			// Ordinal comparison means entries must match names exactly, including case and
			// spacing such as "mdlHuntress (1)".
			var paths=new HashSet<string>(StringComparer.Ordinal);
			paths.Add("mdlLoader/PilotFemaleMesh");
			paths.Add("mdlLoader/LoaderMechMesh");
			paths.Add("mdlLoader/PilotFemaleFoldedOverJumpsuit");
			paths.Add("mdlFalseSon/FalseSon_Body");
			paths.Add("mdlFalseSon/FalseSon_Cloth");
			paths.Add("mdlFalseSon/L_FalseSon_Weapon");
			paths.Add("mdlSeeker/meshSeekerBody");
			paths.Add("mdlSeeker/meshSeekerCloth");
			paths.Add("mdlSeeker/meshSeekerGlass");
			paths.Add("mdlChef/meshChef");
			paths.Add("mdlChef/meshChefPizzaCutter");
			paths.Add("mdlChef/meshlChefCleaver");
			paths.Add("mdlChef/meshChefOven");
			paths.Add("mdlChef/meshChefIceBox");
			paths.Add("mdlCroco/CrocoMesh");
			paths.Add("mdlCroco/CrocoSpineMesh");
			paths.Add("mdlHuntress/HuntressMesh");
			paths.Add("mdlHuntress/BowMesh");
			paths.Add("mdlHuntress/HuntressScarfMesh");
			paths.Add("mdlHuntress (1)/HuntressMesh");
			paths.Add("mdlHuntress (1)/BowMesh");
			paths.Add("mdlHuntress (1)/HuntressScarfMesh");
			paths.Add("mdlMerc/MercMesh");
			paths.Add("mdlMerc/MercSwordMesh");
			paths.Add("mdlTreebot/TreebotBotMesh");
			paths.Add("mdlTreebot/TreebotRootMesh");
			paths.Add("mdlTreebot/TreebotLeafletMesh");
			paths.Add("mdlTreebot/TreebotFlowerMesh");
			paths.Add("mdlVoidSurvivor/mdlVoidSurvivorBody");
			paths.Add("mdlVoidSurvivor/mdlVoidSurvivorHead");
			paths.Add("mdlVoidSurvivor/mdlVoidSurvivorMetal");
			paths.Add("mdlVoidSurvivor/metalcollar.001");
			paths.Add("mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh");
			paths.Add("mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh");
			paths.Add("mdlBandit2/Bandit2AccessoriesMesh");
			NativePaths=paths;
		}
	}
}
