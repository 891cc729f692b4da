/*
 * Corrects the pose of a four-legged skin after animation mixing. During horn strikes it blends
 * the body and chest toward the strike only as far as the legs can still reach their braced
 * footholds. While grounded, it lifts any foot that sits below its rest height back up. The
 * constructor finds four three-bone limb chains and records each foot's rest height, and Apply
 * runs the death check, then Brace, then the ground pass, both passes using the same two-bone
 * Solve. World recomputes world transforms from the local pose array on every call, so each step
 * sees what earlier steps wrote.
 */
using System;
using System.Linq;
using Eclipse.AdvancedSkins;

/// <summary>Keeps a four-legged skin's feet from sinking below their rest height while grounded, and braces the limbs during horn strikes.</summary>
public sealed class AnimalContactConstraint : ISkinPoseConstraint
{
    private readonly MotionBank bank;
    /// <summary>
    /// One entry per limb in the order ForeL, ForeR, HindL, HindR, each holding bone indices for
    /// upper, lower and foot; the first, for example, is built from ForeUpperL, ForeLowerL and
    /// ForeFootL.
    /// </summary>
    private readonly int[][] chains;
    /// <summary>
    /// Rest-pose world Z of each foot, indexed like chains.
    /// </summary>
    private readonly float[] floor;
    /// <summary>
    /// Null unless bracing was set up in the constructor, in which case Brace returns immediately.
    /// </summary>
    private readonly PoseMixer braceMixer;
    private readonly Pose[] braceBase;
    private readonly int body, chest;
    public int CorrectedFeet { get; private set; }

    public AnimalContactConstraint(MotionBank bank)
    {
        this.bank = bank ?? throw new ArgumentNullException("bank");
        chains = new[] { "Fore", "Hind" }
            .SelectMany(prefix => new[] { "L", "R" }
                .Select(side => new[] { "Upper", "Lower", "Foot" }
                    .Select(part => Array.FindIndex(bank.Bones, b => b.Name == prefix + part + side)).ToArray()))
            .ToArray();
        // Rejects the bank if any bone is missing, or if lower is not a direct child of upper and
        // foot a direct child of lower, because Solve rewrites the three rotations as a parent
        // chain.
        if (chains.Any(c => c.Any(i => i < 0) || bank.Bones[c[1]].Parent != c[0] || bank.Bones[c[2]].Parent != c[1]))
            throw new ArgumentException("Expected four two-segment limbs");
        // Each foot's rest-pose height serves as its floor.
        var rest = bank.Bones.Select(b => b.Rest).ToArray();
        floor = chains.Select(c => World(rest, c[2]).Position.Z).ToArray();
        body = Array.FindIndex(bank.Bones, b => b.Name == "Body");
        chest = Array.FindIndex(bank.Bones, b => b.Name == "Chest");
        // Bracing is only set up when the slam clip moves the body bone.
        if (bank.SkinId.Contains("AcridE7") && bank.Find("slam").Tracks.Any(t => t.Bone == body))
        {
            braceMixer = new PoseMixer(bank, "idle");
            braceBase = new Pose[bank.Bones.Length];
        }
    }
    private static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    private static float Length(V3 v) { return (float)Math.Sqrt(Dot(v, v)); }
    /// <summary>
    /// Near-zero vectors map to the X axis rather than dividing by zero.
    /// </summary>
    private static V3 Unit(V3 v) { float l = Length(v); return l < .00000001f ? new V3(1, 0, 0) : v * (1 / l); }
    private static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    private static V3 Rotate(Q4 q, V3 v) { var r = q * new Q4(v.X, v.Y, v.Z, 0) * q.Inverse; return new V3(r.X, r.Y, r.Z); }
    /// <summary>
    /// Shortest-arc rotation from a to b, built as the normalized quaternion (a×b, 1+a·b); when the
    /// vectors are nearly opposite that form collapses, so a half-turn about an axis perpendicular
    /// to a is returned instead.
    /// </summary>
    private static Q4 FromTo(V3 a, V3 b)
    {
        a = Unit(a); b = Unit(b);
        float d = Dot(a, b);
        if (d < -.99999f) { var axis = Unit(Cross(a, Math.Abs(a.X) < .8 ? new V3(1, 0, 0) : new V3(0, 1, 0))); return new Q4(axis.X, axis.Y, axis.Z, 0); }
        var c = Cross(a, b);
        return new Q4(c.X, c.Y, c.Z, 1 + d).Normalized();
    }
    /// <summary>
    /// Composes local poses from the bone up through its parents to the root, ignoring scale;
    /// nothing is cached, so changes to the pose array are seen at once.
    /// </summary>
    private Pose World(Pose[] p, int i)
    {
        var local = p[i]; int par = bank.Bones[i].Parent;
        if (par < 0) return local;
        var parent = World(p, par);
        return new Pose(parent.Position + Rotate(parent.Rotation, local.Position), (parent.Rotation * local.Rotation).Normalized(), new V3(1, 1, 1));
    }
    private void Solve(Pose[] p, int[] c, Pose target)
    {
        var root = World(p, c[0]); var middle = World(p, c[1]);
        var toTarget = target.Position - root.Position;
        float upper = Length(p[c[1]].Position), lower = Length(p[c[2]].Position), dist = Length(toTarget);
        const float EPS = .0002f;
        // Targets out of reach, beyond the tolerance, leave the limb untouched and are not
        // counted.
        if (dist > upper + lower + EPS || dist < Math.Abs(upper - lower) - EPS) return;
        // Keeps the distance strictly inside the reachable range so the knee height below never
        // takes the square root of a negative number.
        float d = Math.Max(Math.Abs(upper - lower) + .00001f, Math.Min(upper + lower - .00001f, dist));
        // The bend plane follows the current knee: the pole is the knee offset with its component
        // along the target axis removed, falling back to a fixed perpendicular when the knee lies
        // on that axis.
        var axis = Unit(toTarget); var pole = middle.Position - root.Position; pole = pole - axis * Dot(pole, axis);
        if (Length(pole) < .0001f) pole = Cross(axis, Math.Abs(axis.Z) < .8 ? new V3(0, 0, 1) : new V3(0, 1, 0));
        pole = Unit(pole);
        // Law of cosines gives how far along the axis the knee sits; with upper 1, lower 1 and d
        // 1, side is 0.5 and the knee rises sqrt(1 − 0.25) ≈ 0.866 along the pole.
        float side = (upper * upper + d * d - lower * lower) / (2 * d);
        var elbow = root.Position + axis * side + pole * (float)Math.Sqrt(Math.Max(0, upper * upper - side * side));
        var wrist = root.Position + axis * d;
        // Each segment's current world direction is rotated onto its new direction, keeping its
        // existing twist.
        var r0 = (FromTo(Rotate(root.Rotation, p[c[1]].Position), elbow - root.Position) * root.Rotation).Normalized();
        var r1 = (FromTo(Rotate(middle.Rotation, p[c[2]].Position), wrist - elbow) * middle.Rotation).Normalized();
        // World rotations become locals by removing each parent's world rotation; the foot takes
        // the target's world rotation.
        int grandparent = bank.Bones[c[0]].Parent; var w0 = grandparent < 0 ? Q4.Identity : World(p, grandparent).Rotation;
        p[c[0]].Rotation = (w0.Inverse * r0).Normalized();
        p[c[1]].Rotation = (r0.Inverse * r1).Normalized();
        p[c[2]].Rotation = (r1.Inverse * target.Rotation).Normalized();
        CorrectedFeet++;
    }
    // Horn strikes are identified by clip id.
    private static bool HornStrike(WeightedMotion s) { return s.Clip.Id == "slash_left" || s.Clip.Id == "slash_right" || s.Clip.Id == "slam"; }

