/*
 * Checks the Loader skin collection plug-in in the shared game. Wear spawns a Loader in tier 2, 3
 * or 5 and, after three frames, returns its PilotFemaleMesh renderer. Tests then move or rotate
 * LoaderArmature bones and compare them with the renderer's bones, which follow a separate visual
 * rig. Other tests reach non-public types in the plug-in's assembly by name: rig and mesh
 * validators fed corrupted JSON or bytes, the gorilla gait's grounded gate, and clearance solvers
 * run on a rig built from rig.json alone. A host run shows that one broken rig blocks every tier.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using EntityStates.Loader;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>006 Eclipse.LoaderSkins: the Loader tiers as the chainloader loads them, then the readers, the gait gate and the solvers.</summary>
public class LoaderTests
{
    const string Guid = "eclipseplaytest.loader.collection";
    /// <summary>
    /// Finds a type in the plug-in's assembly under the Eclipse.LoaderSkins namespace.
    /// Assembly.GetType gives null for an unknown name.
    /// </summary>
    static Type Part(string name) => Started.Plugin(Guid).GetType().Assembly.GetType("Eclipse.LoaderSkins." + name);
    static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    static string Asset(string file) => Path.Combine(Started.Plugins, "006_Eclipse", file);
    /// <summary>
    /// Deserializes the JSON into the plug-in's LoaderRig type, using JsonUtility.FromJson closed
    /// over that type by reflection.
    /// </summary>
    static object Rig(string json) => typeof(JsonUtility).GetMethod("FromJson").MakeGenericMethod(Part("LoaderRig")).Invoke(null, new object[] { json });

    static (CharacterBody body, SkinnedMeshRenderer r) Wear(int tier)
    {
        // Tier n is the skin named EclipseLoaderE followed by n. Three frames pass before the
        // renderer is read.
        var body = Game.Spawn("LoaderBody", Started.SkinIndex("LoaderBody", "EclipseLoaderE" + tier)); Started.Frames(3);
        return (body, body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>().First(x => x.name == "PilotFemaleMesh"));
    }
    /// <summary>
    /// Searches all descendants, inactive ones included, and returns the first with that name.
    /// </summary>
    static Transform Bone(Transform under, string name) => under.GetComponentsInChildren<Transform>(true).First(b => b.name == name);

    [Fact]
    public void ThreeTiersRegisterOnBodyAndDisplay()
    {
        // The default skin comes first, then the three tiers in order, and the list is the same on
        // the body and on the display prefab.
        var names = new[] { "skinLoaderDefault", "EclipseLoaderE2", "EclipseLoaderE3", "EclipseLoaderE5" };
        Assert.Equal(names, Started.Skins("LoaderBody").Select(s => s.name));
        Assert.Equal(names, Started.DisplaySkins("LoaderBody").Select(s => s.name));
        foreach (var t in new[] { 2, 3, 5 }) Assert.Contains("ECLIPSE_LOADER_TIER_READY tier=" + t, Started.Log);
        Assert.Contains("ECLIPSE_LOADER_REGISTERED count=3", Started.Log);
    }

    [Fact]
    public void WornTierDrivesRendererFromVisualRigFollowingNativeAndDefaultSkinRestores()
    {
        var (body, r) = Wear(5); var model = body.modelLocator.modelTransform; var worn = r.localBounds;
        // While tier 5 is worn, the renderer's bones sit under the visual rig object and its root
        // bone is ROOT.
        Assert.Equal("EclipseLoaderVisualRig_E5", r.bones[0].parent.name); Assert.Equal("ROOT", r.rootBone.name);
        var head = r.bones.First(b => b.name == "head"); var before = head.position;
        // Moving the armature's head 0.1 along its local z must move the visual head by the same
        // 0.1 after one frame.
        Bone(model.Find("LoaderArmature"), "head").localPosition += new Vector3(0, 0, .1f); Started.Frames(1);
        Assert.Equal(.1f, Vector3.Distance(before, head.position), 3);
        Game.SetSkin(body, 0); Started.Frames(1);
        // With the default skin back on, every renderer bone is under LoaderArmature again, the
        // root is base, and the bounds match the mesh rather than the worn bounds.
        Assert.True(r.bones.All(b => b.IsChildOf(model.Find("LoaderArmature")))); Assert.Equal("base", r.rootBone.name);
        Assert.Equal(r.sharedMesh.bounds, r.localBounds); Assert.NotEqual(worn, r.localBounds);
        Started.Done(body);
    }

    [Fact]
    public void GorillaTierPlantsHandsOnGroundEasingInAndNotInAir()
    {
        var (body, r) = Wear(3); var armature = body.modelLocator.modelTransform.Find("LoaderArmature");
        // Measures how far the visual right mech hand has been moved away from the armature's
        // hand.
        float Off() => Vector3.Distance(r.bones.First(b => b.name == "mech.hand.r").position, Bone(armature, "mech.hand.r").position);
        float early = Off(); Started.Frames(20);
        // After 20 frames the offset must be above 0.05 and larger than at spawn, so planting
        // builds up gradually. The message prints both values.
        Assert.True(Off() > .05f && early < Off(), early + " then " + Off());
        // An upward velocity of 8 lifts the body. Four frames later it must be airborne, with the
        // hand back within 0.002 of the armature's.
        body.characterMotor.velocity = new Vector3(0, 8, 0); Started.Frames(4);
        Assert.False(body.characterMotor.isGrounded); Assert.True(Off() < .002f);
        Started.Done(body);
    }

    [Theory]
    [InlineData(2, "mech.hand.l", "head")]
    [InlineData(5, "mech.hand.end.l", "chest")]
    public void ClearanceTiersPushPawsOutOfTheirZone(int tier, string paw, string zone)
    {
        var (body, r) = Wear(tier); var armature = body.modelLocator.modelTransform.Find("LoaderArmature");
        // For tier 2, the left upper arm is swung 165 degrees about up, so the native paw starts
        // inside the head zone.
        if (tier == 2) { Bone(armature, "mech.upper_arm.l").localRotation = Quaternion.AngleAxis(-165, Vector3.up); Started.Frames(1); }
        // The zone is a capsule in renderer space. Tier 2 uses a segment from at to at plus axis;
        // tier 5 has a zero axis, so its zone is a sphere.
        var c = r.transform; Vector3 at = c.TransformPoint(tier == 2 ? new Vector3(0, .1f, 1.75f) : new Vector3(0, .065f, 1.33f));
        Vector3 axis = tier == 2 ? c.TransformPoint(new Vector3(0, -.035f, 2.4f)) - at : Vector3.zero;
        var offset = tier == 2 ? new Vector3(-.08f, -.025f, -.16f) : new Vector3(.07f, -.086f, .216f);
        // Projects the paw point onto the segment, clamped to its ends, and measures the distance.
        // With a zero axis, the dot product is 0 and Clamp01(0 / 1e-5) is 0, so Gap is simply the
        // distance to at.
        float Gap(Transform b) { var p = b.TransformPoint(offset); return (p - (at + axis * Mathf.Clamp01(Vector3.Dot(p - at, axis) / Mathf.Max(axis.sqrMagnitude, 1e-5f)))).magnitude; }
        float radius = tier == 2 ? .68f : .845f;
        // The native paw must sit at least 0.1 inside the radius. The visual paw must lie on the
        // surface to within 0.01, which for tier 2 means between 0.67 and 0.69.
        Assert.True(Gap(Bone(armature, paw)) < radius - .1f, zone);
        Assert.InRange(Gap(r.bones.First(b => b.name == paw)), radius - .01f, radius + .01f);
        Started.Done(body);
    }

    [Fact]
    public void TierProjectilesShowTierMeshWithTetherAndDefaultSkinGetsNone()
    {
        var (body, r) = Wear(2); var hook = EntityStateMachine.FindByCustomName(body.gameObject, "Hook");
        // Sets the hook state, waits three frames, and returns the projectile that state fired.
        GameObject Fire(FireHook s) { hook.SetNextState(s); Started.Frames(3); return s.fired; }
        var p = Fire(new FireYankHook());
        var visual = p.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "EclipseLoaderE2_LoaderYankHook");
        // The tier's mesh stands in for the stock fist, which has its rendering forced off.
        Assert.Equal("yank.meshbin", visual.sharedMesh.name);
        Assert.True(p.transform.Find("FistMesh").GetComponent<MeshRenderer>().forceRenderingOff);
        var tether = visual.GetComponentInChildren<LineRenderer>();
        // The tether's second point is the visual rig's left mech hand, not the armature's.
        Assert.Equal(r.bones.First(b => b.name == "mech.hand.l").position, tether.GetPosition(1));
        Assert.Equal("EclipseLoaderTetherE2", tether.sharedMaterial.name);
        // After 65 frames and a switch to the default skin, a newly fired hook must carry no
        // EclipseLoader object.
        Started.Frames(65); Game.SetSkin(body, 0); Started.Frames(1);
        p = Fire(new FireHook());
        Assert.DoesNotContain(p.GetComponentsInChildren<Transform>(), x => x.name.StartsWith("EclipseLoader"));
        Started.Done(body);
    }

    [Fact]
    public void RigWithWrongBoneCountFailsRegistrationAndAddsNoSkin()
    {
        var output = Started.RunHost(dir =>
        {
            var file = Path.Combine(dir, "006_Eclipse", "e3", "rig.json"); var rig = JsonNode.Parse(File.ReadAllText(file));
            // Removing one bone from the e3 rig in the copy must fail registration with the
            // identity error. The host then lists only Default on body and display, so none of the
            // three tiers is added.
            rig["bones"].AsArray().RemoveAt(135); File.WriteAllText(file, rig.ToJsonString());
        });
        Assert.Contains("ECLIPSE_LOADER_REGISTRATION_FAILED System.IO.InvalidDataException: Loader rig identity", output);
        Assert.Contains("HOST skins LoaderBody body=[Default] display=[Default]", output);
    }

    [Theory]
    [InlineData(-1, "skinId", "\"EclipseLoaderE2\"", "Loader rig identity")]
    [InlineData(5, "parent", "5", "Loader rig hierarchy")]
    [InlineData(3, "position", "[0,0]", "Loader rig vector")]
    [InlineData(3, "rotation", "[0,0,0,2]", "Loader rig quaternion")]
    [InlineData(3, "nativeScale", "[0,1,1]", "Loader rig bind pose")]
    public void ValidateRigRejects(int bone, string field, string value, string message)
    {
        var rig = JsonNode.Parse(File.ReadAllText(Asset("e3/rig.json")));
        (bone < 0 ? rig : rig["bones"][bone])[field] = JsonNode.Parse(value);
        // ValidateRig is called as a static member of LoaderCollection with tier 3, matching the
        // e3 file.
        var e = Assert.Throws<InvalidDataException>(() => Started.Call(Part("LoaderCollection"), "ValidateRig", Rig(rig.ToJsonString()), 3));
        Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData(0, 0x31455058, "Loader mesh signature")]
    [InlineData(12, 2, "Loader mesh dimensions")]
    [InlineData(20, 0x58746F6F, "Loader mesh bone slot")]
    [InlineData(228, 0, "Loader mesh length")]
    [InlineData(56, 1, "Loader weight bone")]
    [InlineData(72, 0x3F000000, "Loader vertex attributes")]
    [InlineData(224, 3, "Loader mesh index")]
    public void ReadMeshRejects(int at, int value, string message)
    {
        // In the 228 case, four zero bytes are appended and then zero is written there, so the
        // file is four bytes too long. Every other case overwrites four bytes at the offset with
        // the value in machine byte order.
        var bytes = File.ReadAllBytes(Asset("e3/hook.meshbin")).Concat(new byte[at == 228 ? 4 : 0]).ToArray();
        BitConverter.GetBytes(value).CopyTo(bytes, at);
        var file = Path.GetTempFileName(); File.WriteAllBytes(file, bytes);
        var e = Assert.Throws<InvalidDataException>(() => Started.Call(Part("LoaderCollection"), "ReadMesh", file, null));
        Assert.Equal(message, e.Message); File.Delete(file);
    }

    [Fact]
    public void GorillaGateRefusesEachBlocker()
    {
        // The gait object is read from the private gorilla field of the visual rig component on
        // the model.
        var (body, _) = Wear(3); var gait = Field(body.modelLocator.modelTransform.GetComponent(Part("LoaderVisualRig")), "gorilla");
        var animator = body.modelLocator.modelTransform.GetComponent<Animator>(); var pylon = EntityStateMachine.FindByCustomName(body.gameObject, "Pylon");
        bool Gate() => (bool)Started.Call(gait, "GroundedGate");
        Assert.True(Gate());
        // Each pair blocks the gate one way and then undoes it: skill 3 held, flying, the Pylon
        // machine set to Idle, animator layer 5 playing BufferEmpty, and zero health. The gate
        // must close under each blocker and reopen afterwards, and three of the undos simply wait
        // frames.
        foreach (var (block, undo) in new (Action, Action)[] {
            (() => body.inputBank.skill3.PushState(true), () => body.inputBank.skill3.PushState(false)),
            (() => body.characterMotor.isFlying = true, () => body.characterMotor.isFlying = false),
            (() => pylon.SetNextState(new EntityStates.Idle()), () => Started.Frames(1)),
            (() => animator.Play("BufferEmpty", 5), () => Started.Frames(10)),
            (() => body.healthComponent.health = 0, () => body.healthComponent.health = 100) })
        { block(); Assert.False(Gate()); undo(); Assert.True(Gate()); }
        Started.Done(body);
    }

    [Theory]
    [InlineData("LoaderBearClearance", 2)]
    [InlineData("LoaderBowlingClearance", 5)]
    public void ClearanceSolverKeepsArmWithinReach(string solver, int tier)
    {
        // Builds the rig's 136 bones as bare transforms under one root, parented by index and
        // placed by local position only, so no spawned body is needed. This relies on each parent
        // index coming before its child's.
        var rig = Rig(File.ReadAllText(Asset("e" + tier + "/rig.json")));
        dynamic bones = Part("LoaderRig").GetField("bones").GetValue(rig);
        var space = new GameObject("space").transform; var visual = new Transform[136];
        for (int i = 0; i < 136; i++)
        {
            // Dynamic access reads the fields of the plug-in's bone type without naming the type.
            float[] p = bones[i].position; int parent = bones[i].parent;
            visual[i] = new GameObject((string)bones[i].name).transform; visual[i].SetParent(parent < 0 ? space : visual[parent], false);
            visual[i].localPosition = new Vector3(p[0], p[1], p[2]);
        }
        Transform V(string n) => visual.First(b => b.name == n);
        // Short arms (0.15 of their length) in the zone: the clearance point is out of their reach.
        V("mech.lower_arm.l").localPosition *= .15f; V("mech.hand.l").localPosition *= .15f;
        if (tier == 2) V("mech.upper_arm.l").localRotation = Quaternion.AngleAxis(-165, Vector3.up);
        Vector3 A = V("mech.upper_arm.l").position, B = V("mech.lower_arm.l").position, C = V("mech.hand.l").position;
        float l0 = (B - A).magnitude, l1 = (C - B).magnitude;
        // The solver gets the root as both of its first two transforms, then the visual bones and
        // the rig.
        var s = Activator.CreateInstance(Part(solver), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { space, space, visual, rig }, null);
        Started.Call(s, "Apply");
        Assert.NotEqual(C, V("mech.hand.l").position);
        // After Apply, the hand has moved but both segment lengths hold to four decimals. The hand
        // ends within 0.002 of full reach, l0 plus l1, from the shoulder.
        Assert.Equal(l0, (V("mech.lower_arm.l").position - A).magnitude, 4); Assert.Equal(l1, (V("mech.hand.l").position - V("mech.lower_arm.l").position).magnitude, 4);
        Assert.InRange((V("mech.hand.l").position - A).magnitude, l0 + l1 - .002f, l0 + l1);
        UnityEngine.Object.Destroy(space.gameObject);
    }
}
