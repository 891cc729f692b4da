/*
 * Strips horn strike samples (clips slash_left, slash_right and slam) from every motion layer and
 * native candidate before handing them to a wrapped gait timing, so that timing never sees those
 * clips. Layers or candidates left with no samples are dropped. Cue and presentation calls are
 * forwarded to the wrapped object. Once disposed, every member becomes a no-op or returns a
 * neutral value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eclipse.AdvancedSkins;
using UnityEngine;

/// <summary>Wraps the native gait timing and keeps horn strike samples (slashes and slam) out of it.</summary>
public sealed class AnimalBraceTiming : ISkinMotionTiming, IDisposable, ISkinPresentationOffset {
    private readonly ISkinMotionTiming inner;
    private readonly ISkinPresentationOffset presentation;
    private bool disposed;
    public AnimalBraceTiming(SkinnedMeshRenderer renderer, MotionBank bank, GaitCalibration calibration) : this((ISkinMotionTiming)new CrocoModelGaitTiming(renderer, bank, calibration)) { }
    /// <summary>
    /// The presentation side is optional: if inner does not implement ISkinPresentationOffset, the
    /// field stays null and the offset members fall back to zero and false.
    /// </summary>
    internal AnimalBraceTiming(ISkinMotionTiming inner) { this.inner = inner ?? throw new ArgumentNullException(nameof(inner)); presentation = inner as ISkinPresentationOffset; }
    private static bool HornStrike(WeightedMotion sample) => sample.Clip.Id == "slash_left" || sample.Clip.Id == "slash_right" || sample.Clip.Id == "slam";
    /// <summary>
    /// Copies group, priority, blend and bone mask into a new layer whose Samples holds only
    /// non-strike samples, leaving the caller's layer array untouched.
    /// </summary>
    private static MotionLayer Underlying(MotionLayer layer) => new MotionLayer { Group = layer.Group, Priority = layer.Priority, Blend = layer.Blend, BoneMask = layer.BoneMask,
        Samples = layer.Samples.Where(sample => !HornStrike(sample)).ToArray() };
    public void Retime(MotionLayer[] composed, IEnumerable<NativeMotionCandidate> observed) {
        if (disposed) return;
        MotionLayer[] mixerLayers = composed.Select(Underlying).Where(layer => layer.Samples.Length != 0).ToArray();
        // Candidates keep their source layer and rank but carry the filtered motion, and a
        // candidate made only of strikes is removed instead of being passed with no samples.
        NativeMotionCandidate[] nativeCandidates = observed.Select(candidate => new NativeMotionCandidate { SourceLayer = candidate.SourceLayer,
            SourceRank = candidate.SourceRank, Motion = Underlying(candidate.Motion)}).Where(candidate => candidate.Motion.Samples.Length != 0).ToArray();
        inner.Retime(mixerLayers, nativeCandidates);
    }
    public bool OwnsCues(MotionClip clip) => !disposed && inner.OwnsCues(clip);
    public void AdvanceCues(Action<string> emit) { if (!disposed) inner.AdvanceCues(emit); }
    public Vector3 LocalPresentationOffset => disposed || presentation == null ? Vector3.zero : presentation.LocalPresentationOffset;
    public bool Restarted => !disposed && presentation != null && presentation.Restarted;
    public void ResetPresentation() { if (!disposed) presentation?.ResetPresentation(); }
    /// <summary>
    /// The flag is set before inner is disposed, so repeated calls dispose inner only once.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; ((IDisposable)inner).Dispose(); }
}
