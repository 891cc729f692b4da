/*
 * Exercises two Acrid skins loaded through the chainloader, and the contact, bracing, brace-timing
 * and attachment types built twice under the P004 and P008 aliases. Scene tests spawn a CrocoBody
 * wearing a skin, step frames, and read the skin model's private constraint field by reflection.
 * Library tests read the e7.emb bank, mix poses with PoseMixer and apply a constraint directly to
 * that pose array. W and Moved turn local poses into world positions, so Body and foot movement
 * can be measured against the rest pose. The last test swaps the loaded plugin's private fields to
 * re-run its registration on a corrupted copy, then puts them back.
 */
extern alias P004;
extern alias P008;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>Acrid "Good Boy" (001) and "Bog Hopper" (003) through the chainloader, then the library parts 004 and 008 on the
/// E7 bank: the contact constraints' limits, bracing's strength search, the brace timing, attachment rules, failed registration.</summary>
public class AnimalTests
{
    const string GoodBoy = "EclipsePlaytestAcridE4GoodBoy", BogHopper = "EclipsePlaytestAcridE1BogHopper";
    static readonly string[] Feet = { "ForeFootL", "ForeFootR", "HindFootL", "HindFootR" };
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// xUnit builds a new instance for every test, so Started.Start runs before each one.
    /// </summary>
    public AnimalTests() => Started.Start();

