// The host: loads the plug-ins under a folder through the BepInEx stand-in, plays the game's start-up, lists
// each survivor's skins, then spawns each survivor wearing every skin a plug-in added and plays a short session.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;

static partial class Host
{
    static void Main(string[] args)
    {
        // The game is built before the stock skin counts are taken.
        Game.Build();
        // stock records each body's skin count before any plug-in loads. Sessions start at that
        // index, so only skins the plug-ins added are played. ToDictionary throws if two prefabs
        // share a name.
        var stock = BodyCatalog.bodyPrefabs.ToDictionary(b => b.name, b => Skins(b).Length);
        // The folder is the first argument or "build/plugins". R2API's assembly is passed in as
        // preloaded, so its plug-in types are scanned along with the DLLs.
        Chainloader.Load(args.Length > 0 ? args[0] : "build/plugins", typeof(R2API.R2API).Assembly);
        Game.Start();
        foreach (var survivor in SurvivorCatalog.allSurvivorDefs)
        {
            // true includes inactive children when the display's ModelSkinController is looked up.
            var display = survivor.displayPrefab.GetComponentInChildren<ModelSkinController>(true);
            Say("skins " + survivor.bodyPrefab.name + " body=[" + Names(Skins(survivor.bodyPrefab)) + "] display=[" + Names(display.skins) + "]");
        }
        foreach (var prefab in BodyCatalog.bodyPrefabs.ToList())
            for (int i = stock[prefab.name]; i < Skins(prefab).Length; i++)
            {
                var skin = Skins(prefab)[i];
                Say("session " + prefab.name + " skin=" + Language.GetString(skin.nameToken));
                // Each body spawns at the origin wearing skin i and gets three frames before its
                // session starts.
                var body = Game.Spawn(prefab.name, i, new Vector3(0, 0, 0));
                Frames(3);
                Session(prefab.name, body, i);
                // The body is destroyed and one frame stepped before the next skin spawns.
                UnityEngine.Object.Destroy(body.gameObject); Frames(1);
            }
        LibraryExample();
        Say("done");
    }

    static void Session(string bodyName, CharacterBody body, int skin)
    {
        // Bodies not listed here get only the "session" line.
        switch (bodyName)
        {
            case "HuntressBody": HuntressSession(body); break;
            case "LoaderBody": LoaderSession(body, skin); break;
            case "RailgunnerBody": RailgunnerSession(body, skin); break;
            case "CrocoBody": CrocoSession(body, skin); break;
            case "SeekerBody": SeekerSession(body, skin); break;
        }
    }
    /// <summary>
    /// By the C# rule for partial methods, a call to one of these with no implementing declaration
    /// does nothing.
    /// </summary>
    static partial void LoaderSession(CharacterBody body, int skin);
    static partial void RailgunnerSession(CharacterBody body, int skin);
    static partial void CrocoSession(CharacterBody body, int skin);
    static partial void SeekerSession(CharacterBody body, int skin);
    static partial void LibraryExample();

    internal static SkinDef[] Skins(GameObject bodyPrefab) => bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
    static string Names(IEnumerable<SkinDef> skins) => string.Join(", ", skins.Select(s => Language.GetString(s.nameToken)));
    internal static void Say(string fact) => Console.WriteLine("HOST " + fact);
    /// <summary>
    /// Frames advances the engine n times, each by dt, which is a sixtieth of a second unless
    /// given.
    /// </summary>
    internal static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Engine.Step(dt); }
    /// <summary>
    /// Find includes inactive objects under the model and returns the first component with that
    /// exact name, or null.
    /// </summary>
    internal static T Find<T>(CharacterBody body, string name) where T : Component =>
        body.modelLocator.modelTransform.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == name);

    /// <summary>Huntress: the worn mesh on HuntressMesh, the hidden bow and scarf, and the bounds, then the default skin.</summary>
    static void HuntressSession(CharacterBody body)
    {
        var mesh = Find<SkinnedMeshRenderer>(body, "HuntressMesh");
        Say("huntress mesh=" + mesh.sharedMesh.name + " vertices=" + mesh.sharedMesh.vertexCount + " material=" + mesh.sharedMaterial.name + " shader=" + mesh.sharedMaterial.shader.name);
        foreach (var name in new[] { "BowMesh", "HuntressScarfMesh" }) Say("huntress " + name + " vertices=" + Find<SkinnedMeshRenderer>(body, name).sharedMesh.vertexCount);
        Say("huntress bounds " + mesh.localBounds);
        // Skin 0 is applied and two frames stepped. The same renderer is then re-read for its mesh
        // and bounds.
        Game.SetSkin(body, 0); Frames(2);
        Say("huntress default mesh=" + mesh.sharedMesh.name + " bounds " + mesh.localBounds);
    }
}
