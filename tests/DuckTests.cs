/*
 * Checks the Duck and Cover skin in the running host, and calls the library's readers, validators,
 * mixer and gait timing directly. Emb and Esm write small binary motion banks and skin meshes in
 * memory, so each reader test can build one good file and variants broken in a single way. Scene
 * tests spawn CrocoBody, drive input and entity states, compare bone poses with Snap and Diff, and
 * destroy the body afterward. CrocoBank gives a three-bone chain holding the listed Croco clips,
 * minus any named exclusions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>Acrid "Duck and Cover" (009) through the chainloader, and the Eclipse.AdvancedSkins rules it rests on.</summary>
public class DuckTests
{
    const string Skin = "EclipsePlaytestAcridE2DuckAndCover";
    /// <summary>
    /// The clip ids CrocoBank includes; ValidateBank tests remove some of them.
    /// </summary>
    static readonly string[] Croco = { "idle", "walk", "run", "sprint", "backpedal", "strafe_left", "strafe_right", "jump", "death" };

    // A motion bank: bones in a chain 1 m apart on Z; each clip (id, length, loop, tracks of (bone, keys of time and position), cues).
    static byte[] Emb(int[] parents, params (string Id, float Length, bool Loop, (int Bone, (float T, float X, float Y, float Z)[] Keys)[] Tracks, (float T, string Name)[] Cues)[] clips)
    {
        // Layout: the EMB1 magic, a length-prefixed UTF-8 bank name, the bone count, then each
        // bone's name, parent index and rest transform, then the clips.
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        void S(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
        // Writes a position, then 0,0,0,1 as the identity rotation with w last, then unit scale.
        void P(float x, float y, float z) { foreach (var f in new[] { x, y, z, 0, 0, 0, 1, 1, 1, 1f }) w.Write(f); }
        w.Write(Encoding.ASCII.GetBytes("EMB1")); S("test"); w.Write(parents.Length);
        // The root sits at the origin and every other bone 1 along Z from its parent, so chain
        // {-1,0,1} puts bone 2 at world Z 2.
        for (int i = 0; i < parents.Length; i++) { S("b" + i); w.Write(parents[i]); P(0, 0, i == 0 ? 0 : 1); }
        w.Write(clips.Length);
        foreach (var c in clips)
        {
            S(c.Id); w.Write(c.Length); w.Write((byte)(c.Loop ? 1 : 0)); w.Write(c.Tracks.Length);
            // Each track is a bone index and a key count, then each key's time and full transform.
            foreach (var t in c.Tracks) { w.Write(t.Bone); w.Write(t.Keys.Length); foreach (var k in t.Keys) { w.Write(k.T); P(k.X, k.Y, k.Z); } }
            w.Write(c.Cues.Length); foreach (var q in c.Cues) { w.Write(q.T); S(q.Name); }
        }
        return m.ToArray();
    }
    /// <summary>
    /// Every clip lasts 1 and loops unless its id is jump, death or add; only walk gets a "step"
    /// cue at 0.25.
    /// </summary>
    static (string, float, bool, (int, (float, float, float, float)[])[], (float, string)[]) Clip(string id, params (int, (float, float, float, float)[])[] tracks) =>
        (id, 1, id != "jump" && id != "death" && id != "add", tracks, id == "walk" ? new[] { (.25f, "step") } : new (float, string)[0]);
    static MotionBank Bank(byte[] data) => MotionBank.Read(new MemoryStream(data));
    static MotionBank CrocoBank(params string[] without) => Bank(Emb(new[] { -1, 0, 1 }, Croco.Except(without).Select(id => Clip(id)).ToArray()));

    // A skin mesh of one triangle on bone 0.
    static byte[] Esm(string[] names, float weight = 1, int lastIndex = 2, int indexCount = 3)
    {
        var m = new MemoryStream(); var w = new BinaryWriter(m);
        w.Write(Encoding.ASCII.GetBytes("ESM1")); w.Write(3); w.Write(indexCount); w.Write(names.Length);
        foreach (var n in names) { var b = Encoding.UTF8.GetBytes(n); w.Write(b.Length); w.Write(b); }
        // Vertex v sits at x = v, with y = 1 for v 1. The first weight is weight, so 0.9 gives
        // weights that don't sum to one.
        for (int v = 0; v < 3; v++) { foreach (var f in new[] { v, v == 1 ? 1 : 0, 0, 0, 0, 1, 0, 0f }) w.Write(f); foreach (var i in new[] { 0, 0, 0, 0 }) w.Write(i); foreach (var f in new[] { weight, 0, 0, 0f }) w.Write(f); }
        // Writes 0, 1, lastIndex, then i % 3 for any extra indices; lastIndex 3 points past the
        // three vertices, and indexCount 4 isn't a multiple of three.
        for (int i = 0; i < indexCount; i++) w.Write(i == 2 ? lastIndex : i % 3);
        return m.ToArray();
    }

    static (Vector3 P, Quaternion Q)[] Snap(SkinnedMeshRenderer r) => r.bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
    /// <summary>
    /// Takes the largest per-bone difference, as degrees plus centimetres; for example, a 2-degree
    /// turn with a 0.05 m shift scores 7.
    /// </summary>
    static float Diff((Vector3 P, Quaternion Q)[] a, (Vector3 P, Quaternion Q)[] b) => a.Zip(b, (x, y) => Quaternion.Angle(x.Q, y.Q) + (x.P - y.P).magnitude * 100).Max();
    static SkinnedMeshRenderer Mesh(CharacterBody body) => body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "CrocoMesh");
    /// <summary>
    /// Steps until the condition holds, giving up after 300 steps.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 300 && !done(); i++) Engine.Step(); }

    [Fact]
    public void DuckSkinIsRegisteredAndWornOnItsBankSkeletonFollowingTheAnimator()
    {
        Assert.NotNull(Started.Plugin("eclipseplaytest.acrid.e2"));
        Assert.Contains("ACRID_E2_REGISTERED revision=p1 customBones=12", Started.Log);
        // An index above 0 means the skin isn't the default.
        int i = Started.SkinIndex("CrocoBody", Skin); Assert.True(i > 0);
        // The same SkinDef object is in both lists, and it reuses the default skin's icon.
        Assert.Same(Started.Skins("CrocoBody")[i], Started.DisplaySkins("CrocoBody")[i]);
        Assert.Same(Started.Skins("CrocoBody")[0].icon, Started.Skins("CrocoBody")[i].icon);
        var body = Game.Spawn("CrocoBody", i, new Vector3(30, 0, 0)); var r = Mesh(body); var motor = body.characterMotor; Started.Frames(30);
        using (var f = File.OpenRead(Path.Combine(Started.Plugins, "009_EclipsePlaytestAcridE2", "duck-motion.emb")))
            Assert.Equal(MotionBank.Read(f).Bones.Select(b => b.Name), r.bones.Select(b => b.name));
        Assert.Equal("AdvancedSkeleton", r.rootBone.name); Assert.Same(r.transform, r.rootBone.parent);
        // Sounds are cleared so the step sound can only come from the walk below.
        var idle = Snap(r); Util.playedSounds.Clear();
        body.inputBank.moveVector = Vector3.forward * .5f; Started.Frames(90);
        Assert.True(Diff(idle, Snap(r)) > 5);
        // The walk clip's step cue plays a named sound on mdlCroco.
        Assert.Contains("Play_duck_step@mdlCroco", Util.playedSounds);
        body.inputBank.moveVector = Vector3.zero; Started.Frames(30);
        // Jump is held for one frame, then released; the loop then waits for lift-off.
        body.inputBank.jump.PushState(true); Started.Frames(1); body.inputBank.jump.PushState(false); Until(() => !motor.isGrounded);
        float first = Diff(idle, Snap(r)); Started.Frames(10);
        // Ten frames after lift-off, the pose must differ from idle by more than four times the
        // difference at lift-off.
        Assert.True(first * 4 < Diff(idle, Snap(r)));
        Until(() => motor.isGrounded); Started.Frames(10);
        // includeInactive finds the trail even while it is disabled.
        var trail = body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true).First(x => x.name == "CrocoLeapTrail");
        // The trail must be off during Leap and on again once the body lands.
        EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(new EntityStates.Croco.Leap()); Started.Frames(5);
        Assert.False(trail.enabled);
        Until(() => motor.isGrounded); Started.Frames(5);
        Assert.True(trail.enabled);
        Game.SetSkin(body, 0); Started.Frames(2);
        // The default skin brings back the 94 native bones, the base root and the native mesh.
        Assert.Equal(94, r.bones.Length); Assert.Equal("base", r.rootBone.name); Assert.Equal("CrocoMesh", r.sharedMesh.name);
        UnityEngine.Object.Destroy(body.gameObject); Started.Frames(1);
    }

    [Fact]
    public void WrongHashInManifestFailsRegistrationAndAddsNoSkin()
    {
        var output = Started.RunHost(dir =>
        {
            // Replaces the albedo entry's sha256 in the manifest text with 64 zeros.
            var path = Path.Combine(dir, "009_EclipsePlaytestAcridE2", "duck-assets.json"); var text = File.ReadAllText(path);
            var hash = JsonDocument.Parse(text).RootElement.GetProperty("albedo").GetProperty("sha256").GetString();
            File.WriteAllText(path, text.Replace(hash, new string('0', 64)));
        });
        Assert.Contains("ACRID_E2_REGISTRATION_FAILED", output); Assert.Contains("hash mismatch: albedo.png", output);
        // The first "HOST skins CrocoBody" line must not list the skin.
        Assert.DoesNotContain("Duck and Cover", output.Split('\n').First(l => l.StartsWith("HOST skins CrocoBody")));
        Assert.Contains("HOST done", output);
    }

    [Fact]
    public void ActivationThatThrowsFallsBackToTheNativeMeshAndLogsOnce()
    {
        var native = Started.Skins("CrocoBody")[0].skinDefParams;
        var body = Game.Spawn("CrocoBody", Started.SkinIndex("CrocoBody", Skin), new Vector3(40, 0, 0)); var r = Mesh(body);
        // The motion source cannot bind to an animator without a Body layer.
        body.modelLocator.modelTransform.GetComponent<Animator>().layerNames[0] = "Unbound";
        // Only log text written after this point is searched, so exactly one fallback line must
        // appear in ten frames.
        int from = Started.Log.Length; Started.Frames(10);
        Assert.Single(Regex.Matches(Started.Log.Substring(from), "ADVANCED_SKIN_FALLBACK"));
        // The fallback restores the native mesh, material and 94-bone skeleton.
        Assert.Equal(native.meshReplacements.First(m => m.renderer.name == "CrocoMesh").mesh.name, r.sharedMesh.name);
        Assert.Equal("matCrocoMesh", r.sharedMaterial.name); Assert.Equal(94, r.bones.Length);
        UnityEngine.Object.Destroy(body.gameObject); Started.Frames(1);
    }

    [Fact]
    public void MotionBankReaderRejectsMalformedFiles()
    {
        var good = Emb(new[] { -1, 0 }, Clip("idle", (0, new[] { (0f, 0f, 0f, 0f) })));
        Assert.Equal(2, Bank(good).Bones.Length);
        // In order: wrong magic, a file one byte short, a trailing extra byte, bone 1 naming
        // itself as parent, a NaN key, keys out of time order, and a cue at 2 past the clip length
        // of 1.
        var bad = new List<byte[]>
        {
            Encoding.ASCII.GetBytes("EMB2").Concat(good.Skip(4)).ToArray(), good.Take(good.Length - 1).ToArray(), good.Append((byte)0).ToArray(),
            Emb(new[] { -1, 1 }, Clip("idle")), Emb(new[] { -1 }, Clip("idle", (0, new[] { (0f, float.NaN, 0f, 0f) }))),
            Emb(new[] { -1 }, Clip("idle", (0, new[] { (.5f, 0f, 0f, 0f), (.2f, 0f, 0f, 0f) }))), Emb(new[] { -1 }, ("idle", 1, true, new (int, (float, float, float, float)[])[0], new[] { (2f, "late") })),
        };
        foreach (var b in bad) Assert.Throws<InvalidDataException>(() => Bank(b));
    }

    [Fact]
    public void SkinMeshReaderRejectsMalformedFilesAndBindsToTheBankBones()
    {
        var bank = CrocoBank(); var names = bank.Bones.Select(b => b.Name).ToArray();
        var mesh = SkinMesh.Read(new MemoryStream(Esm(names)), bank);
        // Bone 2 rests at world Z 2, so its bindpose maps the origin to Z -2.
        Assert.Equal(3, mesh.bindposes.Length); Assert.Equal(-2, mesh.bindposes[2].MultiplyPoint3x4(Vector3.zero).z, 4);
        // In order: weights summing to 0.9, reversed bone names, too few names, an index past the
        // vertices, an index count not a multiple of three, and a trailing byte.
        foreach (var b in new[] { Esm(names, weight: .9f), Esm(names.Reverse().ToArray()), Esm(names.Take(2).ToArray()), Esm(names, lastIndex: 3), Esm(names, indexCount: 4), Esm(names).Append((byte)0).ToArray() })
            Assert.Throws<InvalidDataException>(() => SkinMesh.Read(new MemoryStream(b), bank));
    }

    [Fact]
    public void ValidateBankRequiresTheCrocoClipsButNotTheOptionalOnes()
    {
        CrocoStateMotionSource.ValidateBank(CrocoBank());
        // Without strafe_left the bank fails with KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => CrocoStateMotionSource.ValidateBank(CrocoBank("strafe_left")));
    }

    [Fact]
    public void GaitCalibrationValidateRejectsAMissingFootClipOrRate()
    {
        var bank = CrocoBank();
        // Builds a calibration with a reference foot and walk's cues, plus one travel entry and
        // one rate for the given clip.
        GaitCalibration Gait(int foot, string clip, float rate) { var g = new GaitCalibration { ReferenceFoot = foot, ContactCues = bank.Find("walk").Cues }; g.TravelPerCycle.Add(clip, new V3(0, -1, 0)); g.CyclesPerWorldMetre.Add(clip, rate); return g; }
        Gait(2, "walk", .2f).Validate(bank);
        // Rejects a negative foot, a clip the bank lacks, and a zero rate.
        Assert.Throws<ArgumentException>(() => Gait(-1, "walk", .2f).Validate(bank));
        Assert.Throws<KeyNotFoundException>(() => Gait(2, "hop", .2f).Validate(bank));
        Assert.Throws<ArgumentException>(() => Gait(2, "walk", 0).Validate(bank));
    }

    [Fact]
    public void MixerOverridesByWeightOnMaskedBonesThenAddsAdditiveDeltas()
    {
        // idle has no tracks; x sets bone 0 to X 2 and bone 1 to (0,4,1); add moves bone 0 from Z
        // 0 to Z 3 over one second.
        var bank = Bank(Emb(new[] { -1, 0 }, Clip("idle"), Clip("x", (0, new[] { (0f, 2f, 0f, 0f) }), (1, new[] { (0f, 0f, 4f, 1f) })),
            Clip("add", (0, new[] { (0f, 0f, 0f, 0f), (1f, 0f, 0f, 3f) }))));
        var mixer = new PoseMixer(bank, "idle"); var pose = new Pose[2];
        MotionLayer Layer(int priority, MotionBlend blend, bool[] mask, string clip, float time, float weight) =>
            new MotionLayer { Priority = priority, Blend = blend, BoneMask = mask, Samples = new[] { new WeightedMotion(bank.Find(clip), time, weight) } };
        // The layers are given out of priority order. Override x at weight 0.5 puts bone 0 halfway
        // to X 2, giving 1, and bone 1 at Y 2; then additive add at time 1 adds 3 on Z.
        mixer.Evaluate(new[] { Layer(1, MotionBlend.Additive, null, "add", 1, 1), Layer(0, MotionBlend.Override, null, "x", 0, .5f) }, pose);
        Assert.Equal(1, pose[0].Position.X, 4); Assert.Equal(3, pose[0].Position.Z, 4); Assert.Equal(2, pose[1].Position.Y, 4);
        // The mask excludes bone 0, which keeps its idle X of 0, while bone 1 takes the full Y of
        // 4.
        mixer.Evaluate(new[] { Layer(0, MotionBlend.Override, new[] { false, true }, "x", 0, 1) }, pose);
        Assert.Equal(0, pose[0].Position.X, 4); Assert.Equal(4, pose[1].Position.Y, 4);
    }

    [Fact]
    public void GaitPhaseAdvancesWithSpeedAndEmitsCrossedContactCues()
    {
        var bank = CrocoBank();
        // Walk advances 0.2 cycles per world metre; the large Acceleration lets the speed change
        // right away.
        var gait = new GaitCalibration { ReferenceFoot = 2, ContactCues = bank.Find("walk").Cues, Acceleration = 1000 };
        gait.TravelPerCycle.Add("walk", new V3(0, -1, 0)); gait.CyclesPerWorldMetre.Add("walk", .2f);
        var body = new GameObject("GaitBody").AddComponent<CharacterBody>(); body.characterMotor = body.gameObject.AddComponent<CharacterMotor>(); body.characterMotor.isFlying = true;
        var model = new GameObject("GaitModel"); model.AddComponent<CharacterModel>().body = body;
        // The renderer is turned -90 degrees about X; below, velocity along world Z advances the
        // walk and velocity along X doesn't.
        var r = new GameObject("GaitMesh").AddComponent<SkinnedMeshRenderer>(); r.transform.SetParent(model.transform, false); r.transform.localRotation = Quaternion.Euler(-90, 0, 0);
        var timing = new CrocoModelGaitTiming(r, bank, gait); var sample = new WeightedMotion(bank.Find("walk"), 0, 1);
        var layers = new[] { new MotionLayer { Samples = new[] { sample } } }; var cues = new List<string>();
        Engine.Step(.1f);
        // Sets the velocity, retimes and advances cues, and returns how far the walk sample's time
        // moved.
        float Advance(float x, float z) { body.characterMotor.velocity = new Vector3(x, 0, z); float from = sample.Time; timing.Retime(layers, null); timing.AdvanceCues(cues.Add); return sample.Time - from; }
        // The first call settles the timing. Then 5 m/s × 0.2 cycles/m × 0.1 s = 0.1, and 10 m/s
        // gives 0.2.
        Advance(0, 5); Assert.Equal(.1f, Advance(0, 5), 4); Assert.Equal(.2f, Advance(0, 10), 4);
        // Across these advances the 0.25 contact cue is crossed once, emitting one "step".
        Assert.Equal(new[] { "step" }, cues); Assert.True(timing.OwnsCues(sample.Clip));
        Assert.Equal(0, Advance(5, 0), 4);
        UnityEngine.Object.Destroy(body.gameObject); UnityEngine.Object.Destroy(model); Engine.Step();
    }
}
