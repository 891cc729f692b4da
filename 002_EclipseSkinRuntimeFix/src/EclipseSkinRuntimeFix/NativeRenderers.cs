/*
 * Gathers renderers of one type under a character model and hands each to Select with flags for
 * the active skin's renderer list, the model's base renderer list, and a fixed table of known
 * native paths. A separate component on a SkinnedMeshRenderer logs its mesh, material, shader and
 * albedo texture each time that combination changes.
 */
using UnityEngine;
using RoR2;
using System.Collections.Generic;
using System;

namespace EclipseSkinRuntimeFix {
	internal static partial class NativeRenderers {
		/// <summary>
		/// Ordinal-compared model-root/child paths, written without the "(Clone)" suffix that
		/// IsKnownNativePath strips from the root.
		/// </summary>
		static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal) {
			"mdlLoader/PilotFemaleMesh","mdlLoader/LoaderMechMesh","mdlLoader/PilotFemaleFoldedOverJumpsuit",
			"mdlFalseSon/FalseSon_Body","mdlFalseSon/FalseSon_Cloth","mdlFalseSon/L_FalseSon_Weapon",
			"mdlSeeker/meshSeekerBody","mdlSeeker/meshSeekerCloth","mdlSeeker/meshSeekerGlass",
			"mdlChef/meshChef","mdlChef/meshChefPizzaCutter","mdlChef/meshlChefCleaver","mdlChef/meshChefOven","mdlChef/meshChefIceBox",
			"mdlCroco/CrocoMesh","mdlCroco/CrocoSpineMesh",
			"mdlHuntress/HuntressMesh","mdlHuntress/BowMesh","mdlHuntress/HuntressScarfMesh",
			"mdlHuntress (1)/HuntressMesh","mdlHuntress (1)/BowMesh","mdlHuntress (1)/HuntressScarfMesh",
			"mdlMerc/MercMesh","mdlMerc/MercSwordMesh",
			"mdlTreebot/TreebotBotMesh","mdlTreebot/TreebotRootMesh","mdlTreebot/TreebotLeafletMesh","mdlTreebot/TreebotFlowerMesh",
			"mdlVoidSurvivor/mdlVoidSurvivorBody","mdlVoidSurvivor/mdlVoidSurvivorHead","mdlVoidSurvivor/mdlVoidSurvivorMetal","mdlVoidSurvivor/metalcollar.001",
			"mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh","mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh","mdlBandit2/Bandit2AccessoriesMesh"
		};
		public static T[] GetSkinRenderers<T>(this Component owner, bool inactive = false, RoR2.SkinDefParams parameters = null) where T : Renderer => GetSkinRenderers<T>(owner.gameObject, inactive, parameters);
		/// <summary>
		/// The CharacterModel is looked up on the owner or its parents, and the ModelSkinController
		/// on the owner, then on that model.
		/// </summary>
		public static T[] GetSkinRenderers<T>(this GameObject owner, bool inactive = false, RoR2.SkinDefParams parameters = null) where T : Renderer {
			var all = owner.GetComponentsInChildren<T>(inactive);
			var model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
			var controller = owner.GetComponent<ModelSkinController>() ?? ((bool)model ? model.GetComponent<ModelSkinController>() : null);
			var skinRefs = new HashSet<Renderer>();
			var selectedParams = parameters;
			// Without explicit parameters, the first skin in the controller's list supplies the
			// reference renderers; a null or empty list leaves skinRefs empty.
			if (!selectedParams && controller && controller.skins is { Length: > 0 } && controller.skins[0])
				selectedParams = controller.skins[0].skinDefParams;
			if (selectedParams) {
				// Both rendererInfos and meshReplacements count as skin references, and entries
				// with a missing renderer are skipped.
				if (selectedParams.rendererInfos != null) foreach (var info in selectedParams.rendererInfos) if (info.renderer) skinRefs.Add(info.renderer);
				if (selectedParams.meshReplacements != null) foreach (var replacement in selectedParams.meshReplacements) if (replacement.renderer) skinRefs.Add(replacement.renderer);
			}
			var modelRefs = new HashSet<Renderer>();
			if ((bool)model && model.baseRendererInfos != null) foreach (var info in model.baseRendererInfos) if (info.renderer) modelRefs.Add(info.renderer);
			// Paths are built relative to the owner, so the root segment is the owner's own name.
			return Select(all, x => x.name, x => skinRefs.Contains(x), x => modelRefs.Contains(x), x => Path(x.transform, owner.transform), x => IsKnownNativePath(Path(x.transform, owner.transform)));
		}
		/// <summary>
		/// Matches only the root segment and the text after the first slash, e.g.
		/// "mdlMerc(Clone)/MercMesh" becomes "mdlMerc/MercMesh" and is found; a path with no slash
		/// returns false.
		/// </summary>
		internal static bool IsKnownNativePath(string path) {
			if (path == null) return false;
			var slash = path.IndexOf('/');
			if (slash < 0) return false;
			var root = path.Substring(0, slash);
			// 7 is the length of "(Clone)".
			if (root.EndsWith("(Clone)", StringComparison.Ordinal)) root = root.Substring(0, root.Length - 7);
			return NativePaths.Contains(root + path.Substring(slash));
		}
		/// <summary>
		/// Walks parents from t up to and including root, then reverses, so MercMesh under mdlMerc
		/// gives "mdlMerc/MercMesh"; if root is not an ancestor, the walk runs to the scene root.
		/// </summary>
		static string Path(Transform t, Transform root) { var e = new List<string>(); var c = t; while (c) { e.Add(c.name); if (c == root) break; c = c.parent; } e.Reverse(); return string.Join("/", e); }
	}

	// Logs actual SkinnedMeshRenderer material transitions.
	internal sealed class HuntressMaterialProbe : MonoBehaviour {
		SkinnedMeshRenderer target; string previous;
		/// <summary>
		/// Reuses an existing probe on the renderer rather than stacking a second one.
		/// </summary>
		public static void Attach(SkinnedMeshRenderer renderer) {
			if (!renderer) return; var probe = renderer.GetComponent<HuntressMaterialProbe>() ?? renderer.gameObject.AddComponent<HuntressMaterialProbe>(); probe.target = renderer;
		}
		void Awake() { target = GetComponent<SkinnedMeshRenderer>(); }
		void LateUpdate() {
			if (!target) target = GetComponent<SkinnedMeshRenderer>();
			// Nothing is logged while the renderer has no mesh.
			if (!target || !target.sharedMesh) return;
			var mat = target.sharedMaterial;
			var tex = mat && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
			var log = target.sharedMesh.name + "#" + target.sharedMesh.GetInstanceID() + " material=" + (mat ? mat.name + "#" + mat.GetInstanceID() : "null") + " shader=" + ((bool)mat && (bool)mat.shader ? mat.shader.name : "null") + " albedo=" + (tex ? tex.name + "#" + tex.GetInstanceID() : "null");
			// Logging happens only when the composed state string differs from the last one.
			if (log == previous) return; previous = log;
			Debug.Log("ECLIPSE_HUNTRESS_APPLIED mesh=" + log + " renderer=" + target.name);
		}
		/// <summary>
		/// Clearing the last state makes the next enable log the current state again.
		/// </summary>
		void OnDisable() { previous = null; }
	}
}
