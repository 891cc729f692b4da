/*
 * Gathers the renderers under a character object and hands them to the Select overload that builds
 * the result, together with tests for membership in the skin's renderer lists, in the model's base
 * renderer list and in a fixed table of native mesh paths. The skin references come from
 * explicitly passed parameters, or else from the first skin of the model's skin controller. Paths
 * run from the owner down to each renderer, and the path check ignores a "(Clone)" suffix on the
 * first segment so that instantiated models still match the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace EclipseSkinRuntimeFix
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Entries start at the model object's own name and go down to the renderer, the same form
        /// Path produces; lookups are case-sensitive.
        /// </summary>
        private static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal)
        {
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
            "mdlBandit2/Bandit2AccessoriesMesh"
        };

        /// <summary>
        /// Forwards to the GameObject version for the component's object.
        /// </summary>
        public static T[] GetSkinRenderers<T>(this UnityEngine.Component owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
        {
            return GetSkinRenderers<T>(owner.gameObject, inactive, parameters);
        }

        public static T[] GetSkinRenderers<T>(this GameObject owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
        {
            // The inactive flag decides whether renderers on inactive children are included.
            T[] all = owner.GetComponentsInChildren<T>(inactive);
            var model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
            var controller = owner.GetComponent<ModelSkinController>() ?? (model ? model.GetComponent<ModelSkinController>() : null);
            var skinRefs = new HashSet<Renderer>();
            SkinDefParams source = parameters;
            // Explicit parameters take precedence; otherwise the first entry in the controller's
            // skin list supplies them, and if neither exists the skin set stays empty.
            if (!source && controller && controller.skins != null && controller.skins.Length > 0 && controller.skins[0])
                source = controller.skins[0].skinDefParams;
            if (source)
            {
                if (source.rendererInfos != null)
                    foreach (var info in source.rendererInfos) if (info.renderer) skinRefs.Add(info.renderer);
                if (source.meshReplacements != null)
                    foreach (var replacement in source.meshReplacements) if (replacement.renderer) skinRefs.Add(replacement.renderer);
            }
            // Renderers listed in the character model's base renderer infos, with missing entries
            // skipped.
            var modelRefs = new HashSet<Renderer>();
            if (model && model.baseRendererInfos != null)
                foreach (var info in model.baseRendererInfos) if (info.renderer) modelRefs.Add(info.renderer);
            // Names, skin and model membership, paths and the native-path test are passed as
            // delegates, so Path is computed again inside the last delegate rather than reused.
            return Select(all,
                x => x.name, x => skinRefs.Contains(x), x => modelRefs.Contains(x),
                x => Path(x.transform, owner.transform), x => IsKnownNativePath(Path(x.transform, owner.transform)));
        }

        internal static bool IsKnownNativePath(string path)
        {
            if (path == null) return false;
            int slash = path.IndexOf('/');
            // A path with no slash is a bare object name and never matches.
            if (slash < 0) return false;
            string root = path.Substring(0, slash);
            // Only the first segment is trimmed, seven being the length of "(Clone)"; for example
            // "mdlMerc(Clone)/MercMesh" becomes "mdlMerc/MercMesh", which is in the set.
            if (root.EndsWith("(Clone)", StringComparison.Ordinal)) root = root.Substring(0, root.Length - 7);
            return NativePaths.Contains(root + path.Substring(slash));
        }

        private static string Path(Transform t, Transform root)
        {
            var parts = new List<string>();
            // Collects names from the renderer upward and stops after the root is added, so the
            // owner's name starts the path; if root is not an ancestor, the walk continues to the
            // scene root.
            for (var n = t; n; n = n.parent) { parts.Add(n.name); if (n == root) break; }
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
