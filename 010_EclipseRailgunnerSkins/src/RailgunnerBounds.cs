/*
 * Two components temporarily override a skinned renderer's culling bounds and a muzzle transform's
 * position while RailgunnerCollection.PresentationEnabled holds, and put back the values saved in
 * Configure otherwise. Configure must run before the per-frame callbacks so the saved values are
 * the native ones. RailgunnerBounds runs late and pads the bounds of meshes in AuthoredMeshes.
 * RailgunnerMuzzle runs early and moves the MuzzleSniper child under bone 104 to the position
 * listed for the current mesh. It also restores the muzzle names of fire states recorded by
 * Remember.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Eclipse.RailgunnerSkins;

[DefaultExecutionOrder(31900)]
public sealed class RailgunnerBounds : MonoBehaviour
{
    [SerializeField] SkinnedMeshRenderer target;
    [SerializeField] Bounds original;
    [SerializeField] bool originalOffscreen;
    bool changed;

    public void Configure(SkinnedMeshRenderer r)
    {
        target = r;
        original = r.localBounds;
        originalOffscreen = r.updateWhenOffscreen;
    }

    void LateUpdate()
    {
        if (!target) return;
        if (RailgunnerCollection.PresentationEnabled && RailgunnerCollection.AuthoredMeshes.Contains(target.sharedMesh))
        {
            // Keeps the mesh's center and adds 3 to each axis. A size of (1,2,1) becomes (4,5,4),
            // which is 1.5 extra per side.
            target.localBounds = new(target.sharedMesh.bounds.center, target.sharedMesh.bounds.size + Vector3.one*3f);
            target.updateWhenOffscreen = true;
            changed = true;
        }
        else Restore();
    }
    public void Release() => Restore();
    void Restore()
    {
        // Writes back only what this component changed, so calling Restore every frame while
        // inactive leaves other writers' values alone.
        if (changed && target)
        {
            target.localBounds = original;
            target.updateWhenOffscreen = originalOffscreen;
        }
        changed = false;
    }
    void OnDisable() => Restore();
    void OnDestroy() => Restore();
}

[DefaultExecutionOrder(-32000)]
public sealed class RailgunnerMuzzle : MonoBehaviour
{
    [SerializeField] SkinnedMeshRenderer target;
    [SerializeField] ChildLocator locator;
    [SerializeField] Transform leaf, parent;
    [SerializeField] Vector3 originalPosition;
    Vector3 lastWrittenPosition;
    bool changed, warnedValidation;
    readonly List<Tuple<WeakReference<EntityStates.Railgunner.Weapon.BaseFireSnipe>,string>> touched = new();

    void WarnValidation()
    {
        if (warnedValidation) return;
        warnedValidation = true;
        RailgunnerCollection.ReportMuzzleValidation("Expected existing MuzzleSniper index3 beneath GunEnd; native locator left unchanged on " + gameObject.name);
    }
    public void Configure(SkinnedMeshRenderer r, ChildLocator c)
    {
        target = r; locator = c;
        // Bone index 104 needs at least 105 bones. On failure, leaf stays unset and Ensure refuses
        // to move anything.
        if (!r || r.bones.Length <= 104 || !c)
        {
            WarnValidation();
            return;
        }
        parent = r.bones[104]; leaf = c.FindChild("MuzzleSniper");
        if (!leaf || leaf.parent != parent || c.FindChildIndex("MuzzleSniper") != 3)
        {
            leaf=null;
            WarnValidation();
            return;
        }
        originalPosition = leaf.localPosition;
    }
    public bool Ensure()
    {
        if (!isActiveAndEnabled || !RailgunnerCollection.PresentationEnabled || !target || !target.sharedMesh || !RailgunnerCollection.MuzzlePositions.TryGetValue(target.sharedMesh, out var p)) { Restore(); return false; }
        // Rechecks the Configure conditions on every call, so a leaf that was reparented or
        // remapped since then is not moved.
        if (!leaf || !parent || leaf.parent != parent || !locator || locator.FindChildIndex("MuzzleSniper") != 3 || locator.FindChild("MuzzleSniper") != leaf)
        {
            WarnValidation();
            Restore();
            return false;
        }
        leaf.localPosition = p;
        lastWrittenPosition = p;
        changed = true;
        return true;
    }

    public void Remember(EntityStates.Railgunner.Weapon.BaseFireSnipe state)
    {
        // Records only states aimed at another muzzle, together with that name at the time of the
        // call.
        if (state.muzzleName != "MuzzleSniper") touched.Add(Tuple.Create(new WeakReference<EntityStates.Railgunner.Weapon.BaseFireSnipe>(state), state.muzzleName));
    }
    public void Release() => Restore();
    void Prune()
    {
        // Walks backward so RemoveAt does not skip entries. It drops states that were collected,
        // have no outer machine, or are no longer that machine's active state.
        for (int i = touched.Count - 1; i >= 0; i--)
            if (!touched[i].Item1.TryGetTarget(out var s) || !s.outer || s.outer.state != s)
                touched.RemoveAt(i);
    }

    void OnEnable() => Ensure();
    /// <summary>
    /// Applies the position in each update phase, and also on enable.
    /// </summary>
    void Update() { Ensure(); Prune(); }
    void FixedUpdate() => Ensure();
    void LateUpdate() => Ensure();
    void Restore()
    {
        if (changed && leaf && leaf.parent == parent)
        {
            // Leave the position alone if something else wrote its own value after us.
            if ((leaf.localPosition - lastWrittenPosition).sqrMagnitude < 1e-12f)
                leaf.localPosition = originalPosition;
        }
        changed = false;

        // Gives the recorded name back only to states that now read MuzzleSniper. The list is
        // cleared either way.
        foreach (var entry in touched)
            if (entry.Item1.TryGetTarget(out var state) && state.muzzleName == "MuzzleSniper")
                state.muzzleName = entry.Item2;
        touched.Clear();
    }
    void OnDisable() => Restore();
    void OnDestroy() => Restore();
}
