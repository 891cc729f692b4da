// Stand-in for the game (Risk of Rain 2): the Railgunner's stock content (body, model, skin by address, display)
// and its snipe states (EntityStates.Railgunner.Weapon).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static partial class Game
    {
        /// <summary>Railgunner: mdlRailGunnerBase on 154 bones (bone 104 is GunEnd, carrying MuzzleSniper at ChildLocator
        /// index 3), four more renderers, a default skin whose params are only addressable, and a Weapon state machine.</summary>
        static partial void AddRailgunner()
        {
            var body = Body("RailgunnerBody", "mdlRailGunner", out var model);
            body.AddComponent<EntityStateMachine>().customName = "Weapon";
            var names = new List<string> { "ROOT", "base", "pelvis", "stomach", "chest", "neck", "head", "upper_arm.r", "lower_arm.r", "hand.r" };
            var parents = new List<int> { -1, 0, 1, 2, 3, 4, 5, 4, 7, 8 };
            var offsets = new List<Vector3> { Vector3.zero, new Vector3(0, 1, 0), new Vector3(0, 0.1f, 0), new Vector3(0, 0.15f, 0), new Vector3(0, 0.2f, 0),
                new Vector3(0, 0.25f, 0), new Vector3(0, 0.1f, 0), new Vector3(-0.2f, 0.2f, 0), new Vector3(0, -0.25f, 0), new Vector3(0, -0.2f, 0.1f) };
            for (int i = names.Count; i < 154; i++)
            {
                bool gun = i == 104;
                names.Add(gun ? "GunEnd" : "rb" + i); parents.Add(gun ? 9 : i % 2 == 0 ? 4 : 2);
                offsets.Add(gun ? new Vector3(0, 0.05f, 0.9f) : new Vector3((i % 4 - 1.5f) * 0.1f, 0, 0.02f * (i % 5)));
            }
            var bones = Bones(model.transform, names.ToArray(), parents.ToArray(), offsets.ToArray());
            Skinned(model.transform, "mdlRailGunnerBase", bones, bones[1]);
            Skinned(model.transform, "mdlRailGunnerMetal", new[] { bones[4] }, bones[4]);
            Skinned(model.transform, "mdlRailgunProto", new[] { bones[9], bones[104] }, bones[9]);
            Skinned(model.transform, "mdlRailgunBackpackMesh", new[] { bones[4] }, bones[4]);
            Skinned(model.transform, "mdlRailGunBackpackScreen", new[] { bones[4] }, bones[4]);
            Transform Muzzle(string name, Transform bone, Vector3 at)
            { var t = new GameObject(name).transform; t.SetParent(bone, false); t.localPosition = at; return t; }
            model.GetComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = bones[6] },
                new ChildLocator.NameTransformPair { name = "MuzzleLeft", transform = Muzzle("MuzzleLeft", bones[4], new Vector3(0.25f, 0, 0.2f)) },
                new ChildLocator.NameTransformPair { name = "MuzzleRight", transform = Muzzle("MuzzleRight", bones[9], new Vector3(0, 0, 0.2f)) },
                new ChildLocator.NameTransformPair { name = "MuzzleSniper", transform = Muzzle("MuzzleSniper", bones[104], new Vector3(0, 0, 0.1f)) },
            };
            DefaultSkin(model, "skinRailGunnerDefault", true);
            Survivor(body, model, "RailgunnerDisplay", "mdlRailGunner");
        }
    }
}

namespace EntityStates.Railgunner.Weapon
{
    /// <summary>A snipe: on entering, announces itself through onFireSnipe (listeners may change the muzzle), then
    /// fires from the muzzle its name finds on the model's ChildLocator.</summary>
    public abstract partial class BaseFireSnipe : EntityState
    {
        public static event Action<BaseFireSnipe> onFireSnipe;
        public string muzzleName = "MuzzleSniper";
        /// <summary>Where the shot left from (world space), or null when the muzzle was not found.</summary>
        public Vector3? aimOrigin;
        public override void OnEnter()
        {
            base.OnEnter();
            onFireSnipe?.Invoke(this);
            var model = outer.GetComponent<RoR2.ModelLocator>()?.modelTransform;
            var muzzle = model ? model.GetComponent<RoR2.ChildLocator>()?.FindChild(muzzleName) : null;
            aimOrigin = muzzle ? muzzle.position : (Vector3?)null;
        }
    }
    public sealed partial class FireSnipeHeavy : BaseFireSnipe { }
    public sealed partial class FireSnipeLight : BaseFireSnipe { }
    public sealed partial class FireSnipeSuper : BaseFireSnipe { }
    public sealed partial class FireSnipeCryo : BaseFireSnipe { }
}
