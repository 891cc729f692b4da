/*
 * Corrects a mixed quadruped pose. The constructor finds four leg chains by bone name and records
 * each foot's rest height as its floor. Each Apply first braces Body and Chest during horn
 * strikes, then lifts any foot below its floor with analytic two-bone IK. Bracing is enabled only
 * for skins whose id contains AcridE7 and whose slam clip animates Body. It re-mixes the layers
 * without strike samples into a scratch pose and uses that pose's feet as targets.
 */
using System;
using System.Linq;
using Eclipse.AdvancedSkins;

/// <summary>Two-bone foot IK for the supplied reptile quadruped. Each side has fore and hind legs.
/// One constraint owns all four chains.</summary>
public sealed class AnimalContactConstraint : ISkinPoseConstraint {
    private readonly MotionBank bank;
    /// <summary>
    /// Entries are ordered ForeL, ForeR, HindL, HindR, and each holds the bone indices of Upper,
    /// Lower and Foot.
    /// </summary>
    private readonly int[][] chains; // upper, lower, foot
    /// <summary>
    /// Rest-pose world Z of each chain's foot, in chain order, used by Apply as that foot's ground
    /// height.
    /// </summary>
    private readonly float[] floor;
    /// <summary>
    /// Stays null unless the constructor enables bracing, and Brace checks it to decide whether to
    /// run.
    /// </summary>
    private readonly PoseMixer braceMixer;
    private readonly Pose[] braceBase;
    private readonly int body, chest;
    public int CorrectedFeet { get; private set; }

    public AnimalContactConstraint(MotionBank bank) {
        this.bank = bank ?? throw new ArgumentNullException(nameof(bank));
        chains = new[] { "Fore", "Hind" }.SelectMany(prefix => new[] { "L", "R" }.Select(side => new[] { "Upper", "Lower", "Foot" }
            .Select(part => Array.FindIndex(bank.Bones, b => b.Name == prefix + part + side)).ToArray())).ToArray();
        // Every bone must exist and each limb must be a direct parent chain, so Solve can treat
        // lower as the child of upper and foot as the child of lower.
        if (chains.Any(c => c.Any(i => i < 0) || bank.Bones[c[1]].Parent != c[0] || bank.Bones[c[2]].Parent != c[1])) throw new ArgumentException("Expected four two-segment limbs");
        var rest = bank.Bones.Select(b => b.Rest).ToArray();
        floor = chains.Select(c => World(rest, c[2]).Position.Z).ToArray();
        body = Array.FindIndex(bank.Bones, b => b.Name == "Body");
        chest = Array.FindIndex(bank.Bones, b => b.Name == "Chest");
        if (bank.SkinId.Contains("AcridE7") && bank.Find("slam").Tracks.Any(t => t.Bone == body)) {
            braceMixer = new PoseMixer(bank, "idle"); braceBase = new Pose[bank.Bones.Length];
        }
    }

    private static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static float Length(V3 v) => (float)Math.Sqrt(Dot(v, v));
    /// <summary>
    /// A near-zero vector maps to the X axis instead of dividing by zero.
    /// </summary>
    private static V3 Unit(V3 v) { float l = Length(v); return l < 1e-8f ? new V3(1, 0, 0) : v * (1f / l); }
    private static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    private static V3 Rotate(Q4 q, V3 v) { Q4 r = q * new Q4(v.X, v.Y, v.Z, 0) * q.Inverse; return new V3(r.X, r.Y, r.Z); }
    private static Q4 FromTo(V3 a, V3 b) {
        a = Unit(a); b = Unit(b); float d = Dot(a, b);
        // Nearly opposite vectors make the half-angle form degenerate, so this returns a 180
        // degree turn (w 0) about an axis perpendicular to a.
        if (d < -0.99999f) { V3 axis = Unit(Cross(a, Math.Abs(a.X) < 0.8 ? new V3(1, 0, 0) : new V3(0, 1, 0))); return new Q4(axis.X, axis.Y, axis.Z, 0); }
        // The quaternion (a×b, 1+a·b), normalized, is the shortest rotation from a to b. For
        // example, a=X and b=Y gives (0,0,1,1), a 90 degree turn about Z.
        V3 c = Cross(a, b); return new Q4(c.X, c.Y, c.Z, 1 + d).Normalized();
    }
    /// <summary>
    /// Composes local poses recursively up the parent chain and forces scale to one, with no
    /// caching between calls.
    /// </summary>
    private Pose World(Pose[] p, int i) {
        Pose local = p[i]; int parent = bank.Bones[i].Parent; if (parent < 0) return local;
        Pose up = World(p, parent); return new Pose(up.Position + Rotate(up.Rotation, local.Position), (up.Rotation * local.Rotation).Normalized(), new V3(1, 1, 1));
    }
    private void Solve(Pose[] p, int[] c, Pose target) {
        Pose ra = World(p, c[0]), lw = World(p, c[1]);
        // Segment lengths are the child bones' local offsets: l1 runs from upper to lower and l2
        // from lower to foot.
        V3 toGoal = target.Position - ra.Position; float l1 = Length(p[c[1]].Position), l2 = Length(p[c[2]].Position), desired = Length(toGoal);
        // Out-of-reach targets, judged with a 2e-4 tolerance, leave the pose unchanged and are not
        // counted.
        if (desired > l1 + l2 + 2e-4f || desired < Math.Abs(l1 - l2) - 2e-4f) return;
        float reach = Math.Max(Math.Abs(l1 - l2) + 1e-5f, Math.Min(l1 + l2 - 1e-5f, desired));
        // The bend side is the current knee offset projected off the goal axis, so the knee keeps
        // bending the way it already did.
        V3 axis = Unit(toGoal), pole = lw.Position - ra.Position; pole = pole - axis * Dot(pole, axis);
        if (Length(pole) < 1e-4f) pole = Cross(axis, Math.Abs(axis.Z) < .8f ? new V3(0, 0, 1) : new V3(0, 1, 0)); pole = Unit(pole);
        // Law of cosines gives the knee's distance along the goal axis. With l1=l2=1 and reach=1,
        // x=0.5 and the knee sits sqrt(0.75) off the axis.
        float x = (l1 * l1 + reach * reach - l2 * l2) / (2 * reach);
        V3 knee = ra.Position + axis * x + pole * (float)Math.Sqrt(Math.Max(0, l1 * l1 - x * x));
        V3 end = ra.Position + axis * reach;
        // Each segment keeps its current world rotation but is turned so its child offset points
        // at the new knee or end point.
        Q4 upper = (FromTo(Rotate(ra.Rotation, p[c[1]].Position), knee - ra.Position) * ra.Rotation).Normalized();
        Q4 lower = (FromTo(Rotate(lw.Rotation, p[c[2]].Position), end - knee) * lw.Rotation).Normalized();
        int parent = bank.Bones[c[0]].Parent; Q4 parentWorld = parent < 0 ? Q4.Identity : World(p, parent).Rotation;
        // World rotations become local by undoing each parent's world rotation, and the foot ends
        // up with the target's rotation.
        p[c[0]].Rotation = (parentWorld.Inverse * upper).Normalized();
        p[c[1]].Rotation = (upper.Inverse * lower).Normalized();
        p[c[2]].Rotation = (lower.Inverse * target.Rotation).Normalized();
        CorrectedFeet++;
    }

