// The host's Loader session: the worn visual rig, the tier's arm solver, the hook/yank/pylon visuals, the default skin.
using System.Linq;
using EntityStates.Loader;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

static partial class Host
{
    static partial void LoaderSession(CharacterBody body, int skin)
    {
        // r is the worn visual renderer. Its transform c is the frame for the probe points in the
        // E2 and E5 checks.
        var r = Find<SkinnedMeshRenderer>(body, "PilotFemaleMesh"); var motor = body.characterMotor; var c = r.transform;
        // t takes the skin's name from the prefab's skin list at the given index. The branches
        // below match its last token by suffix, such as "E3 ".
        string t = "loader " + Skins(BodyCatalog.FindBodyPrefab("LoaderBody"))[skin].name + " ";
        string F(float x) => x.ToString("F3");
        Transform N(string n) => Find<Transform>(body, n);
        // V looks a bone up in the renderer's bone list (the visual rig) and gives null if it is
        // absent. N searches the whole model by name for the native transform.
        Transform V(string n) => r.bones.FirstOrDefault(b => b.name == n);
        // Off is the distance between the visual and native left hands.
        float Off() => (V("mech.hand.l").position - N("mech.hand.l").position).magnitude;
        Say(t + "bones=" + r.bones.Length + " rig=" + r.bones[0].parent.name + " root=" + r.rootBone.name + " bounds " + r.localBounds);
        // The native head is moved 0.1 along local z for one frame. The visual head's travel is
        // then measured, and the move is undone right after.
        var head = V("head").position; N("head").localPosition += new Vector3(0, 0, .1f); Frames(1);
        Say(t + "native head raised 0.100, visual head moved " + F((V("head").position - head).magnitude));
        N("head").localPosition -= new Vector3(0, 0, .1f); Frames(1);
        if (t.EndsWith("E3 "))
        {
            // An upward velocity of 8, followed by five frames, puts the body in the air before
            // the first offset is read.
            motor.velocity = new Vector3(0, 8, 0); Frames(5);
            Say(t + "airborne grounded=" + motor.isGrounded + " hand offset from native=" + F(Off()));
            while (!motor.isGrounded) Frames(1);
            // The offset is sampled one frame after landing and again eleven frames later, twelve
            // frames after landing in all.
            Frames(1); string first = F(Off()); Frames(11);
            Say(t + "standing: hand offset from native after 1 frame=" + first + ", 12 frames=" + F(Off()));
            body.inputBank.moveVector = Vector3.forward; Frames(30);
            Say(t + "running: Body.Run=" + r.GetComponentInParent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("Body.Run") + " hand offset from native=" + F(Off()));
            // Clearing the move input and stepping 20 frames stops the run before the checks that
            // follow.
            body.inputBank.moveVector = Vector3.zero; Frames(20);
        }
        if (t.EndsWith("E2 "))
        {
            // neck and axis define a segment in the renderer's space. Zone projects a point offset
            // from a hand onto it, clamps the parameter to 0 to 1, and returns the distance to
            // that nearest point. A projection of 1.5, for example, clamps to 1 and measures to
            // the far end.
            Vector3 neck = c.TransformPoint(new Vector3(0, .1f, 1.75f)), axis = c.TransformPoint(new Vector3(0, -.035f, 2.4f)) - neck;
            float Zone(Transform h) { var p = h.TransformPoint(new Vector3(-.08f, -.025f, -.16f)); return (p - (neck + axis * Mathf.Clamp01(Vector3.Dot(p - neck, axis) / axis.sqrMagnitude))).magnitude; }
            // The native upper arm is turned −165° about up for one frame. Then the native and
            // visual paws are compared against the 0.68 zone.
            N("mech.upper_arm.l").localRotation = Quaternion.AngleAxis(-165, Vector3.up); Frames(1);
            Say(t + "left arm raised: paw from head axis native=" + F(Zone(N("mech.hand.l"))) + " visual=" + F(Zone(V("mech.hand.l"))) + " (zone 0.68)");
            N("mech.upper_arm.l").localRotation = Quaternion.identity; Frames(1);
        }
        if (t.EndsWith("E5 "))
        {
            // Ball is the distance from a point offset on a hand end to a chest-centre point in
            // the renderer's space. It is reported against the 0.845 sphere.
            float Ball(Transform e) => (e.TransformPoint(new Vector3(.07f, -.086f, .216f)) - c.TransformPoint(new Vector3(0, .065f, 1.33f))).magnitude;
            Say(t + "paw from chest centre native=" + F(Ball(N("mech.hand.end.l"))) + " visual=" + F(Ball(V("mech.hand.end.l"))) + " (sphere 0.845)");
        }
        var hook = EntityStateMachine.FindByCustomName(body.gameObject, "Hook");
        void Fire(EntityStateMachine m, FireHook s)
        {
            // The projectile is read three frames after the state is entered. The visual is the
            // first MeshFilter whose name starts with "Eclipse", and Unity's bool conversion of v
            // gives "none" when there is no such filter.
            m.SetNextState(s); Frames(3); var p = s.fired; var v = p.GetComponentsInChildren<MeshFilter>().FirstOrDefault(f => f.name.StartsWith("Eclipse"));
            var line = p.GetComponentsInChildren<LineRenderer>().FirstOrDefault(l => l.name == "EclipseLoaderOwnedTether");
            // The native set is every renderer on the projectile not named "Eclipse…" plus every
            // renderer under its ghost. "hidden" is true only if all of them have
            // forceRenderingOff.
            var native = p.GetComponentsInChildren<Renderer>().Where(x => !x.name.StartsWith("Eclipse")).Concat(p.GetComponent<ProjectileController>().ghost.GetComponentsInChildren<Renderer>());
            // The tether part reads the texel at (8,8) and checks whether the line's second point
            // equals the visual left hand's position exactly.
            Say(t + p.name.Replace("(Clone)", "") + " visual=" + (v ? v.name + " mesh=" + v.sharedMesh.name : "none") + " native hidden=" + native.All(x => x.forceRenderingOff)
                + (line ? " tether=" + line.sharedMaterial.name + " tint " + ((Texture2D)line.sharedMaterial.mainTexture).GetPixel(8, 8) + " to left hand=" + (line.GetPosition(1) == V("mech.hand.l").position) : ""));
            // Each projectile gets 65 frames before it is destroyed.
            Frames(65); Object.Destroy(p);
        }
        // FireHook and FireYankHook run on the "Hook" machine, and ThrowPylon runs on the "Pylon"
        // machine.
        Fire(hook, new FireHook()); Fire(hook, new FireYankHook()); Fire(EntityStateMachine.FindByCustomName(body.gameObject, "Pylon"), new ThrowPylon());
        Game.SetSkin(body, 0); Frames(2); t = "loader default ";
        // With the default skin on, the rig is native when the first bone's parent is
        // LoaderArmature, and the bounds count as restored when they equal the mesh's own bounds.
        Say(t + "bones native=" + (r.bones[0].parent.name == "LoaderArmature") + " root=" + r.rootBone.name + " bounds restored=" + (r.localBounds == r.sharedMesh.bounds));
        // One more hook is fired with the default skin, and t now reads "loader default ".
        Fire(hook, new FireHook());
    }
}
