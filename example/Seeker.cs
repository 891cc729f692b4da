// The host's Seeker session: the worn bread skin (mesh, bounds, HUD colours), the skills and effects the part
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
        // hud is the SeekerController. It supplies the chakra colours and is used below to unlock
        // gate effects.
        var mesh = Find<SkinnedMeshRenderer>(body, "meshSeekerBody"); var hud = body.GetComponent<SeekerController>();
        var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
        // Asset loads through Addressables and blocks on WaitForCompletion.
        GameObject Asset(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        // Bread counts MeshFilters, inactive ones included, named "Breaditation_" plus the shape.
        int Bread(Component root, string shape) => root.GetComponentsInChildren<MeshFilter>(true).Count(f => f.name == "Breaditation_" + shape);
        // Hidden looks only at renderers not named "Breaditation_…" and returns disabled over
        // total, as in "3/5".
        string Hidden(Component root) { var r = root.GetComponentsInChildren<Renderer>(true).Where(x => !x.name.StartsWith("Breaditation_")).ToArray(); return r.Count(x => !x.enabled) + "/" + r.Length; }
        // Each of the three colours is written as "r,g,b", and the colours are separated by
        // spaces.
        string Hud() => string.Join(" ", new[] { hud.chakraDefaultColor, hud.chakraGrantedColor, hud.chakraBurnedColor }.Select(c => c.r + "," + c.g + "," + c.b));
        // Native effects and crumb bursts (with their crumbs) spawned since the last call, then cleared.
        void Effects(string what, string native)
        {
            // native may join several names with '+'. For
            // "SeekerGateHealingExplosion+SeekerPalmBlastGate7", effects of either name are
            // counted together, each compared without "(Clone)". A burst's crumb figure is its
            // crumb count plus its pretzel count.
            var all = Object.FindObjectsOfType<EffectComponent>(); var bursts = all.Where(e => e.name == "BreaditationCrumbBurst(Clone)").ToArray();
            Say("seeker " + what + ": " + native + "=" + all.Count(e => native.Split('+').Contains(e.name.Replace("(Clone)", ""))) + " bursts=" + bursts.Length
                + " crumbs=[" + string.Join(",", bursts.Select(b => Bread(b, "crumb") + Bread(b, "pretzel"))) + "]");
            foreach (var e in all) Object.Destroy(e.gameObject);
            Frames(1);
        }
        Say("seeker worn mesh=" + mesh.sharedMesh.name + " material=" + mesh.sharedMaterial.name + " albedo=" + mesh.sharedMaterial.mainTexture.name + " bounds size=" + mesh.localBounds.size);
        foreach (var pack in ContentManager.allLoadedContentPacks.Where(p => p.identifier.StartsWith("eclipseplaytest.seeker")))
            Say("seeker content pack " + pack.identifier + " effects=" + string.Join(",", pack.effectDefs.Select(d => d.prefab.name)));
        Say("seeker HUD worn " + Hud());
        // A second Seeker on the default skin stands at (4,0,0). It is used to tell the wearer's
        // reactions apart from another Seeker's.
        var other = Game.Spawn("SeekerBody", 0, new Vector3(4, 0, 0)); Frames(2);
        // Each pair fires a cyclone owned by one body at the other's position.
        foreach (var (owner, target, who) in new[] { (body, other, "wearer"), (other, body, "other seeker") })
        {
            // The shot runs three frames before its VFX and ghost are read.
            var shot = ProjectileManager.FireProjectile(Asset(Game.CycloneKey), target.transform.position, Quaternion.identity, owner.gameObject); Frames(3);
            Say("seeker cyclone by " + who + ": vfx hidden=" + Hidden(shot.GetComponent<SeekerCycloneController>().projectileVfxRootObject.transform)
                + " ghost pretzels=" + Bread(shot.GetComponent<ProjectileController>().ghost, "pretzel"));
            // The shot is destroyed only after its impact effects have been counted.
            Effects("cyclone overlap impact by " + who, "SeekerCycloneImpact"); Object.Destroy(shot);
        }
        // The punch is fired 2 m forward of the origin and run for six frames. The loaf's spin is
        // its z Euler angle, in whole degrees.
        var punch = ProjectileManager.FireProjectile(Asset(Game.PunchKey), Vector3.forward * 2, Quaternion.identity, body.gameObject); Frames(6);
        var ghost = punch.GetComponent<ProjectileController>().ghost.transform;
        Say("seeker spirit punch ghost native hidden=" + Hidden(ghost) + " loaf spin=" + ghost.Find("Breaditation_loaf").localEulerAngles.z.ToString("F0"));
        // Fourteen more frames, 20 after firing, come before the detonation effects are counted.
        Frames(14); Effects("spirit punch detonation", "SeekerSpiritPunchExplosion");
        // Enter puts the state straight onto the Weapon machine and steps two frames before
        // anything is read.
        void Enter(EntityStates.EntityState state) { weapon.SetState(state); Frames(2); }
        Enter(new UnseenHand());
        // The indicator whose caster is the wearer is taken. First throws if there is none.
        var indicator = Object.FindObjectsOfType<UnseenHandIndicator>().First(i => i.caster == body);
        Say("seeker unseen hand indicator pretzels=" + Bread(indicator, "pretzel") + " hidden=" + Hidden(indicator));
        Frames(12); Effects("unseen hand strike", "SeekerUnseenHandStrike");
        Enter(new BaseChargePalmBlast());
        // The charge is found under the model by its clone name, and its parent's name is
        // reported.
        var charge = Find<Transform>(body, "SeekerPalmBlastCharge(Clone)");
        Say("seeker palm blast charge on " + charge.parent.name + " pretzels=" + Bread(charge, "pretzel"));
        Effects("palm blast muzzle flash", "SeekerPalmBlastMuzzleflash");
        Enter(new Meditate());
        var lotus = Find<Transform>(body, "SeekerLotus(Clone)");
        Say("seeker meditate lotus hidden=" + Hidden(lotus) + " loaves=" + Bread(lotus, "loaf"));
        Frames(30); Effects("meditate success", "SeekerMeditateSuccess");
        // The Weapon machine goes back to Idle before the gate unlocks.
        weapon.SetState(new EntityStates.Idle());
        // Gate 3 and palm-blast gate 7 unlock together, so a single Effects call counts both
        // native names.
        hud.UnlockGateEffects(3); hud.UnlockPalmBlastEffects(7); Frames(2); Effects("gate 3 and palm blast gate 7 unlocks", "SeekerGateHealingExplosion+SeekerPalmBlastGate7");
        // The same gate is unlocked by the other Seeker, to compare with the wearer.
        other.GetComponent<SeekerController>().UnlockGateEffects(3); Frames(2); Effects("gate 3 unlock by other seeker", "SeekerGateHealingExplosion");
        // effects is the vehicle's effectsToFlatten transform. It is checked while riding and
        // after leaving.
        var vehicle = Object.Instantiate(Asset(Game.SojournKey)); var effects = vehicle.GetComponent<SojournVehicleBase>().effectsToFlatten.transform;
        vehicle.GetComponent<VehicleSeat>().AssignPassenger(body.gameObject); Frames(30);
        Say("seeker riding sojourn: effects hidden=" + Hidden(effects) + " (blast radius kept) pretzel spin=" + effects.Find("Breaditation_pretzel").localEulerAngles.z.ToString("F1"));
        // After ejecting, one frame passes before the effects are checked again.
        vehicle.GetComponent<VehicleSeat>().EjectPassenger(); Frames(1);
        Say("seeker left sojourn: effects hidden=" + Hidden(effects) + " pretzels=" + Bread(effects, "pretzel"));
        // The vehicle and the second Seeker are removed before the default skin is applied.
        Object.Destroy(vehicle); Object.Destroy(other.gameObject);
        Game.SetSkin(body, 0); Frames(2);
        Say("seeker default mesh=" + mesh.sharedMesh.name + " bounds size=" + mesh.localBounds.size + " HUD " + Hud());
    }
}
