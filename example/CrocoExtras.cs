// The host's Good Boy and Bog Hopper facts: item displays on custom bones, feet kept on their floor, aim over planted feet.
using System;
using System.Linq;
using System.Reflection;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

static partial class Host
{
    static partial void CrocoExtras(CharacterBody body, SkinDef skin)
    {
        // Only skins whose names end in "GoodBoy" or "BogHopper" get these checks. dog is true for
        // the first kind, and every other skin returns at once.
        bool dog = skin.name.EndsWith("GoodBoy"); if (!dog && !skin.name.EndsWith("BogHopper")) return;
        string t = "acrid " + skin.name + " "; var model = body.modelLocator.modelTransform; var r = Find<SkinnedMeshRenderer>(body, "CrocoMesh");
        // C reads the non-public "constraint" field of the model's AdvancedSkinModel by reflection
        // on each call, so every call sees whatever the field holds at that moment.
        object C() => typeof(AdvancedSkinModel).GetField("constraint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(model.GetComponent<AdvancedSkinModel>());
        // Raised goes through dynamic, so it works with whichever constraint type the field holds,
        // as long as that type has a CorrectedFeet member.
        int Raised() => ((dynamic)C()).CorrectedFeet;
        Transform B(string n) => r.bones.First(b => b.name == n);
        // home is the parent the display gets straight from AddItemDisplay. One frame later, the
        // next line reports the grandparent the item has then.
        var item = model.GetComponent<CharacterModel>().AddItemDisplay("Head", "Bandana", Vector3.zero).transform; var home = item.parent; Frames(1);
        Say(t + "item display on native " + home.name + " follows custom " + item.parent.parent.name);
        // The worn skin index is saved so that it can be put back after the default skin (index 0)
        // has been checked.
        int index = (int)body.skinIndex; Game.SetSkin(body, 0); Frames(1);
        // After the worn skin is re-applied, 30 frames pass before the feet are found and sampled.
        Say(t + "default skin: item display back on native " + home.name + "=" + (item.parent == home)); Game.SetSkin(body, index); Frames(30);
        var feet = new[] { "ForeFootL", "ForeFootR", "HindFootL", "HindFootR" }.Select(B).ToArray();
        string Low() => feet.Min(f => f.position.y).ToString("F3");
        if (dog)
        {
            // This counts how many of 90 single-frame steps ended with at least one foot
            // corrected.
            int frames = 0; for (int k = 0; k < 90; k++) { Frames(1); if (Raised() > 0) frames++; }
            Say(t + "standing: sunk feet raised in " + frames + "/90 frames, lowest foot y=" + Low() + " (floor 0.060)");
            body.inputBank.jump.PushState(true); Frames(2); body.inputBank.jump.PushState(false);
            // The loop has no frame cap. It steps until the motor reports grounded, counting
            // airborne frames and adding up the corrected feet of each frame.
            int air = 0, raised = 0; while (!body.characterMotor.isGrounded) { Frames(1); air++; raised += Raised(); }
            Say(t + "airborne " + air + " frames: feet raised " + raised);
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(new EntityStates.GenericCharacterDeath()); Frames(60);
            Say(t + "dying: feet raised " + Raised() + ", lowest foot y=" + Low());
            return;
        }
        // q and before keep the spine rotation and foot positions from before aiming, so the
        // change can be measured. w holds one BoneWeight per vertex.
        var spine = B("Body"); var q = spine.rotation; var before = feet.Select(f => f.position).ToArray(); var m = r.sharedMesh; var w = m.boneWeights;
        // shell is the set of vertices whose first bone weight is on the spine bone or on the bone
        // named "Head".
        var shell = Enumerable.Range(0, w.Length).Where(i => r.bones[w[i].boneIndex0] == spine || r.bones[w[i].boneIndex0].name == "Head").ToArray();
        var animator = model.GetComponent<Animator>(); animator.SetFloat("aimPitchCycle", 1); animator.SetFloat("aimYawCycle", 1); Frames(2);
        // Unlike Raised, this cast needs the field to hold a GroundedAimConstraint.
        var g = (GroundedAimConstraint)C();
        // Each shell vertex is placed using only its first bone: that bone's localToWorldMatrix
        // times its bind pose maps the mesh-space vertex to world space. The lowest resulting y is
        // reported.
        Say(t + "aimed: body turned " + Quaternion.Angle(q, spine.rotation).ToString("F1") + " deg, feet moved " + feet.Select((f, k) => (f.position - before[k]).magnitude).Max().ToString("F3")
            + " (" + g.CorrectedFeet + " re-planted), shell lifted " + g.Lift.ToString("F3") + " to lowest y=" + shell.Min(i =>
            (r.bones[w[i].boneIndex0].localToWorldMatrix * m.bindposes[w[i].boneIndex0]).MultiplyPoint3x4(m.vertices[i]).y).ToString("F2") + " (floor 0)");
    }
}