    /// <summary>During a horn strike, blend body and chest toward the strike pose only as far as all four feet can still reach their braced positions, then solve the limbs onto those positions.</summary>
    private void Brace(MotionLayer[] layers, Pose[] pose)
    {
        // Does nothing unless bracing is set up and some layer plays a horn-strike clip with
        // meaningful weight.
        if (braceMixer == null || !layers.Any(l => l.Samples.Any(s => s.Weight > .001f && HornStrike(s)))) return;
        // Evaluate the motion without the horn-strike samples to get the braced foot targets.
        var bracing = layers.Select(l => new MotionLayer(){ Group=l.Group, Priority=l.Priority, Blend=l.Blend, BoneMask=l.BoneMask, Samples=l.Samples.Where(s => !HornStrike(s)).ToArray()}).Where(l => l.Samples.Length>0).ToArray();
        braceMixer.Evaluate(bracing, braceBase);
        var targets = chains.Select(c => World(braceBase, c[2])).ToArray();
        var desiredBody = pose[body]; var desiredChest = pose[chest];
        // Writes body and chest at the given strength into the live pose and reports whether every
        // limb could still reach its braced foot, using a slightly tighter margin than Solve.
        Func<float, bool> valid = strength => { pose[body]=Pose.Blend(braceBase[body],desiredBody,strength); pose[chest]=Pose.Blend(braceBase[chest],desiredChest,strength);
            for (int k=0;k<chains.Length;k++) { var c=chains[k]; float d=Length(targets[k].Position-World(pose,c[0]).Position), u=Length(pose[c[1]].Position), l=Length(pose[c[2]].Position);
                if (d>u+l-.00002f || d<Math.Abs(u-l)+.00002f) return false; } return true; };
        float strength=1;
        // Twelve bisection steps find the largest passing strength to within 1/4096; the final
        // call rewrites the pose at that strength, since the last test may have failed.
        if (!valid(1)) {
            float low=0, high=1; for (int i=0;i<12;i++) { float t=(low+high)*.5f; if (valid(t)) low=t; else high=t; }
            strength=low; valid(strength);
        }
        // Limb bones restart from the braced pose before solving.
        foreach (var c in chains) foreach (int i in c) pose[i]=braceBase[i];
        // At zero strength the body and chest already match the braced pose, so the limbs need no
        // solving.
        if (strength <= .00001f) return;
        for (int k=0;k<chains.Length;k++) Solve(pose, chains[k], targets[k]);
    }

    public void Apply(MotionLayer[] layers, Pose[] pose, bool grounded)
    {
        CorrectedFeet = 0;
        // Any weighted death clip skips all correction, leaving CorrectedFeet at zero.
        if (layers.Any(l => l.Samples.Any(s => s.Weight > .001f && s.Clip.Id=="death"))) return;
        Brace(layers,pose);
        if (!grounded) return;
        for (int k = 0; k < chains.Length; k++)
        {
            // Feet at or above their floor, within a small tolerance, are left alone; a lower foot
            // is raised straight up to the floor, keeping its world X, Y and rotation.
            var w = World(pose, chains[k][2]); if (w.Position.Z >= floor[k] - .0001f) continue;
            w.Position.Z = floor[k]; Solve(pose, chains[k], w);
        }
    }
}
