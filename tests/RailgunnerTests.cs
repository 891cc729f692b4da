/*
 * Checks the Railgunner skin collection plug-in, which registers a single tier. Tests spawn a
 * Railgunner in that tier and check the authored mesh, the widened bounds, off-screen updating, a
 * moved MuzzleSniper, and that a snipe is redirected to that muzzle. Switching to the default skin
 * or disabling the plug-in must undo each of these. Rig, binding and mesh checks are called as
 * static members of the plug-in type, on a rig deserialized with System.Text.Json and then edited
 * by reflection. Host runs and a swapped child locator show that a bad muzzle either fails
 * registration or is skipped with a warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using EntityStates.Railgunner.Weapon;
using RoR2;
using UnityEngine;
using Xunit;

public class RailgunnerTests
{
    const string Guid = "eclipseplaytest.railgunner.collection", Skin = "EclipseRailgunnerE1";
    static readonly string Folder = Path.Combine(Started.Plugins, "010_EclipseRailgunnerSkins");
    static Type Part(string name) => Started.Plugin(Guid).GetType().Assembly.GetType("Eclipse.RailgunnerSkins." + name);
    static Type Collection => Started.Plugin(Guid).GetType();
    /// <summary>
    /// IncludeFields is set because System.Text.Json skips public fields by default, and the rig is
    /// read through fields.
    /// </summary>
    static object Rig() => JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(Folder, "e1", "rig.json")), Collection.GetNestedType("Rig"), new JsonSerializerOptions { IncludeFields = true });
    /// <summary>
    /// Returns the bones as plain objects so tests can edit them by field name.
    /// </summary>
    static object[] Bones(object rig) => ((Array)rig.GetType().GetField("bones").GetValue(rig)).Cast<object>().ToArray();
    static void Set(object o, string field, object value) => o.GetType().GetField(field).SetValue(o, value);
    static SkinnedMeshRenderer BodyRenderer(CharacterBody b) => b.modelLocator.modelTransform.Find("mdlRailGunnerBase").GetComponent<SkinnedMeshRenderer>();
    static Transform Sniper(CharacterBody b) => b.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("MuzzleSniper");

    [Fact]
    public void TierRegistersOnBodyAndDisplay()
    {
        Started.Plugin(Guid);
        Assert.Contains("ECLIPSE_RAILGUNNER_TIER_READY tier=1 name=Eclipse Placeholder vertices=48", Started.Log);
        Assert.Contains("ECLIPSE_RAILGUNNER_REGISTERED count=1", Started.Log);
        Assert.Equal(new[] { "skinRailGunnerDefault", Skin }, Started.Skins("RailgunnerBody").Select(s => s.name));
        // The body and the display list the same skins in the same order.
        Assert.Equal(Started.Skins("RailgunnerBody"), Started.DisplaySkins("RailgunnerBody"));
        Assert.Equal("Eclipse Placeholder (Playtest)", Language.GetString(Started.Skins("RailgunnerBody")[1].nameToken));
    }

    [Fact]
    public void WornTierGrowsBoundsMovesTheSniperMuzzleAndRedirectsSnipesUntilTheDefaultSkin()
    {
        var body = Game.Spawn("RailgunnerBody", Started.SkinIndex("RailgunnerBody", Skin)); Started.Frames(2);
        var r = BodyRenderer(body);
        Assert.Equal("EclipseRailgunnerE1_AuthoredBodyAndRifle", r.sharedMesh.name);
        // The rifle prototype renderer is left with an empty mesh.
        Assert.Equal(0, body.modelLocator.modelTransform.Find("mdlRailgunProto").GetComponent<SkinnedMeshRenderer>().sharedMesh.vertexCount);
        // The bounds are the mesh's own, grown by 3 on each axis around the same centre. A 1 by 2
        // by 1 mesh, for example, gives 4 by 5 by 4.
        Assert.Equal(new Bounds(r.sharedMesh.bounds.center, r.sharedMesh.bounds.size + Vector3.one * 3), r.localBounds);
        Assert.True(r.updateWhenOffscreen);
        // The == operator on Vector3 compares within Unity's small tolerance, unlike Assert.Equal.
        Assert.True(Sniper(body).position == new Vector3(-0.2f, 1.5f, 1.2f));
        var snipe = new FireSnipeSuper { muzzleName = "MuzzleRight" };
        // The state runs on the body's first state machine. One frame later its muzzle has been
        // switched to MuzzleSniper and its aim origin set to that muzzle's position.
        body.GetComponent<EntityStateMachine>().SetNextState(snipe); Started.Frames(1);
        Assert.Equal("MuzzleSniper", snipe.muzzleName);
        Assert.True(snipe.aimOrigin == Sniper(body).position);
        // The same state object gets MuzzleRight back after the skin switch. The bounds,
        // off-screen updating and the muzzle's stock local position of 0.1 forward all return as
        // well.
        Game.SetSkin(body, 0); Started.Frames(1);
        Assert.Equal("MuzzleRight", snipe.muzzleName);
        Assert.Equal(r.sharedMesh.bounds, r.localBounds);
        Assert.False(r.updateWhenOffscreen);
        Assert.True(Sniper(body).localPosition == new Vector3(0, 0, 0.1f));
        UnityEngine.Object.Destroy(body.gameObject); Started.Frames(1);
    }

    [Fact]
    public void DisablingThePluginReleasesMuzzleAndBounds()
    {
        var plugin = Started.Plugin(Guid);
        var body = Game.Spawn("RailgunnerBody", Started.SkinIndex("RailgunnerBody", Skin)); Started.Frames(2);
        var r = BodyRenderer(body);
        Assert.True(r.updateWhenOffscreen);
        try
        {
            // Disabling the plug-in alone, with the skin still worn, must restore each change. The
            // finally re-enables the plug-in and removes the body so later tests see a normal
            // game.
            plugin.enabled = false;
            Assert.False(r.updateWhenOffscreen);
            Assert.True(Sniper(body).localPosition == new Vector3(0, 0, 0.1f));
            Assert.NotEqual(r.sharedMesh.bounds.size + Vector3.one * 3, r.localBounds.size);
        }
        finally { plugin.enabled = true; UnityEngine.Object.Destroy(body.gameObject); Started.Frames(1); }
    }

    [Fact]
    public void MuzzleMoreThanFourUnitsOutFailsRegistration()
    {
        // The copy's presentation file is replaced with a muzzle at [0, 1.5, 4]. Registration must
        // fail, and the host still finishes with only the default skin.
        var output = Started.RunHost(copy => File.WriteAllText(Path.Combine(copy, "010_EclipseRailgunnerSkins", "e1", "presentation.json"), "{\"schema\":1,\"sniperMuzzleBodyLocal\":[0,1.5,4]}"));
        Assert.Contains("ECLIPSE_RAILGUNNER_REGISTRATION_FAILED System.IO.InvalidDataException: Cosmetic muzzle bounds", output);
        Assert.Contains("HOST skins RailgunnerBody body=[Default] display=[Default]", output);
        Assert.Contains("HOST done", output);
    }

    [Fact]
    public void ValidateRigRejectsAParentAfterItsChild()
    {
        var rig = Rig();
        // The unedited rig passes for tier 1. Then bone 10 gets parent 20, a later index, which
        // must fail.
        Started.Call(Collection, "ValidateRig", rig, 1);
        Set(Bones(rig)[10], "parent", 20);
        Assert.Equal("Rig hierarchy/bindpose", Assert.Throws<InvalidDataException>(() => Started.Call(Collection, "ValidateRig", rig, 1)).Message);
    }

    [Fact]
    public void ValidateBindingRejectsRenamedBonesAndChangedAncestry()
    {
        var rig = Rig();
        var r = BodyCatalog.FindBodyPrefab("RailgunnerBody").GetComponent<ModelLocator>().modelTransform.Find("mdlRailGunnerBase").GetComponent<SkinnedMeshRenderer>();
        // The shipped rig binds to the prefab's renderer. Giving bone 104 parent 4 must fail
        // ancestry.
        Started.Call(Collection, "ValidateBinding", r, rig);
        Set(Bones(rig)[104], "parent", 4);
        Assert.Equal("Railgunner native ancestry mismatch 104", Assert.Throws<InvalidOperationException>(() => Started.Call(Collection, "ValidateBinding", r, rig)).Message);
        // Renaming bone 7 must then produce its own message, even though bone 104 is still wrong.
        Set(Bones(rig)[7], "name", "arm");
        Assert.Equal("Railgunner ordered bone mismatch 7", Assert.Throws<InvalidOperationException>(() => Started.Call(Collection, "ValidateBinding", r, rig)).Message);
    }

    [Fact]
    public void ReadMeshRejectsTrailingBytesAndUnnormalisedWeights()
    {
        var rig = Rig(); var path = Path.Combine(Folder, "e1", "body.meshbin"); var temp = Path.GetTempFileName();
        var bytes = File.ReadAllBytes(path);
        try
        {
            // A single appended byte must fail the length check.
            File.WriteAllBytes(temp, bytes.Append((byte)0).ToArray());
            Assert.Equal("Mesh length", Assert.Throws<InvalidDataException>(() => Started.Call(Collection, "ReadMesh", temp, rig)).Message);
            // Vertex data starts after 16 bytes plus, for each rig bone, 4 bytes and the name's
            // length. A 0.5 written 48 bytes into the first vertex must fail the attributes check.
            int firstVertex = 16 + Bones(rig).Sum(b => 4 + ((string)b.GetType().GetField("name").GetValue(b)).Length);
            BitConverter.GetBytes(0.5f).CopyTo(bytes, firstVertex + 48);
            File.WriteAllBytes(temp, bytes);
            Assert.Equal("Vertex attributes", Assert.Throws<InvalidDataException>(() => Started.Call(Collection, "ReadMesh", temp, rig)).Message);
        }
        finally { File.Delete(temp); }
    }

    [Fact]
    public void MuzzleStaysStockAndWarnsWhenMuzzleSniperIsNotLocatorIndexThree()
    {
        int worn = Started.SkinIndex("RailgunnerBody", Skin);
        // The body spawns in the default skin so its locator can be altered before the tier is
        // applied.
        var body = Game.Spawn("RailgunnerBody", 0); var locator = body.modelLocator.modelTransform.GetComponent<ChildLocator>();
        (locator.transformPairs[2], locator.transformPairs[3]) = (locator.transformPairs[3], locator.transformPairs[2]);
        // With locator entries 2 and 3 swapped, MuzzleSniper is no longer at index 3. Wearing the
        // tier must then log the skip warning, leave the muzzle at its stock place, and leave a
        // heavy snipe on MuzzleRight.
        Game.SetSkin(body, worn); Started.Frames(2);
        Assert.Contains("ECLIPSE_RAILGUNNER_MUZZLE_VALIDATION_SKIPPED Expected existing MuzzleSniper index3 beneath GunEnd", Started.Log);
        Assert.True(Sniper(body).localPosition == new Vector3(0, 0, 0.1f));
        var snipe = new FireSnipeHeavy { muzzleName = "MuzzleRight" };
        body.GetComponent<EntityStateMachine>().SetNextState(snipe); Started.Frames(1);
        Assert.Equal("MuzzleRight", snipe.muzzleName);
        UnityEngine.Object.Destroy(body.gameObject); Started.Frames(1);
    }
}
