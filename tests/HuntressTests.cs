/*
 * Checks two Huntress skin plug-ins in the shared game: the E6 playtest plug-in and the rework
 * plug-in. Most tests read registration lines from the shared log. They then spawn a Huntress in a
 * named skin, wait two frames, and inspect its renderers, meshes and bounds. The other tests call
 * non-public plug-in members directly: display-skin syncing, renderer ranking, mesh reading from
 * corrupted files, and the load deadline. One test runs the separate host on a copy with a texture
 * removed, to show that the failure stays inside one plug-in.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

public class HuntressTests
{
    /// <summary>
    /// Plug-in GUIDs. Looking either one up through Started.Plugin also starts the shared game.
    /// </summary>
    const string E6 = "eclipseplaytest.huntress.e6", Rework = "eclipse.huntress.rework20261025";

    /// <summary>
    /// Spawns a Huntress using the index of the skin with that name.
    /// </summary>
    static CharacterBody Wear(string skinName) => Game.Spawn("HuntressBody", Started.SkinIndex("HuntressBody", skinName));
    /// <summary>
    /// Transform.Find with a plain name searches only the model's direct children.
    /// </summary>
    static SkinnedMeshRenderer Part(CharacterBody body, string name) => body.modelLocator.modelTransform.Find(name).GetComponent<SkinnedMeshRenderer>();

    [Fact]
    public void BananaHuntressRegistersAndShowsItsMeshWithTheAlbedo()
    {
        // This call only ensures the game has started. The checks that follow read the log.
        Started.Plugin(E6);
        Assert.Contains("ECLIPSEPLAYTEST_HUNTRESS_E6_REGISTERED count=1", Started.Log);
        Assert.Contains("ECLIPSEPLAYTEST_HUNTRESS_E6_DISPLAY_READY", Started.Log);
        const string name = "skinHuntressLiquidAssetsPlaytest_liquid-assets";
        Assert.Contains(Started.DisplaySkins("HuntressBody"), s => s.name == name);
        var body = Wear(name); Started.Frames(2);
        var file = File.ReadAllBytes(Path.Combine(Started.Plugins, "002_EclipseSkinRuntimeFix", "skins", "banana-huntress", "model.meshbin"));
        // The integer at byte 4 of the shipped mesh file must equal the vertex count of the mesh
        // now on the body.
        Assert.Equal(BitConverter.ToInt32(file, 4), Part(body, "HuntressMesh").sharedMesh.vertexCount);
        // While this skin is worn, the bow and scarf renderers are left with empty meshes.
        Assert.Equal(0, Part(body, "BowMesh").sharedMesh.vertexCount);
        Assert.Equal(0, Part(body, "HuntressScarfMesh").sharedMesh.vertexCount);
        Assert.Contains("ECLIPSE_HUNTRESS_APPLIED mesh=HuntressLiquidAssetsPlaytest_banana-huntress", Started.Log);
        // Backslashes are turned into slashes so the logged texture path matches whatever
        // separator the platform uses.
        Assert.Contains("shader=HGStandard albedo=skins/banana-huntress/albedo-spec.png", Started.Log.Replace('\\', '/'));
        UnityEngine.Object.Destroy(body.gameObject);
    }

    [Fact]
    public void ReworkRegistersSevenSkinsAndWidensTheBoundsWhileWorn()
    {
        Started.Plugin(Rework);
        Assert.Contains("ECLIPSE_HUNTRESS_REWORK_REGISTERED count=7", Started.Log);
        // The rework's skins are picked out by their name prefix. All seven must also appear on
        // the display prefab.
        var added = Started.Skins("HuntressBody").Where(s => s.name.StartsWith("skinEclipseHuntressNewSkins_")).ToArray();
        Assert.Equal(7, added.Length);
        Assert.All(added, s => Assert.Contains(s, Started.DisplaySkins("HuntressBody")));
        var body = Wear("skinEclipseHuntressNewSkins_wallflower"); Started.Frames(2);
        var mesh = Part(body, "HuntressMesh");
        // While wallflower is worn, the local bounds are a fixed 6.5-unit cube. After switching to
        // skin 0, they must match the mesh's own bounds again.
        Assert.Equal(new Vector3(6.5f, 6.5f, 6.5f), mesh.localBounds.size);
        Game.SetSkin(body, 0); Started.Frames(2);
        Assert.Equal(mesh.sharedMesh.bounds, mesh.localBounds);
        UnityEngine.Object.Destroy(body.gameObject);
    }

    [Fact]
    public void DisplaySyncKeepsDisplayOnlySkinsAfterTheBodySkins()
    {
        var plugin = Started.Plugin(Rework);
        // The display controller is fetched directly, so the test can append a skin that exists
        // only on the display.
        var display = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("HuntressBody")).displayPrefab.GetComponentInChildren<ModelSkinController>(true);
        var extra = ScriptableObject.CreateInstance<SkinDef>(); extra.name = "displayOnly";
        display.skins = display.skins.Append(extra).ToArray();
        Started.Call(plugin, "SyncDisplaySkins");
        // After syncing, the display list must start with the body skins in body order, and the
        // appended skin must still be present after them.
        Assert.Equal(Started.Skins("HuntressBody"), display.skins.Take(Started.Skins("HuntressBody").Length));
        Assert.Contains(extra, display.skins);
    }

    [Fact]
    public void AMissingTextureFailsOnlyThatPlugin()
    {
        // Only the copy loses the texture. The host must report the E6 failure, leave its skin off
        // the Huntress skin line, still register the rework's seven skins, and reach its done
        // line.
        var output = Started.RunHost(copy => File.Delete(Path.Combine(copy, "002_EclipseSkinRuntimeFix", "skins", "banana-huntress", "normal.png")));
        Assert.Contains("ECLIPSEPLAYTEST_HUNTRESS_E6_REGISTRATION_FAILED", output);
        // The Huntress skin line is the first output line with this prefix. First throws if the
        // host never printed one.
        Assert.DoesNotContain("Banana Huntress (Playtest)", output.Split('\n').First(l => l.StartsWith("HOST skins HuntressBody")));
        Assert.Contains("ECLIPSE_HUNTRESS_REWORK_REGISTERED count=7", output);
        Assert.Contains("HOST done", output);
    }

    [Fact]
    public void SelectRanksSkinThenModelThenKnownPathAndDropsStrays()
    {
        var plugin = Started.Plugin(E6);
        var model = new GameObject("mdlHuntress");
        Renderer Add(string name) { var g = new GameObject(name); g.transform.SetParent(model.transform, false); return g.AddComponent<MeshRenderer>(); }
        // Five child renderers: one stray name, one known part name, one listed by the model, and
        // two listed by the skin params (one through renderer infos, one through mesh
        // replacements).
        var stray = Add("EffectGlow"); var known = Add("BowMesh"); var inModel = Add("Zed"); var inSkin = Add("Zulu"); var inSkin2 = Add("Alpha");
        model.AddComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = inModel } };
        var p = ScriptableObject.CreateInstance<SkinDefParams>();
        p.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = inSkin } };
        p.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = inSkin2 } };
        var type = plugin.GetType().Assembly.GetType("EclipseSkinRuntimeFix.NativeRenderers");
        // Picks the generic overload whose first parameter is a GameObject and closes it over
        // Renderer.
        var method = type.GetMethods().First(m => m.Name == "GetSkinRenderers" && m.GetParameters()[0].ParameterType == typeof(GameObject)).MakeGenericMethod(typeof(Renderer));
        var chosen = (Renderer[])method.Invoke(null, new object[] { model, true, p });
        // The order is: the mesh replacement, then the skin's renderer info, then the model's base
        // renderer, then the known name. Sorting Zed, Zulu and Alpha alphabetically would differ,
        // so the result follows rank rather than name.
        Assert.Equal(new[] { inSkin2, inSkin, inModel, known }, chosen);
        Assert.DoesNotContain(stray, chosen);
    }

    [Fact]
    public void ReadMeshRejectsBadSignatureDimensionsBonesWeightsAndTrailingBytes()
    {
        var plugin = Started.Plugin(Rework);
        var prefab = BodyCatalog.FindBodyPrefab("HuntressBody").GetComponent<ModelLocator>().modelTransform;
        var renderer = prefab.Find("HuntressMesh").GetComponent<SkinnedMeshRenderer>();
        var good = File.ReadAllBytes(Path.Combine(Started.Plugins, "005_EclipseHuntressRework", "skins", "hare-trigger", "model.meshbin"));
        // Vertex data is taken to start after 16 bytes plus, for each renderer bone, 4 bytes and
        // the name's length. With bones named a and bc, that is 16 + 5 + 6 = 27.
        int vertices = BitConverter.ToInt32(good, 4), firstVertex = 16 + renderer.bones.Sum(b => 4 + b.name.Length);
        string Fails(Func<byte[], byte[]> change)
        {
            // Each case edits a clone of the good bytes, writes it to a temp file, and returns the
            // InvalidDataException message. The finally deletes the file even when the assert
            // fails.
            var path = Path.GetTempFileName(); File.WriteAllBytes(path, change((byte[])good.Clone()));
            try { return Assert.Throws<InvalidDataException>(() => Started.Call(plugin, "ReadMesh", path, renderer, renderer.sharedMesh)).Message; }
            finally { File.Delete(path); }
        }
        // The unedited file must read back with the stored vertex count.
        Assert.Equal(vertices, ((Mesh)Started.Call(plugin, "ReadMesh", Path.Combine(Started.Plugins, "005_EclipseHuntressRework", "skins", "hare-trigger", "model.meshbin"), renderer, renderer.sharedMesh)).vertexCount);
        // Byte 3 changes the signature, and 68 goes into the integer at byte 12. Byte 20 falls
        // inside the first bone name, so that name no longer matches a renderer bone.
        Assert.Equal("Invalid mesh signature.", Fails(b => { b[3] = (byte)'2'; return b; }));
        Assert.Equal("Invalid mesh dimensions.", Fails(b => { BitConverter.GetBytes(68).CopyTo(b, 12); return b; }));
        Assert.StartsWith("Missing reference bone", Fails(b => { b[20] = (byte)'X'; return b; }));
        // Writes 0.9 at 48 bytes into the first vertex, which must fail the skin-weight check. A
        // single extra byte at the end must also be refused.
        Assert.Equal("Invalid skin weight.", Fails(b => { BitConverter.GetBytes(0.9f).CopyTo(b, firstVertex + 48); return b; }));
        Assert.Equal("Unexpected trailing mesh data.", Fails(b => b.Append((byte)0).ToArray()));
    }

    [Fact]
    public void LoadsStopAtTheDeadline()
    {
        var plugin = Started.Plugin(E6);
        // Sets the private deadline 45 seconds ahead of real time. A check passes now, and after
        // 46 seconds are skipped the same check throws TimeoutException.
        plugin.GetType().GetField("registrationDeadline", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(plugin, Time.realtimeSinceStartup + 45f);
        Started.Call(plugin, "CheckLoadDeadline", "shader");
        Engine.Skip(46f);
        Assert.Throws<TimeoutException>(() => Started.Call(plugin, "CheckLoadDeadline", "shader"));
    }
}
