/*
 * Drives the bread skin plugin from outside its assembly: its internal types are reached by
 * reflection through Part, Seeker bodies are spawned with Wear and projectiles with Fire, and each
 * test hands what it made to Started.Done. Effects are counted through Spawned, which hands every
 * EffectComponent in the scene to Started.Done after counting, so each check sees only what
 * appeared since the last call. Tests therefore call Spawned("") first to drop leftovers. Most
 * tests spawn the wearer beside an unskinned Seeker, so every effect check also proves that
 * non-wearers get nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using EntityStates.Seeker;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

/// <summary>007 EclipsePlaytestSeekerE7: the Breaditation skin as the chainloader loads it, then the shape bank's checks,
/// the lease's and the HUD colours' restore rules and the routing's ownership check.</summary>
public class SeekerTests
{
    const string Guid = "eclipseplaytest.seeker.e7", Skin = "skinSeekerBreaditation";
    /// <summary>
    /// Resolves a plugin type by its namespaced name in the assembly of the plugin instance
    /// registered under Guid; Assembly.GetType gives null for an unknown name.
    /// </summary>
    static Type Part(string name) => Started.Plugin(Guid).GetType().Assembly.GetType("EclipsePlaytestSeekerE7." + name);
    static GameObject Asset(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
    /// <summary>
    /// Index 0 is the default skin, since the skin list checked below is Default then Breaditation;
    /// x spaces bodies apart, as in 4 for the plain Seeker and 8 for Huntress.
    /// </summary>
    static CharacterBody Wear(bool bread = true, float x = 0)
    { var b = Game.Spawn("SeekerBody", bread ? Started.SkinIndex("SeekerBody", Skin) : 0, new Vector3(x, 0, 0)); Started.Frames(3); return b; }
    /// <summary>
    /// Counts inactive objects too; for example, the shape "crumb" matches only meshes named
    /// Breaditation_crumb.
    /// </summary>
    static int Bread(Component root, string shape) => root.GetComponentsInChildren<MeshFilter>(true).Count(f => f.name == "Breaditation_" + shape);
    static GameObject Fire(string key, Vector3 at, CharacterBody owner) { var p = ProjectileManager.FireProjectile(Asset(key), at, Quaternion.identity, owner.gameObject); Started.Frames(3); return p; }

    /// <summary>How many native effects of that name, and the crumbs of each burst, were spawned since the last call; clears them.</summary>
    static (int native, int[] crumbs) Spawned(string native)
    {
        var all = UnityEngine.Object.FindObjectsOfType<EffectComponent>();
        // Yields the count of native clones plus one entry per crumb burst, each entry being its
        // crumb meshes plus its pretzel meshes.
        var result = (all.Count(e => e.name == native + "(Clone)"), all.Where(e => e.name == "BreaditationCrumbBurst(Clone)").Select(b => Bread(b, "crumb") + Bread(b, "pretzel")).ToArray());
        Started.Done(all.Select(e => e.gameObject).ToArray()); return result;
    }
    /// <summary>
    /// Crumbs must match exactly, so AssertSpawned("X", 5) needs one native X and one burst of
    /// five, and AssertSpawned("X") needs one native X and no burst at all.
    /// </summary>
    static void AssertSpawned(string native, params int[] crumbs) { var (n, c) = Spawned(native); Assert.Equal(1, n); Assert.Equal(crumbs, c); }

    [Fact]
    public void BreaditationRegistersOnBodyAndDisplayWithTheCrumbBurstInItsContentPack()
    {
        Assert.Contains("ECLIPSEPLAYTEST_SEEKER_E7_REGISTERED skin=" + Skin, Started.Log);
        Assert.Equal(new[] { "skinSeekerDefault", Skin }, Started.Skins("SeekerBody").Select(s => s.name));
        Assert.Equal(Started.Skins("SeekerBody"), Started.DisplaySkins("SeekerBody"));
        // Index 1 is the bread skin, by the order asserted above.
        var skin = Started.Skins("SeekerBody")[1];
        Assert.Equal("Seeker - Breaditation (Playtest)", Language.GetString(skin.nameToken)); Assert.Equal("icon.png", skin.icon.texture.name);
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "eclipseplaytest.seeker.e7.effects");
        // The pack must hold exactly one effect def, the crumb burst.
        Assert.Equal(new[] { "BreaditationCrumbBurst" }, pack.effectDefs.Select(d => d.prefab.name));
    }

    [Fact]
    public void WornSkinShowsTheBreadBodyWithBoundsWidenedToEightOnBodyAndDisplayUntilTakenOff()
    {
        var body = Wear(); var r = body.modelLocator.modelTransform.Find("meshSeekerBody").GetComponent<SkinnedMeshRenderer>();
        Assert.Equal("BreaditationSeekerBody", r.sharedMesh.name); Assert.Equal("albedo.png", r.sharedMaterial.mainTexture.name);
        Assert.Equal(new Vector3(8, 8, 8), r.localBounds.size);
        var display = UnityEngine.Object.Instantiate(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("SeekerBody")).displayPrefab);
        var shown = display.GetComponentInChildren<ModelSkinController>(); shown.ApplySkin(1); Started.Frames(1);
        Assert.Equal(new Vector3(8, 8, 8), shown.transform.Find("meshSeekerBody").GetComponent<SkinnedMeshRenderer>().localBounds.size);
        Game.SetSkin(body, 0); Started.Frames(1);
        // Once the default skin is back, the renderer's bounds equal the mesh's own bounds, so the
        // 8×8×8 widening is undone rather than left in place.
        Assert.Equal(r.sharedMesh.bounds, r.localBounds);
        Started.Done(body.gameObject, display);
    }

    [Fact]
    public void WornHudChakraColoursAreBreadAndComeBackWhenTheSkinIsTakenOff()
    {
        // The prefab's controller serves as the reference for the stock colours that should come
        // back.
        var body = Wear(); var hud = body.GetComponent<SeekerController>(); var stock = BodyCatalog.FindBodyPrefab("SeekerBody").GetComponent<SeekerController>();
        Assert.Equal(new Color32(131, 103, 77, 255), hud.chakraDefaultColor); Assert.Equal(new Color32(75, 47, 32, 255), hud.chakraBurnedColor);
        Game.SetSkin(body, 0); Started.Frames(1);
        Assert.Equal(stock.chakraDefaultColor, hud.chakraDefaultColor); Assert.Equal(stock.chakraBurnedColor, hud.chakraBurnedColor);
        Started.Done(body.gameObject);
    }

    [Fact]
    public void WearersImpactsDetonationsAndGatesSpawnCrumbBurstsByKindBesideTheNativeEffectAndOthersDoNot()
    {
        var body = Wear(); var other = Wear(false, 4); Spawned("");
        // The cyclone is owned by the wearer but fired at the plain Seeker, so the burst follows
        // the projectile's owner, not the body it strikes.
        var cyclone = Fire(Game.CycloneKey, other.transform.position, body);
        AssertSpawned("SeekerCycloneImpact", 5); Started.Done(cyclone);
        // The punch is fired into empty space, so the 17 frames give it time to detonate on its
        // own.
        Fire(Game.PunchKey, Vector3.forward * 2, body); Started.Frames(17);
        AssertSpawned("SeekerSpiritPunchExplosion", 8);
        body.GetComponent<SeekerController>().UnlockGateEffects(7); Started.Frames(2);
        AssertSpawned("SeekerGateHealingExplosion", 12);
        // A gate opened by a non-wearer must give the native explosion with no burst.
        other.GetComponent<SeekerController>().UnlockGateEffects(7); Started.Frames(2); AssertSpawned("SeekerGateHealingExplosion");
        // The reverse of the first shot: the wearer is struck by someone else's cyclone, and no
        // burst may follow.
        var theirs = Fire(Game.CycloneKey, body.transform.position, other); AssertSpawned("SeekerCycloneImpact");
        Started.Done(body.gameObject, other.gameObject, theirs);
    }

    [Fact]
    public void UnseenHandIndicatorAndPalmChargeCarryPretzelsAndMeditateLotusPetalsBecomeLoaves()
    {
        var body = Wear(); var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon"); var model = body.modelLocator.modelTransform; Spawned("");
        weapon.SetState(new UnseenHand()); Started.Frames(2);
        Assert.Equal(1, Bread(UnityEngine.Object.FindObjectsOfType<UnseenHandIndicator>().Single(i => i.caster == body), "pretzel"));
        Started.Frames(12); AssertSpawned("SeekerUnseenHandStrike", 8);
        weapon.SetState(new BaseChargePalmBlast()); Started.Frames(2);
        Assert.Equal(1, Bread(model.GetComponentsInChildren<Transform>().Single(t => t.name == "SeekerPalmBlastCharge(Clone)"), "pretzel"));
        AssertSpawned("SeekerPalmBlastMuzzleflash", 5);
        weapon.SetState(new Meditate()); Started.Frames(2);
        var lotus = model.Find("SeekerLotus(Clone)");
        // Nine loaves stand in for the lotus, whose own mesh renderer must be switched off rather
        // than removed.
        Assert.Equal(9, Bread(lotus, "loaf")); Assert.False(lotus.Find("meshSeekerLotus").GetComponent<Renderer>().enabled);
        Started.Frames(30); AssertSpawned("SeekerMeditateSuccess", 12);
        Started.Done(body.gameObject);
    }

    [Fact]
    public void SojournVehicleEffectsHideBehindASpinningPretzelWhileTheWearerRides()
    {
        var body = Wear(); var vehicle = UnityEngine.Object.Instantiate(Asset(Game.SojournKey)); var seat = vehicle.GetComponent<VehicleSeat>();
        var effects = vehicle.GetComponent<SojournVehicleBase>().effectsToFlatten.transform; var trail = effects.Find("SojournTrail").GetComponent<Renderer>();
        seat.AssignPassenger(body.gameObject); Started.Frames(30);
        Assert.False(trail.enabled); Assert.True(effects.Find("BlastRadius/BlastRadiusRing").GetComponent<Renderer>().enabled);
        // After 30 frames the pretzel's z angle must be 17.5 degrees, within 0.1.
        Assert.Equal(17.5, effects.Find("Breaditation_pretzel").localEulerAngles.z, .1);
        seat.EjectPassenger(); Started.Frames(1);
        // Ejecting the wearer must both re-enable the trail and remove the pretzel object.
        Assert.True(trail.enabled); Assert.Null(effects.Find("Breaditation_pretzel"));
        Started.Done(body.gameObject, vehicle);
    }

    [Fact]
    public void CycloneVfxHideBehindThreePretzelsAndTheWearersProjectileGhostsSpinBread()
    {
        var body = Wear(); var other = Wear(false, 4);
        // Each pair gives an owner and the pretzels its cyclone ghost should carry: three for the
        // wearer, none for the plain Seeker.
        foreach (var (owner, pretzels) in new[] { (body, 3), (other, 0) })
        {
            var shot = Fire(Game.CycloneKey, new Vector3(0, 0, 20), owner); var vfx = shot.GetComponent<SeekerCycloneController>().projectileVfxRootObject;
            Assert.Equal(pretzels, Bread(shot.GetComponent<ProjectileController>().ghost, "pretzel"));
            // For the plain Seeker this needs at least one enabled renderer, because All over an
            // empty set is true.
            Assert.Equal(pretzels > 0, vfx.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled));
            Started.Done(shot);
        }
        var ghost = Fire(Game.PunchKey, new Vector3(0, 0, 20), body).GetComponent<ProjectileController>().ghost.transform;
        var loaf = ghost.Find("Breaditation_loaf"); float before = loaf.localEulerAngles.z; Started.Frames(3);
        // Three frames must add six degrees, within 0.05, while the native punch mesh stays
        // hidden.
        Assert.Equal(before + 6, loaf.localEulerAngles.z, .05); Assert.False(ghost.Find("SeekerSpiritPunchGhostMesh").GetComponent<Renderer>().enabled);
        Assert.Null(Fire(Game.PunchKey, new Vector3(0, 0, 20), other).GetComponent<ProjectileController>().ghost.transform.Find("Breaditation_loaf"));
        // The 20 frames let the fired punches finish, and Spawned("") then clears their effects so
        // no later test counts them.
        Started.Done(body.gameObject, other.gameObject); Started.Frames(20); Spawned("");
    }

    [Fact]
    public void BadBfxSignatureLogsTheRegistrationFailureAndAddsNoSkin()
    {
        var output = Started.RunHost(dir =>
        { var f = Path.Combine(dir, "007_EclipsePlaytestSeekerE7", "bread-effects.bfx"); var bytes = File.ReadAllBytes(f); bytes[3] = (byte)'2'; File.WriteAllBytes(f, bytes); });
        Assert.Contains("ECLIPSEPLAYTEST_SEEKER_E7_REGISTRATION_FAILED System.IO.InvalidDataException: Bread effects signature", output);
        // With registration failed, both the body and the display must list only the default skin.
        Assert.Contains("HOST skins SeekerBody body=[Default] display=[Default]", output);
        Assert.DoesNotContain("HOST session SeekerBody", output); Assert.Contains("HOST done", output);
    }

    /// <summary>A one-shape BFX1 file, with one field spoilt by fault.</summary>
    static byte[] Bfx(string fault)
    {
        // BinaryWriter writes each int and float as four little-endian bytes.
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        // The count fault claims 17 shapes while only one follows; the duplicate fault writes two
        // shapes, both named crumb.
        w.Write(Encoding.ASCII.GetBytes(fault == "signature" ? "BFX0" : "BFX1")); w.Write(fault == "count" ? 17 : fault == "duplicate" ? 2 : 1);
        for (int k = 0; k < (fault == "duplicate" ? 2 : 1); k++)
        {
            // The length is written as a char count before the UTF-8 bytes, which agree for the
            // ASCII name crumb; the name fault writes length 0 and no bytes.
            var name = fault == "name" ? "" : "crumb"; w.Write(name.Length); w.Write(Encoding.UTF8.GetBytes(name));
            // Two ints follow the name; the dimensions fault turns the second from 3 into 4.
            w.Write(3); w.Write(fault == "dimensions" ? 4 : 3);
            // Each of the three vertices is eight floats whose first is 0, 0.1 or 0.2, or 11 on
            // the second vertex under the vertex fault.
            for (int i = 0; i < 3; i++) foreach (var f in new[] { fault == "vertex" && i == 1 ? 11 : i * .1f, 0, 0, 0, 1, 0, 0, 0 }) w.Write(f);
            // The indices are 0, 1 and 2; the triangle fault makes the last 3, past the three
            // vertices written.
            for (int i = 0; i < 3; i++) w.Write(fault == "triangle" && i == 2 ? 3 : i);
        }
        // The trailing fault adds one byte after the last shape.
        if (fault == "trailing") w.Write((byte)0);
        return s.ToArray();
    }

    [Theory]
    [InlineData("signature", "Bread effects signature")]
    [InlineData("count", "Bread effects count")]
    [InlineData("name", "Bread effect name")]
    [InlineData("dimensions", "Bread effect dimensions")]
    [InlineData("vertex", "Bread effect vertex")]
    [InlineData("triangle", "Bread effect triangle")]
    [InlineData("duplicate", "Duplicate bread effect")]
    [InlineData("trailing", "Trailing bread effect bytes")]
    public void ShapeBankRejectsABadFile(string fault, string message)
    {
        var file = Path.GetTempFileName(); File.WriteAllBytes(file, Bfx(fault));
        // Calls the bank's non-public constructor with the path and null; reflection wraps any
        // exception it throws in TargetInvocationException.
        object Read() => Activator.CreateInstance(Part("BreadShapeBank"), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { file, null }, null);
        // The unspoilt file must load first, so each failure is caused by the one spoilt field
        // alone.
        File.WriteAllBytes(file, Bfx("none")); Read();
        File.WriteAllBytes(file, Bfx(fault));
        var e = Assert.Throws<TargetInvocationException>(() => Read());
        Assert.IsType<InvalidDataException>(e.InnerException); Assert.Equal(message, e.InnerException.Message);
        File.Delete(file);
    }

    [Fact]
    public void LeaseGivesTheFirstRecordedStateBackOnlyToRenderersStillHidden()
    {
        var root = new GameObject("leaseRoot");
        Renderer Add(string name) { var g = new GameObject(name); g.transform.SetParent(root.transform, false); return g.AddComponent<MeshRenderer>(); }
        var shown = Add("shown"); var hidden = Add("hidden"); hidden.enabled = false;
        var lease = root.AddComponent(Part("BreadEffectLease"));
        // Shown starts enabled and hidden starts disabled; after a frame the lease must have
        // hidden the first.
        Started.Call(lease, "Initialize", (object)new[] { shown, hidden }); Started.Frames(1);
        Assert.False(shown.enabled);
        // A second Initialize comes while shown is already off, so restoring it to enabled proves
        // the first recorded state is the one kept.
        Started.Call(lease, "Initialize", (object)new[] { shown });
        // Something else re-enables this renderer, and disposing the lease must leave it enabled.
        hidden.enabled = true;
        ((IDisposable)lease).Dispose();
        Assert.True(shown.enabled); Assert.True(hidden.enabled);
        Started.Done(root);
    }

    [Fact]
    public void HudColoursLeaveAFieldChangedByOthersWhenTheSkinIsTakenOff()
    {
        var body = Wear(); var hud = body.GetComponent<SeekerController>(); var stock = BodyCatalog.FindBodyPrefab("SeekerBody").GetComponent<SeekerController>();
        // The granted colour is changed by someone other than the skin; taking the skin off must
        // leave that value while still restoring the default colour.
        var theirs = new Color32(1, 2, 3, 255); hud.chakraGrantedColor = theirs;
        Game.SetSkin(body, 0); Started.Frames(1);
        Assert.Equal(theirs, hud.chakraGrantedColor); Assert.Equal(stock.chakraDefaultColor, hud.chakraDefaultColor);
        Started.Done(body.gameObject);
    }

    [Fact]
    public void ADriverThatFailsForTheSameBodyLogsOnceAndIsNotRetried()
    {
        // Split gives one more piece than there are markers, so only the difference between two
        // calls is used.
        var body = Wear(); var other = Wear(false, 4); int Fallbacks() => Started.Log.Split("BREAD_NATIVE_EFFECTS_FALLBACK").Length;
        // Pointing the wearer's model at another body must produce exactly one fallback log over
        // four frames, not one per frame.
        int before = Fallbacks(); body.modelLocator.modelTransform.GetComponent<CharacterModel>().body = other; Started.Frames(4);
        Assert.Equal(before + 1, Fallbacks());
        Started.Done(body.gameObject, other.gameObject);
    }

    [Fact]
    public void RoutingOwnsOnlyBodiesWhoseCurrentSkinIsTheBreadSkin()
    {
        // Huntress gets skin index 1, so a matching index on another body must not count as
        // ownership.
        var wearer = Wear(); var plain = Wear(false, 4); var huntress = Game.Spawn("HuntressBody", 1, new Vector3(8, 0, 0));
        bool Own(CharacterBody b) => (bool)Started.Call(Part("BreadImpactRouting"), "Own", b);
        Assert.True(Own(wearer)); Assert.False(Own(plain)); Assert.False(Own(huntress)); Assert.False(Own(null));
        // No frame passes before the check, so Own must read the body's current skin at the time
        // it is called.
        Game.SetSkin(wearer, 0); Assert.False(Own(wearer));
        Started.Done(wearer.gameObject, plain.gameObject, huntress.gameObject);
    }
}
