/*
 * Gathers a model's child renderers and passes them to Select along with per-renderer lookups. For
 * each renderer these give its name, whether the current skin references it, whether the model's
 * base renderer infos reference it, its owner-relative path, and whether that path is on a fixed
 * native list. Skin references come from the given SkinDefParams or, if none is given, from the
 * first skin of the owner's ModelSkinController. Paths are slash-joined transform names starting
 * at the owner.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EclipseSkinRuntimeFix {
    internal static partial class NativeRenderers {
        /// <summary>
        /// An ordinal, case-sensitive set whose first path segment is the model root name without
        /// any (Clone) suffix.
        /// </summary>
        private static readonly HashSet<string> NativePaths = new HashSet<string>(System.StringComparer.Ordinal) {
            "mdlLoader/PilotFemaleMesh",
            "mdlLoader/LoaderMechMesh",
            "mdlLoader/PilotFemaleFoldedOverJumpsuit",
            "mdlFalseSon/FalseSon_Body",
            "mdlFalseSon/FalseSon_Cloth",
            "mdlFalseSon/L_FalseSon_Weapon",
            "mdlSeeker/meshSeekerBody",
            "mdlSeeker/meshSeekerCloth",
            "mdlSeeker/meshSeekerGlass",
            "mdlChef/meshChef",
            "mdlChef/meshChefPizzaCutter",
            "mdlChef/meshlChefCleaver",
            "mdlChef/meshChefOven",
            "mdlChef/meshChefIceBox",
            "mdlCroco/CrocoMesh",
            "mdlCroco/CrocoSpineMesh",
            "mdlHuntress/HuntressMesh",
            "mdlHuntress/BowMesh",
            "mdlHuntress/HuntressScarfMesh",
            "mdlHuntress (1)/HuntressMesh",
            "mdlHuntress (1)/BowMesh",
            "mdlHuntress (1)/HuntressScarfMesh",
            "mdlMerc/MercMesh",
            "mdlMerc/MercSwordMesh",
            "mdlTreebot/TreebotBotMesh",
            "mdlTreebot/TreebotRootMesh",
            "mdlTreebot/TreebotLeafletMesh",
            "mdlTreebot/TreebotFlowerMesh",
            "mdlVoidSurvivor/mdlVoidSurvivorBody",
            "mdlVoidSurvivor/mdlVoidSurvivorHead",
            "mdlVoidSurvivor/mdlVoidSurvivorMetal",
            "mdlVoidSurvivor/metalcollar.001",
            "mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh",
            "mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh",
            "mdlBandit2/Bandit2AccessoriesMesh",
        };
        public static T[] GetSkinRenderers<T>(this Component owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer {
            return GetSkinRenderers<T>(owner.gameObject, inactive, parameters);
        }
        public static T[] GetSkinRenderers<T>(this GameObject owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer {
            T[] renderers = owner.GetComponentsInChildren<T>(inactive);
            // The CharacterModel may be on the owner or an ancestor, and the skin controller is
            // looked up on the owner first, then on that model.
            var model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
            var controller = owner.GetComponent<ModelSkinController>() ?? (model ? model.GetComponent<ModelSkinController>() : null);
            var skinRefs = new HashSet<Renderer>();
            var resolved = parameters;
            // With no parameters, the first skin's params are used. A missing or empty skins array
            // leaves resolved null and the skin set empty.
            if (!resolved && controller && controller.skins != null && controller.skins.Length != 0 && controller.skins[0]) resolved = controller.skins[0].skinDefParams;
            if (resolved) {
                // Both renderer infos and mesh replacements count as skin references, and null
                // renderers are skipped.
                if (resolved.rendererInfos != null) foreach (var info in resolved.rendererInfos) if (info.renderer) skinRefs.Add(info.renderer);
                if (resolved.meshReplacements != null) foreach (var replacement in resolved.meshReplacements) if (replacement.renderer) skinRefs.Add(replacement.renderer);
            }
            var modelRefs = new HashSet<Renderer>();
            if (model && model.baseRendererInfos != null) foreach (var info in model.baseRendererInfos) if (info.renderer) modelRefs.Add(info.renderer);
            // The path is built separately by both lambdas each time they are called.
            return Select(renderers, x => x.name, x => skinRefs.Contains(x), x => modelRefs.Contains(x),
                x => Path(x.transform, owner.transform), x => IsKnownNativePath(Path(x.transform, owner.transform)));
        }
        /// <summary>Whether a renderer path, with a "(Clone)" suffix on its root removed, is on the native allowlist.</summary>
        internal static bool IsKnownNativePath(string path) {
            if (path == null) return false;
            int slash = path.IndexOf('/'); if (slash < 0) return false;
            // Drops the 7-character "(Clone)" suffix on the root, so "mdlCroco(Clone)/CrocoMesh"
            // matches "mdlCroco/CrocoMesh". A path without a slash never matches.
            string root = path.Substring(0, slash); if (root.EndsWith("(Clone)", System.StringComparison.Ordinal)) root = root.Substring(0, root.Length - 7);
            return NativePaths.Contains(root + path.Substring(slash));
        }
        /// <summary>
        /// Walks from t upward and stops after adding root. If root is not an ancestor, the walk
        /// runs to the scene root. The list is reversed so the path reads root first.
        /// </summary>
        private static string Path(Transform t, Transform root) { var list = new List<string>(); for (; t; t = t.parent) { list.Add(t.name); if (t == root) break; } list.Reverse(); return string.Join("/", list); }
    }
}