    /// <summary>
    /// Each call reads a fresh bank from the test assembly's base directory, so tests never share
    /// one.
    /// </summary>
    static MotionBank E7() { using var s = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "e7.emb")); return MotionBank.Read(s); }
    /// <summary>
    /// Returns -1 when no bone has the name.
    /// </summary>
    static int Bone(MotionBank b, string n) => Array.FindIndex(b.Bones, x => x.Name == n);
    /// <summary>
    /// Recursively composes the world pose. A root bone returns its local pose; a child takes its
    /// parent's world pose, rotates its local position by the parent rotation and adds it, and
    /// multiplies the rotations. Scale stays local and is never applied to positions. Example: a
    /// parent at (0,0,1) with identity rotation and a child at local (0,0,1) gives a world position
    /// of (0,0,2).
    /// </summary>
    static Pose W(MotionBank k, Pose[] p, int i)
    {
        int q = k.Bones[i].Parent; if (q < 0) return p[i];
        // Rotates the offset with the sandwich product q·v·q⁻¹, where v is a pure quaternion with
        // w = 0.
        var w = W(k, p, q); var r = w.Rotation * new Q4(p[i].Position.X, p[i].Position.Y, p[i].Position.Z, 0) * w.Rotation.Inverse;
        return new Pose(w.Position + new V3(r.X, r.Y, r.Z), w.Rotation * p[i].Rotation, p[i].Scale);
    }
    static float Dist(V3 a, V3 b) { var d = a - b; return (float)Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z); }
    /// <summary>
    /// Gives the world-space distance that one named bone moves between two poses.
    /// </summary>
    static float Moved(MotionBank k, Pose[] p, Pose[] from, string bone) => Dist(W(k, p, Bone(k, bone)).Position, W(k, from, Bone(k, bone)).Position);
    static MotionLayer Layer(MotionBank b, int priority, params (string Id, float Time)[] s) =>
        new MotionLayer { Priority = priority, Samples = s.Select(x => new WeightedMotion(b.Find(x.Id), x.Time, 1)).ToArray() };
    /// <summary>
    /// Evaluating with null layers gives the pose these tests use as the rest pose.
    /// </summary>
    static Pose[] Mix(MotionBank b, MotionLayer[] layers) { var p = new Pose[b.Bones.Length]; new PoseMixer(b, "idle").Evaluate(layers, p); return p; }

    /// <summary>The contact constraint of part 001 (in the loaded Good Boy plug-in), 004 or 008.</summary>
    static ISkinPoseConstraint Contact(string part, MotionBank bank) => part == "001"
        ? (ISkinPoseConstraint)Activator.CreateInstance(Started.Plugin("eclipseplaytest.acrid.e4").GetType().Assembly.GetType("AnimalContactConstraint"), bank)
        : part == "004" ? new P004::AnimalContactConstraint(bank) : new P008::AnimalContactConstraint(bank);
    /// <summary>
    /// Reflection is used because the 001 constraint comes from the plugin assembly and is only
    /// known as an object here; the call works on any type with a CorrectedFeet property.
    /// </summary>
    static int Raised(object c) => (int)c.GetType().GetProperty("CorrectedFeet").GetValue(c);

    static (CharacterBody Body, SkinnedMeshRenderer R, AdvancedSkinModel Model) Wear(string skin)
    {
        // Waits three frames after spawning before the renderer and the skin model are read.
        var body = Game.Spawn("CrocoBody", Started.SkinIndex("CrocoBody", skin)); Started.Frames(3); var m = body.modelLocator.modelTransform;
        return (body, m.GetComponentsInChildren<SkinnedMeshRenderer>().First(x => x.name == "CrocoMesh"), m.GetComponent<AdvancedSkinModel>());
    }
    static object Constraint(AdvancedSkinModel m) => typeof(AdvancedSkinModel).GetField("constraint", Private).GetValue(m);
    static Transform B(SkinnedMeshRenderer r, string name) => r.bones.First(b => b.name == name);

    [Fact]
    public void GoodBoyAndBogHopperRegisterOnCrocoBodyAndDisplay()
    {
        // Each log line carries the revision and the number of custom bones the skin added.
        Assert.Contains("ACRID_E4_REGISTERED revision=p1 customBones=17", Started.Log);
        Assert.Contains("ACRID_E1_REGISTERED revision=p1 customBones=15", Started.Log);
        // Both the skin list and the display list must keep the default skin at index 0.
        foreach (var skins in new[] { Started.Skins("CrocoBody"), Started.DisplaySkins("CrocoBody") })
        {
            Assert.Equal("skinCrocoDefault", skins[0].name);
            Assert.Contains(skins, s => s.name == GoodBoy && Language.GetString(s.nameToken) == "Good Boy (Playtest)");
            Assert.Contains(skins, s => s.name == BogHopper && Language.GetString(s.nameToken) == "Bog Hopper (Playtest)");
        }
    }

    [Fact]
    public void GoodBoyRaisesSunkFeetOnlyGroundedAndAliveAndCarriesItemDisplaysOnCustomBones()
    {
        // The native Head from ChildLocator is kept so the item display's return can be checked
        // after the switch back to skin 0.
        var (body, r, model) = Wear(GoodBoy); var native = body.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("Head");
        var item = body.modelLocator.modelTransform.GetComponent<CharacterModel>().AddItemDisplay("Head", "Test", Vector3.zero).transform;
        // The corrected count varies frame to frame, so the maximum over 60 frames is taken; it
        // must reach all four feet at some point.
        int most = 0; for (int i = 0; i < 60; i++) { Started.Frames(1); most = Math.Max(most, Raised(Constraint(model))); }
        // Every foot is held at least 0.06 up, within a 1 mm tolerance.
        Assert.Equal(4, most); Assert.True(Feet.Min(f => B(r, f).position.y) > .06f - 1e-3f);
        // The item display sits under an intermediate child of the custom Head bone, 0.1 away from
        // it.
        Assert.Equal(B(r, "Head"), item.parent.parent); Assert.Equal(.1f, Vector3.Distance(item.position, B(r, "Head").position), 3);
        // An upward velocity of 8 lifts the body; three frames later it is airborne and no foot
        // may be corrected.
        body.characterMotor.velocity = new Vector3(0, 8, 0); Started.Frames(3);
        Assert.False(body.characterMotor.isGrounded); Assert.Equal(0, Raised(Constraint(model)));
        while (!body.characterMotor.isGrounded) Started.Frames(1);
        EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(new EntityStates.GenericCharacterDeath()); Started.Frames(60);
        // Once dead, nothing is corrected and the feet are free to sink below zero.
        Assert.Equal(0, Raised(Constraint(model))); Assert.True(Feet.Min(f => B(r, f).position.y) < 0);
        // Switching to skin 0 must return the item to the native Head at zero offset.
        Game.SetSkin(body, 0); Started.Frames(1);
        Assert.Equal(native, item.parent); Assert.Equal(Vector3.zero, item.localPosition);
        Started.Done(body);
    }

    [Fact]
    public void BogHopperAimTurnsBodyOverPlantedFeetAndKeepsShellAboveFloor()
    {
        var (body, r, model) = Wear(BogHopper); var animator = body.modelLocator.modelTransform.GetComponent<Animator>();
        // Foot positions and the Body rotation are recorded before aiming.
        var before = Feet.Select(f => B(r, f).position).ToArray(); var turn = B(r, "Body").rotation;
        // Both aim cycles are set to 1; after two frames Body must have turned between 20 and 40
        // degrees.
        animator.SetFloat("aimPitchCycle", 1); animator.SetFloat("aimYawCycle", 1); Started.Frames(2);
        var aim = (GroundedAimConstraint)Constraint(model);
        Assert.InRange(Quaternion.Angle(turn, B(r, "Body").rotation), 20, 40);
        // Every planted foot must stay within 1 mm of where it was.
        Assert.All(Feet.Select((f, i) => Vector3.Distance(B(r, f).position, before[i])), d => Assert.True(d < 1e-3f, d.ToString()));
        Assert.Equal(4, aim.CorrectedFeet); Assert.InRange(aim.Lift, .01f, .25f);
        // Finds the lowest vertex whose first bone influence is Body by mapping it through
        // bone.localToWorldMatrix · bindpose; only boneIndex0 is considered.
        var m = r.sharedMesh; var w = m.boneWeights;
        float low = Enumerable.Range(0, w.Length).Where(i => r.bones[w[i].boneIndex0] == B(r, "Body"))
            .Min(i => (r.bones[w[i].boneIndex0].localToWorldMatrix * m.bindposes[w[i].boneIndex0]).MultiplyPoint3x4(m.vertices[i]).y);
        // The shell must lie between 1 mm below the floor and 1 cm above it.
        Assert.InRange(low, -1e-3f, .01f);
        Started.Done(body);
    }

    [Theory]
    [InlineData("004")]
    [InlineData("008")]
    public void LibraryContactMovesBodyOnlyAsFarAsFeetReachUnderSlamAndReplantsThem(string part)
    {
        // The slam stack puts slam at priority 1 over idle; the idle stack reuses the same idle
        // layer.
        var bank = E7(); var rest = Mix(bank, null);
        var idle = new[] { Layer(bank, 0, ("idle", 0)) }; var slam = new[] { idle[0], Layer(bank, 1, ("slam", .5f)) };
        // wanted is how far slam alone moves Body from rest, measured before the grounded
        // constraint is applied.
        var pose = Mix(bank, slam); float wanted = Moved(bank, pose, rest, "Body"); var c = Contact(part, bank); c.Apply(slam, pose, true);
        // Body must move at least 0.1, yet stop at least 0.1 short of wanted, with all four feet
        // corrected.
        Assert.InRange(Moved(bank, pose, rest, "Body"), .1f, wanted - .1f); Assert.Equal(4, Raised(c));
        Assert.All(Feet, f => Assert.True(Moved(bank, pose, rest, f) < 1e-3f));
        // Reusing the same constraint instance on idle must give zero corrected feet and Body
        // exactly at rest, so no state carries over between calls.
        pose = Mix(bank, idle); c.Apply(idle, pose, true);
        Assert.Equal(0, Raised(c)); Assert.Equal(0, Moved(bank, pose, rest, "Body"));
    }

    [Theory]
    [InlineData("001")]
    [InlineData("004")]
    [InlineData("008")]
    public void ContactConstraintRaisesSunkFeetOnlyWithinReachGroundedAndAlive(string part)
    {
        // The dying stack layers the death clip at priority 1 over idle.
        var bank = E7(); var idle = new[] { Layer(bank, 0, ("idle", 0)) }; var dying = new[] { idle[0], Layer(bank, 1, ("death", 0)) };
        int Run(float sink, MotionLayer[] layers, bool grounded)
        {
            // Lowers Body by sink on Z, the bank's up axis, and uses a fresh constraint for each
            // run.
            var p = Mix(bank, layers); p[Bone(bank, "Body")].Position.Z -= sink; var c = Contact(part, bank); c.Apply(layers, p, grounded);
            // Whenever any foot is corrected, every foot must end at Z 0.06 to three decimals.
            if (Raised(c) > 0) Assert.All(Feet, f => Assert.Equal(.06f, W(bank, p, Bone(bank, f)).Position.Z, 3));
            return Raised(c);
        }
        // Cases in order: a 0.05 sink is corrected; a 1.1 sink is out of reach; an airborne body
        // and a dying body are left alone.
        Assert.Equal(4, Run(.05f, idle, true));
        Assert.Equal(0, Run(1.1f, idle, true));
        Assert.Equal(0, Run(.05f, idle, false));
        Assert.Equal(0, Run(.05f, dying, true));
    }

    [Theory]
    [InlineData("004")]
    [InlineData("008")]
    public void BracingTakesTheLargestStrikeShareTheLegsCanReach(string part)
    {
        var bank = E7(); var rest = Mix(bank, null); int hip = Bone(bank, "HindUpperL"), foot = Bone(bank, "HindFootL");
        // Leg reach is the sum of the lower leg's and the foot's local offset lengths. For
        // example, offsets of 0.4 and 0.35 give a reach of 0.75.
        float reach = Dist(rest[Bone(bank, "HindLowerL")].Position, default(V3)) + Dist(rest[foot].Position, default(V3));
        // Returns the fraction of slam's Body displacement that survives the constraint.
        float Share(float time, out Pose[] pose)
        {
            var layers = new[] { Layer(bank, 0, ("idle", 0)), Layer(bank, 1, ("slam", time)) };
            pose = Mix(bank, layers); float wanted = Moved(bank, pose, rest, "Body"); Contact(part, bank).Apply(layers, pose, true);
            return Moved(bank, pose, rest, "Body") / wanted;
        }
        // Mid-slam only part of the strike is kept, and the hip-to-foot distance ends within 2 mm
        // below full reach: the search stops where the leg is fully extended.
        Assert.InRange(Share(.5f, out var far), .3f, .99f);
        Assert.InRange(Dist(W(bank, far, hip).Position, W(bank, far, foot).Position), reach - .002f, reach);
        // Early in the slam the legs can follow, so the whole share of 1 is kept.
        Assert.Equal(1, Share(.05f, out _), 3);
    }

    /// <summary>An inner timing that notes what it is given.</summary>
    sealed class Inner : ISkinMotionTiming, IDisposable
    {
        /// <summary>
        /// Records the clip id of every sample it receives, together with the layer and candidate
        /// counts.
        /// </summary>
        public readonly List<string> Seen = new List<string>(); public int Layers, Candidates, Disposed;
        public void Retime(MotionLayer[] composed, IEnumerable<NativeMotionCandidate> observed)
        {
            var o = observed.ToArray(); Layers = composed.Length; Candidates = o.Length;
            Seen.AddRange(composed.Concat(o.Select(c => c.Motion)).SelectMany(l => l.Samples).Select(s => s.Clip.Id));
        }
        /// <summary>
        /// Claims every clip's cues, emits one "step" per AdvanceCues call, and counts disposals.
        /// </summary>
        public bool OwnsCues(MotionClip clip) => true;
        public void AdvanceCues(Action<string> emit) => emit("step");
        public void Dispose() => Disposed++;
    }

    [Fact]
    public void BraceTimingKeepsHornStrikesFromItsInnerTimingAndStopsOnDispose()
    {
        var bank = E7(); var inner = new Inner();
        // The constructor is non-public, so it is reached by reflection with the inner timing as
        // its argument.
        var timing = (P008::AnimalBraceTiming)Activator.CreateInstance(typeof(P008::AnimalBraceTiming), Private, null, new object[] { inner }, null);
        // The three layers are walk alone, slam alone, and walk and slam mixed in one layer.
        var walk = Layer(bank, 0, ("walk", .2f)); var layers = new[] { walk, Layer(bank, 1, ("slam", .5f)), Layer(bank, 2, ("walk", .2f), ("slam", .5f)) };
        timing.Retime(layers, layers.Select(l => new NativeMotionCandidate { Motion = l }));
        // The inner timing receives two of the three layers and two of the three candidates, and
        // no slam sample reaches it.
        Assert.Equal(2, inner.Layers); Assert.Equal(2, inner.Candidates); Assert.Equal(new[] { "walk" }, inner.Seen.Distinct());
        // The brace timing starts with no presentation offset and not restarted.
        Assert.Equal(Vector3.zero, timing.LocalPresentationOffset); Assert.False(timing.Restarted);
        var cues = new List<string>(); timing.AdvanceCues(cues.Add); Assert.Equal(new[] { "step" }, cues);
        // The second Dispose must not reach the inner timing again; the count below stays 1.
        timing.Dispose(); timing.Dispose(); int seen = inner.Seen.Count;
        // After disposal, Retime and AdvanceCues no longer reach the inner timing, and OwnsCues
        // reports false.
        timing.Retime(layers, new NativeMotionCandidate[0]); timing.AdvanceCues(cues.Add);
        Assert.Equal(1, inner.Disposed); Assert.Equal(seen, inner.Seen.Count); Assert.Single(cues); Assert.False(timing.OwnsCues(walk.Samples[0].Clip));
    }

    [Fact]
    public void AttachmentProfileRejectsMissingRepeatedUnknownAndNonFiniteRules()
    {
        var bank = E7();
        SkinItemAttachmentRule R(string child, string bone, float x = 0, float scale = 1) => new SkinItemAttachmentRule { child = child, bone = bone, position = new Vector3(x, 0, 0), scale = scale };
        // A valid profile has distinct children, known bones, finite positions and nonzero scale.
        new SkinItemAttachmentProfile(new[] { R("Head", "Chest", .1f), R("Pelvis", "Body") }, bank);
        Assert.Throws<ArgumentNullException>(() => new SkinItemAttachmentProfile(null, bank));
        // In order: a repeated child, a blank child, a null rule, an unknown bone, a NaN position
        // and a zero scale.
        foreach (var bad in new[] { new[] { R("Head", "Chest"), R("Head", "Body") }, new[] { R(" ", "Body") }, new SkinItemAttachmentRule[] { null },
            new[] { R("Head", "Nope") }, new[] { R("Head", "Body", float.NaN) }, new[] { R("Head", "Body", 0, 0) } })
            Assert.Throws<ArgumentException>(() => new SkinItemAttachmentProfile(bad, bank));
    }

    [Fact]
    public void GoodBoyBadAssetLogsFailureDestroysWhatItMadeAndOtherSkinsRegister()
    {
        // The host copy of the plugin folder gets a three-byte i.png before the host starts.
        var output = Started.RunHost(dir => File.WriteAllBytes(Path.Combine(dir, "001_EclipsePlaytestAcridE4", "i.png"), new byte[] { 1, 2, 3 }));
        Assert.Contains("ACRID_E4_REGISTRATION_FAILED System.IO.InvalidDataException: Animal asset hash mismatch: i.png", output);
        // The other skin still registers and the host still finishes.
        Assert.Contains("ACRID_E1_REGISTERED", output); Assert.DoesNotContain("skin=Good Boy", output); Assert.Contains("HOST done", output);
        // In this game: the registration re-run on a bad copy, then its clean-up.
        var plugin = Started.Plugin("eclipseplaytest.acrid.e4"); FieldInfo F(string n) => plugin.GetType().GetField(n, Private);
        // The four fields are saved so the finally block can restore the live registration.
        var names = new[] { "folder", "registered", "registryCommitted", "registration" }; var saved = names.Select(n => F(n).GetValue(plugin)).ToArray();
        var dir = Path.Combine(Path.GetTempPath(), "goodboy-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        // Copies the installed plugin files into a temp folder, then overwrites i.png there.
        foreach (var f in Directory.GetFiles(Path.Combine(Started.Plugins, "001_EclipsePlaytestAcridE4"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        File.WriteAllBytes(Path.Combine(dir, "i.png"), new byte[] { 1, 2, 3 });
        // The pending list is emptied so it holds only objects made by this re-run; the originals
        // are added back afterward.
        var pending = (IList)F("pendingObjects").GetValue(plugin); var kept = pending.Cast<object>().ToArray(); pending.Clear();
        try
        {
            // Resets the state so Register runs as if for the first time, on the temp folder.
            F("folder").SetValue(plugin, dir); F("registered").SetValue(plugin, false); F("registryCommitted").SetValue(plugin, false); F("registration").SetValue(plugin, null);
            // Register is an iterator, so the first MoveNext runs it up to the hash check, which
            // throws.
            var routine = (IEnumerator)Started.Call(plugin, "Register");
            Assert.Throws<InvalidDataException>(() => routine.MoveNext());
            var made = pending.Cast<UnityEngine.Object>().ToArray();
            // Three Unity objects were made and are still alive, judged by Unity's bool
            // conversion.
            Assert.Equal(3, made.Length); Assert.All(made, o => Assert.True(o));
            // Destroyed objects read as false only after a frame, hence the frame step.
            Started.Call(plugin, "ReleaseUncommitted"); Started.Frames(1);
            Assert.Empty(pending); Assert.All(made, o => Assert.False(o));
        }
        finally { for (int i = 0; i < names.Length; i++) F(names[i]).SetValue(plugin, saved[i]); foreach (var o in kept) pending.Add(o); Directory.Delete(dir, true); }
        // The live registration must survive the re-run.
        Assert.Contains(Started.Skins("CrocoBody"), s => s.name == GoodBoy);
    }
}
