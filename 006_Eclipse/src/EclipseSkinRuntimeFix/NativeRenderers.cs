/*
 * Returns the renderers under an object together with what a character skin knows about them. It
 * gathers the skin's renderer and mesh-replacement references, the model's base renderer list and
 * each renderer's hierarchy path, then passes them to Select. A fixed table of paths marks
 * renderers that belong to a body's own model, and it matches even when the root object is a
 * clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EclipseSkinRuntimeFix {
internal static partial class NativeRenderers {
	/// <summary>
	/// Entries are a root name, a slash and a child path; lookups are ordinal and case-sensitive.
	/// </summary>
	private static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal) {
		"mdlLoader/PilotFemaleMesh", "mdlLoader/LoaderMechMesh", "mdlLoader/PilotFemaleFoldedOverJumpsuit",
		"mdlFalseSon/FalseSon_Body", "mdlFalseSon/FalseSon_Cloth", "mdlFalseSon/L_FalseSon_Weapon",
		"mdlSeeker/meshSeekerBody", "mdlSeeker/meshSeekerCloth", "mdlSeeker/meshSeekerGlass",
		"mdlChef/meshChef", "mdlChef/meshChefPizzaCutter", "mdlChef/meshlChefCleaver", "mdlChef/meshChefOven", "mdlChef/meshChefIceBox",
		"mdlCroco/CrocoMesh", "mdlCroco/CrocoSpineMesh", "mdlHuntress/HuntressMesh", "mdlHuntress/BowMesh", "mdlHuntress/HuntressScarfMesh",
		"mdlHuntress (1)/HuntressMesh", "mdlHuntress (1)/BowMesh", "mdlHuntress (1)/HuntressScarfMesh", "mdlMerc/MercMesh",
		"mdlMerc/MercSwordMesh", "mdlTreebot/TreebotBotMesh", "mdlTreebot/TreebotRootMesh", "mdlTreebot/TreebotLeafletMesh",
		"mdlTreebot/TreebotFlowerMesh", "mdlVoidSurvivor/mdlVoidSurvivorBody", "mdlVoidSurvivor/mdlVoidSurvivorHead",
		"mdlVoidSurvivor/mdlVoidSurvivorMetal", "mdlVoidSurvivor/metalcollar.001",
		"mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh",
		"mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh",
		"mdlBandit2/Bandit2AccessoriesMesh"
	};
	/// <summary>
	/// Forwards to the GameObject overload on the component's object.
	/// </summary>
	public static T[] GetSkinRenderers<T>(this Component owner, bool inactive=false, SkinDefParams parameters=null) where T: Renderer {
		return owner.gameObject.GetSkinRenderers<T>(inactive, parameters);
	}
	public static T[] GetSkinRenderers<T>(this GameObject owner, bool inactive=false, SkinDefParams parameters=null) where T: Renderer {
		T[] source = owner.GetComponentsInChildren<T>(inactive);
		// The model is looked up on the owner first, then on its parents; the skin controller on
		// the owner first, then on the model.
		CharacterModel model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
		ModelSkinController controller = owner.GetComponent<ModelSkinController>() ?? (model ? model.GetComponent<ModelSkinController>() : null);
		var skinRefs = new HashSet<Renderer>();
		SkinDefParams def = parameters;
		// Without explicit parameters, the first skin's params serve as the reference set.
		if(!def && controller && controller.skins != null && controller.skins.Length > 0 && controller.skins[0])
			def = controller.skins[0].skinDefParams;
		if(def) {
			// Entries whose renderer is missing or destroyed fail Unity's boolean check and are
			// skipped.
			if(def.rendererInfos != null)
				foreach(var i in def.rendererInfos)
					if(i.renderer)
						skinRefs.Add(i.renderer);
			if(def.meshReplacements != null)
				foreach(var i in def.meshReplacements)
					if(i.renderer)
						skinRefs.Add(i.renderer);
		}
		var modelRefs = new HashSet<Renderer>();
		if(model && model.baseRendererInfos != null)
			foreach(var i in model.baseRendererInfos)
				if(i.renderer)
					modelRefs.Add(i.renderer);

		// For each renderer, Select receives its name, whether it is in the skin and model sets,
		// its path from owner, and whether that path is a listed native one.
		return Select(source, x => x.name, x => skinRefs.Contains(x), x => modelRefs.Contains(x),
				x => Path(x.transform, owner.transform), x => IsKnownNativePath(Path(x.transform, owner.transform)));
	}
	internal static bool IsKnownNativePath(string path) {
		if(path == null) return false;
		// A path with no slash is only a root name and never matches.
		int slash = path.IndexOf('/');
		if(slash < 0) return false;
		string root = path.Substring(0, slash);
		// Drops a trailing (Clone), seven characters, from the root segment only:
		// mdlLoader(Clone)/LoaderMechMesh is looked up as mdlLoader/LoaderMechMesh.
		if(root.EndsWith("(Clone)", StringComparison.Ordinal))
			root = root.Substring(0, root.Length - 7);
		return NativePaths.Contains(root + path.Substring(slash));
	}
	static string Path(Transform t, Transform root) {
		var parts = new List<string>();
		// Walks up from t and stops after adding root; if root is not an ancestor, the path runs
		// to the top of the hierarchy.
		for(Transform c = t; c; c = c.parent) {
			parts.Add(c.name);
			if(c == root) break;
		}
		// Names were gathered leaf first, so reversing them gives root/.../leaf.
		parts.Reverse();
		return string.Join("/", parts);
	}
}
}
