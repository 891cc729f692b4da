// The host's example of the library parts 004 and 008: an E7 bank through each AnimalContactConstraint with and without
// a slam layer, and 008's AnimalBraceTiming around a walking Acrid's gait timing.
extern alias P004;
extern alias P008;
using System;
using System.IO;
using System.Linq;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

static partial class Host
{
    /// <summary>
    /// W turns the local pose of bone i into a world pose by recursing up Parent indices until it
    /// reaches a negative parent. The child position is rotated as q·v·q⁻¹, with v as a pure
    /// quaternion, then added to the parent position, and the rotations are multiplied. Scale stays
    /// local. Example: a parent at (1,0,0) with no rotation and a child at local (0,2,0) gives
    /// world (1,2,0).
    /// </summary>
    static Pose W(MotionBank k, Pose[] p, int i)
    {
        int q = k.Bones[i].Parent; if (q < 0) return p[i];
        var w = W(k, p, q); var r = w.Rotation * new Q4(p[i].Position.X, p[i].Position.Y, p[i].Position.Z, 0) * w.Rotation.Inverse;
        return new Pose(w.Position + new V3(r.X, r.Y, r.Z), w.Rotation * p[i].Rotation, p[i].Scale);
    }

    static partial void LibraryExample()
    {
        // The whole e7.emb file from the application's base directory is read into memory and
        // parsed from a MemoryStream.
        var bank = MotionBank.Read(new MemoryStream(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "e7.emb"))));
        // rest is the mixer's pose with no layers (null), and it is the reference for every
        // displacement below.
        var rest = new Pose[bank.Bones.Length]; var mixer = new PoseMixer(bank, "idle"); mixer.Evaluate(null, rest);
        // D returns the largest world-space distance of the named bones from their rest positions,
        // formatted to three decimals.
        string D(Pose[] p, params string[] b) => b.Max(n => { int i = Array.FindIndex(bank.Bones, x => x.Name == n); var d = W(bank, p, i).Position - W(bank, rest, i).Position; return Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z); }).ToString("F3");
        var walk = new WeightedMotion(bank.Find("walk"), 0, 1); var slam = new WeightedMotion(bank.Find("slam"), .5f, 1);
        // strike has Priority 1, while idle keeps the default priority.
        var idle = new MotionLayer { Samples = new[] { new WeightedMotion(bank.Find("idle"), 0, 1) } }; var strike = new MotionLayer { Priority = 1, Samples = new[] { slam } };
        foreach (var part in new[] { "004", "008" })
            foreach (var layers in new[] { new[] { idle }, new[] { idle, strike } })
            {
                // dynamic lets a single path call Apply and CorrectedFeet on either
                // AnimalContactConstraint, since the two come from separately aliased assemblies.
                dynamic c = part == "004" ? (dynamic)new P004::AnimalContactConstraint(bank) : new P008::AnimalContactConstraint(bank);
                // want is the body displacement the mixer alone produces, measured before Apply
                // changes pose in place. The report compares the constrained result against it.
                var pose = new Pose[rest.Length]; mixer.Evaluate(layers, pose); var want = D(pose, "Body"); c.Apply(layers, pose, true);
                Say("library " + part + " contact " + (layers.Length > 1 ? "slam" : "idle") + ": body moves " + D(pose, "Body") + " of " + want + ", feet off their spots "
                    + D(pose, "ForeFootL", "ForeFootR", "HindFootL", "HindFootR") + ", re-planted " + c.CorrectedFeet);
            }
        // The gait timing inside would retime slam too, were it given it.
        var croco = Game.Spawn("CrocoBody", 0, new Vector3(20, 0, 0)); var gait = new GaitCalibration { ReferenceFoot = bank.Bones.Length - 1, ContactCues = walk.Clip.Cues };
        // walk and slam get the same travel per cycle and the same cycles per metre.
        foreach (var id in new[] { "walk", "slam" }) { gait.TravelPerCycle.Add(id, new V3(0, -1.5f, 0)); gait.CyclesPerWorldMetre.Add(id, .5f); }
        var timing = new P008::AnimalBraceTiming(Find<SkinnedMeshRenderer>(croco, "CrocoMesh"), bank, gait);
        croco.inputBank.moveVector = Vector3.forward * .5f; var now = new[] { new MotionLayer { Samples = new[] { walk } }, strike };
        // The first ten frames only step. Retime runs on each of the remaining 30 (i = 10 to 39),
        // which matches the "30 frames" in the report.
        for (int i = 0; i < 40; i++) { Frames(1); if (i > 9) timing.Retime(now, now.Select(l => new NativeMotionCandidate { Motion = l })); }
        Say("library 008 brace timing, 30 frames of walk+slam: walk time " + walk.Time.ToString("F3") + ", slam time " + slam.Time);
        // OwnsCues and LocalPresentationOffset are read after Dispose, so the line reports the
        // state Dispose leaves behind.
        timing.Dispose(); Say("library 008 brace timing disposed: owns walk cues=" + timing.OwnsCues(walk.Clip) + ", offset " + timing.LocalPresentationOffset);
        UnityEngine.Object.Destroy(croco.gameObject); Frames(1);
    }
}