    private static bool HornStrike(WeightedMotion s) => s.Clip.Id == "slash_left" || s.Clip.Id == "slash_right" || s.Clip.Id == "slam";
    /// <summary>During horn strikes, blend Body/Chest between the pose without the strikes and the full
    /// pose, choosing the largest body strength before any foot would stretch, then re-plant the feet.</summary>
    private void Brace(MotionLayer[] layers, Pose[] pose) {
        if (braceMixer == null || !layers.Any(l => l.Samples.Any(s => s.Weight > .001f && HornStrike(s)))) return;
        MotionLayer[] underlying = layers.Select(l => new MotionLayer { Group = l.Group, Priority = l.Priority, Blend = l.Blend, BoneMask = l.BoneMask,
            Samples = l.Samples.Where(s => !HornStrike(s)).ToArray() }).Where(l => l.Samples.Length != 0).ToArray();
        braceMixer.Evaluate(underlying, braceBase);
        // Targets are the feet of the strike-free pose, so the feet stay planted where they would
        // be without the strikes.
        var targets = chains.Select(c => World(braceBase, c[2])).ToArray();
        Pose desiredBody = pose[body], desiredChest = pose[chest];
        // As a side effect, valid writes the blended Body and Chest into pose. It then checks
        // every foot target against a tighter margin than Solve's tolerance.
        Func<float, bool> valid = strength => {
            pose[body] = Pose.Blend(braceBase[body], desiredBody, strength);
            pose[chest] = Pose.Blend(braceBase[chest], desiredChest, strength);
            for (int i = 0; i < chains.Length; i++) {
                var c = chains[i]; float desired = Length(targets[i].Position - World(pose, c[0]).Position);
                float l1 = Length(pose[c[1]].Position), l2 = Length(pose[c[2]].Position);
                if (desired > l1 + l2 - .00002f || desired < Math.Abs(l1 - l2) + .00002f) return false;
            }
            return true;
        };
        float candidate = 1;
        if (!valid(1)) {
            // Bisect the strength and keep the last feasible one.
            float good = 0, bad = 1;
            // Twelve halvings narrow the interval to 1/4096, and good moves only to strengths that
            // passed.
            for (int i = 0; i < 12; i++) { float strength = (good + bad) * .5f; if (valid(strength)) good = strength; else bad = strength; }
            // valid is rerun so pose holds the chosen blend rather than the last strength probed.
            candidate = good; valid(candidate);
        }
        // All leg bones return to the strike-free pose before being re-solved toward their
        // targets.
        foreach (var c in chains) foreach (int bone in c) pose[bone] = braceBase[bone];
        if (candidate > .00001f) for (int i = 0; i < chains.Length; i++) Solve(pose, chains[i], targets[i]);
    }

    public void Apply(MotionLayer[] layers, Pose[] pose, bool grounded) { CorrectedFeet = 0;
        // A death sample weighted above 0.001 skips both bracing and grounding.
        if (layers.Any(l => l.Samples.Any(s => s.Weight > .001f && s.Clip.Id == "death"))) return;
        Brace(layers, pose);
        if (!grounded) return;
        for (int i = 0; i < chains.Length; i++) {
            // Only feet more than 1e-4 below their floor are corrected, and the target raises Z
            // while keeping X, Y and rotation.
            Pose foot = World(pose, chains[i][2]); if (foot.Position.Z >= floor[i] - 1e-4f) continue;
            foot.Position = new V3(foot.Position.X, foot.Position.Y, floor[i]);
            Solve(pose, chains[i], foot);
        }
    }
}
