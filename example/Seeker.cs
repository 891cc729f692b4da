// The host's Seeker session: the worn bread skin (mesh, bounds, HUD colours), each skill and effect the part
// reacts to, by the wearer and by another Seeker, the Sojourn vehicle, then the default skin.
using System.Linq;
using EntityStates.Seeker;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

static partial class Host
{
    static partial void SeekerSession(CharacterBody body, int skin)
    {
        var mesh = Find<SkinnedMeshRenderer>(body, "meshSeekerBody"); var hud = body.GetComponent<SeekerController>();
        var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
        GameObject Asset(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        int Bread(Component root, string shape) => root.GetComponentsInChildren<MeshFilter>(true).Count(f => f.name == "Breaditation_" + shape);
        string Hidden(GameObject root) { var r = root.GetComponentsInChildren<Renderer>(true).Where(x => !x.name.StartsWith("Breaditation_")).ToArray(); return r.Count(x => !x.enabled) + "/" + r.Length; }
        string Hud() => "default=" + C(hud.chakraDefaultColor) + " granted=" + C(hud.chakraGrantedColor) + " burned=" + C(hud.chakraBurnedColor);
        // Counts the native effect and the crumb bursts spawned since the last call (and their crumbs), then clears them.
        void Effects(string what, string native)
        {
            var all = Object.FindObjectsOfType<EffectComponent>();
            var bursts = all.Where(e => e.name == "BreaditationCrumbBurst(Clone)").ToArray();
            Say("seeker " + what + ": native " + native + "=" + all.Count(e => e.name == native + "(Clone)") + " bursts=" + bursts.Length
                + " crumbs=[" + string.Join(",", bursts.Select(b => Bread(b, "crumb") + Bread(b, "pretzel"))) + "]");
            foreach (var e in all) Object.Destroy(e.gameObject);
            Frames(1);
        }
        Say("seeker worn mesh=" + mesh.sharedMesh.name + " material=" + mesh.sharedMaterial.name + " albedo=" + mesh.sharedMaterial.mainTexture.name + " bounds size=" + mesh.localBounds.size);
        foreach (var pack in ContentManager.allLoadedContentPacks.Where(p => p.identifier.StartsWith("eclipseplaytest.seeker")))
            Say("seeker content pack " + pack.identifier + " effects=[" + string.Join(",", pack.effectDefs.Select(d => d.prefab.name)) + "]");
        Say("seeker HUD worn " + Hud());

        var other = Game.Spawn("SeekerBody", 0, new Vector3(4, 0, 0)); Frames(2);
        var cyclone = Asset(Game.CycloneKey);
        foreach (var (owner, target, who) in new[] { (body, other, "wearer"), (other, body, "other seeker") })
        {
            var shot = ProjectileManager.FireProjectile(cyclone, target.transform.position, Quaternion.identity, owner.gameObject); Frames(3);
            var ghost = shot.GetComponent<ProjectileController>().ghost;
            Say("seeker cyclone by " + who + ": vfx hidden=" + Hidden(shot.GetComponent<SeekerCycloneController>().projectileVfxRootObject) + " ghost pretzels=" + Bread(ghost, "pretzel"));
            Effects("cyclone overlap impact by " + who, "SeekerCycloneImpact");
            Object.Destroy(shot); Frames(1);
        }
        var punch = ProjectileManager.FireProjectile(Asset(Game.PunchKey), body.transform.position + Vector3.forward * 2, Quaternion.identity, body.gameObject); Frames(6);
        var punchGhost = punch.GetComponent<ProjectileController>().ghost.gameObject;
        Say("seeker spirit punch ghost: native hidden=" + Hidden(punchGhost) + " loaf spin=" + punchGhost.transform.Find("Breaditation_loaf").localEulerAngles.z.ToString("F0") + "deg");
        Frames(14); Effects("spirit punch detonation", "SeekerSpiritPunchExplosion");

        weapon.SetState(new UnseenHand()); Frames(2);
        var indicator = Object.FindObjectsOfType<UnseenHandIndicator>().First(i => i.caster == body);
        Say("seeker unseen hand indicator pretzels=" + Bread(indicator, "pretzel") + " hidden=" + Hidden(indicator.gameObject));
        Frames(12); Effects("unseen hand strike", "SeekerUnseenHandStrike");
        weapon.SetState(new BaseChargePalmBlast()); Frames(2);
        var charge = Find<Transform>(body, "SeekerPalmBlastCharge(Clone)");
        Say("seeker palm blast charge pretzels=" + Bread(charge, "pretzel") + " under " + charge.parent.name);
        Effects("palm blast muzzle flash", "SeekerPalmBlastMuzzleflash");
        weapon.SetState(new Meditate()); Frames(2);
        var lotus = Find<Transform>(body, "SeekerLotus(Clone)");
        Say("seeker meditate lotus hidden=" + Hidden(lotus.gameObject) + " loaves=" + Bread(lotus, "loaf"));
        Frames(30); Effects("meditate success", "SeekerMeditateSuccess");
        weapon.SetState(new EntityStates.Idle()); Frames(1);
        hud.UnlockGateEffects(3); Frames(2); Effects("gate 3 unlock", "SeekerGateHealingExplosion");
        hud.UnlockPalmBlastEffects(7); Frames(2); Effects("palm blast gate 7 unlock", "SeekerPalmBlastGate7");
        other.GetComponent<SeekerController>().UnlockGateEffects(3); Frames(2); Effects("gate 3 unlock by other seeker", "SeekerGateHealingExplosion");

        var vehicle = Object.Instantiate(Asset(Game.SojournKey), body.transform.position, Quaternion.identity);
        var seat = vehicle.GetComponent<VehicleSeat>(); var effects = vehicle.GetComponent<SojournVehicleBase>().effectsToFlatten;
        seat.AssignPassenger(body.gameObject); Frames(30);
        var ring = vehicle.GetComponent<SojournVehicle>().blastRadiusIndicators[0].GetComponentInChildren<Renderer>();
        Say("seeker sojourn riding: effects hidden=" + Hidden(effects) + " blast radius shown=" + ring.enabled + " pretzel spin="
            + effects.transform.Find("Breaditation_pretzel").localEulerAngles.z.ToString("F1") + "deg");
        seat.EjectPassenger(); Frames(1);
        Say("seeker sojourn left: effects hidden=" + Hidden(effects) + " pretzels=" + Bread(effects.transform, "pretzel"));
        Object.Destroy(vehicle);

        Game.SetSkin(body, 0); Frames(2);
        Say("seeker default mesh=" + mesh.sharedMesh.name + " bounds size=" + mesh.localBounds.size + " HUD " + Hud());
        hud.UnlockGateEffects(3); Frames(2); Effects("gate 3 unlock in the default skin", "SeekerGateHealingExplosion");
        Object.Destroy(other.gameObject);
    }
    static string C(Color32 c) => c.r + "," + c.g + "," + c.b + "," + c.a;
}
