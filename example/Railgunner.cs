// The host's Railgunner session: the worn tier (meshes, bounds, sniper muzzle), each snipe state fired from
// MuzzleRight, the default skin, then the plug-in destroyed as BepInEx would and what it released.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates.Railgunner.Weapon;
using RoR2;
using UnityEngine;

static partial class Host
{
    static partial void RailgunnerSession(CharacterBody body, int skin)
    {
        var model = body.modelLocator.modelTransform;
        // Part uses Transform.Find, so a plain name matches a direct child only.
        SkinnedMeshRenderer Part(Transform m, string name) => m.Find(name).GetComponent<SkinnedMeshRenderer>();
        // Sniper resolves "MuzzleSniper" through the model's ChildLocator, so it works on both the
        // body and the display.
        Transform Sniper(Transform m) => m.GetComponent<ChildLocator>().FindChild("MuzzleSniper");
        string Label(Transform m) => m == model ? "body" : "display";
        var renderer = Part(model, "mdlRailGunnerBase");
        Say("railgunner body mesh=" + renderer.sharedMesh.name + " vertices=" + renderer.sharedMesh.vertexCount + " material=" + renderer.sharedMaterial.name);
        foreach (var name in new[] { "mdlRailGunnerMetal", "mdlRailgunProto", "mdlRailgunBackpackMesh", "mdlRailGunBackpackScreen" })
            Say("railgunner " + name + " mesh=" + Part(model, name).sharedMesh.name + " vertices=" + Part(model, name).sharedMesh.vertexCount);
        Say("railgunner bounds size=" + renderer.localBounds.size + " mesh size=" + renderer.sharedMesh.bounds.size + " updateWhenOffscreen=" + renderer.updateWhenOffscreen);
        // The plug-in is looked up by GUID in the loader's table. An absent GUID throws.
        var plugin = Chainloader.PluginInfos["eclipseplaytest.railgunner.collection"].Instance;
        // presentation.json is read from the "e1" folder next to the plug-in's DLL.
        Say("railgunner MuzzleSniper body-local=" + body.transform.InverseTransformPoint(Sniper(model).position)
            + " presentation " + File.ReadAllText(Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "e1", "presentation.json")));
        var weapon = body.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
        foreach (var type in new[] { typeof(FireSnipeHeavy), typeof(FireSnipeLight), typeof(FireSnipeSuper), typeof(FireSnipeCryo) })
        {
            // Each snipe state is created by reflection, and its muzzle is set to MuzzleRight
            // before it enters. After one frame, the muzzle and aim origin are reported in
            // body-local space.
            var state = (BaseFireSnipe)Activator.CreateInstance(type); state.muzzleName = "MuzzleRight";
            weapon.SetNextState(state); Frames(1);
            Say("railgunner " + type.Name + " from MuzzleRight: muzzle=" + state.muzzleName + " origin=" + body.transform.InverseTransformPoint(state.aimOrigin.Value));
        }
        // The state left in the Weapon machine after the loop is kept, so its muzzle can be reread
        // after the skin change.
        var last = (BaseFireSnipe)weapon.state;
        Game.SetSkin(body, 0); Frames(1);
        // stock holds the default skin's bounds, which the release checks compare against.
        var stock = renderer.localBounds;
        Say("railgunner default skin: mesh=" + renderer.sharedMesh.name + " bounds size=" + stock.size + " updateWhenOffscreen=" + renderer.updateWhenOffscreen
            + " MuzzleSniper local=" + Sniper(model).localPosition + " " + last.GetType().Name + " muzzle=" + last.muzzleName);
        // The character-select display wears the tier too when the plug-in goes away.
        var display = UnityEngine.Object.Instantiate(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("RailgunnerBody")).displayPrefab)
            .GetComponentInChildren<ModelSkinController>();
        // The display and the body both get the skin, so both wear the tier before the plug-in
        // goes away.
        display.ApplySkin(skin); Game.SetSkin(body, skin); Frames(2);
        var shown = new[] { model, display.transform };
        foreach (var m in shown) Say("railgunner worn again on " + Label(m) + ": bounds size=" + Part(m, "mdlRailGunnerBase").localBounds.size);
        // The plug-in's GameObject is destroyed and one frame stepped. Unity's bool conversion
        // then makes plugin test false, hence "gone".
        UnityEngine.Object.Destroy(plugin.gameObject); Frames(1);
        Say("railgunner plug-in destroyed: " + (plugin ? "alive" : "gone"));
        foreach (var m in shown)
        {
            var r = Part(m, "mdlRailGunnerBase");
            // parts lists the MonoBehaviours on the model root whose type names start with
            // "Railgunner", that is, what is still attached after release.
            var parts = m.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name).Where(n => n.StartsWith("Railgunner"));
            Say("railgunner released on " + Label(m) + " [" + string.Join(", ", parts) + "]: mesh=" + r.sharedMesh.name + " bounds " + (r.localBounds == stock ? "stock" : "changed")
                + " updateWhenOffscreen=" + r.updateWhenOffscreen + " MuzzleSniper local=" + Sniper(m).localPosition);
        }
        // The display was instantiated as a whole prefab, so its root is destroyed.
        UnityEngine.Object.Destroy(display.transform.root.gameObject);
    }
}
