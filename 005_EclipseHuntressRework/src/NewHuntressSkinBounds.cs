/*
 * Enlarges a skinned mesh renderer's local bounds while its shared mesh name has the given prefix,
 * and restores the saved bounds when the mesh changes back or the component is disabled.
 */
using System;
using UnityEngine;

namespace EclipseHuntressRework
{
    public sealed class NewHuntressSkinBounds : MonoBehaviour
    {
        private SkinnedMeshRenderer target;
        private Bounds original;
        private bool applied;
        private Mesh boundedMesh;
        void Awake() { target = GetComponent<SkinnedMeshRenderer>(); if (target) original = target.localBounds; }
        void LateUpdate()
        {
            if (!target) return; bool replaced = target.sharedMesh && target.sharedMesh.name.StartsWith("EclipseHuntressNewSkins_", StringComparison.Ordinal);
            if (replaced)
            {
                if (!applied || boundedMesh != target.sharedMesh)
                {
                    // Saving only on first apply keeps the pre-swap bounds when one prefixed mesh
                    // replaces another.
                    if (!applied) original = target.localBounds;
                    // Spans 3.25 each way around (0, 0, 0.3); Encapsulate then grows it to cover
                    // the mesh's own bounds.
                    Bounds b = new Bounds(new Vector3(0f, 0f, 0.3f), new Vector3(6.5f, 6.5f, 6.5f));
                    b.Encapsulate(target.sharedMesh.bounds);
                    target.localBounds = b; applied = true; boundedMesh = target.sharedMesh;
                }
            }
            else if (applied) { target.localBounds = original; applied = false; boundedMesh = null; }
        }
        void OnDisable() { if (target && applied) target.localBounds = original; applied = false; boundedMesh = null; }
    }
}
