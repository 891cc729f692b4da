// The host's Acrid session for every advanced Croco skin: skeleton, poses, gait and cues, air blend, leap, default skin, fallback.
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

static partial class Host
{
    /// <summary>A skin's own checks (example/CrocoExtras.cs), run worn and standing, before the default skin.</summary>
    static partial void CrocoExtras(CharacterBody body, SkinDef skin);

    /// <summary>
    /// This drives the worn skin through standing, moving, air, leap, the default skin and an
    /// unbindable animator. Each Frames call advances the game, and each Say line records one
    /// result.
    /// </summary>
    static partial void CrocoSession(CharacterBody body, int skin)
    {
        var def = Skins(BodyCatalog.FindBodyPrefab("CrocoBody"))[skin]; string t = "acrid " + def.name + " ";
        var r = Find<SkinnedMeshRenderer>(body, "CrocoMesh"); var motor = body.characterMotor; var model = body.modelLocator.modelTransform;
        // First throws when no AdvancedSkinModel is on the model, which ends the session.
        var animator = model.GetComponent<Animator>(); var worn = model.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "AdvancedSkinModel");
        string F(float x) => x.ToString("F2");
        // Field reads a non-public instance field by name, and a null object gives null.
        object Field(object o, string n) => o?.GetType().GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        double Phase() => (double)Field(Field(worn, "timing"), "phase");
        (Vector3 P, Quaternion Q)[] Snap() => r.bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
        // This takes the largest per-bone difference. It counts degrees of rotation plus position
        // distance times 100, so 0.01 units weighs as much as one degree.
        float Diff((Vector3 P, Quaternion Q)[] a, (Vector3 P, Quaternion Q)[] b) => a.Zip(b, (x, y) => Quaternion.Angle(x.Q, y.Q) + (x.P - y.P).magnitude * 100).Max();
        // This is the first layer-0 state name that the animator reports as current.
        string State() => animator.layerStates[0].Keys.First(s => animator.GetCurrentAnimatorStateInfo(0).IsName(s));
        Say(t + "worn mesh=" + r.sharedMesh.name + " material=" + r.sharedMaterial.name + " bones=" + r.bones.Length + " root=" + r.rootBone.name + " under=" + r.rootBone.parent.name
            + " skeleton=" + string.Join(",", r.bones.Take(4).Select(b => b.name)) + " icon=" + def.icon.name);
        var display = UnityEngine.Object.Instantiate(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CrocoBody")).displayPrefab);
        // The display copy gets the skin applied, then two frames pass before its renderer is
        // read.
        display.GetComponentInChildren<ModelSkinController>().ApplySkin(skin); Frames(2);
        var dr = display.GetComponentsInChildren<SkinnedMeshRenderer>().First(x => x.name == "CrocoMesh");
        Say(t + "display mesh=" + dr.sharedMesh.name + " root=" + dr.rootBone.name);
        UnityEngine.Object.Destroy(display);
        // After 30 settling frames, this snapshot is the reference for every later pose
        // difference.
        Frames(30); var idle = Snap(); Say(t + "standing state=" + State());
        void Move(string what, float speed, bool sprint)
        {
            // Twenty frames let the movement settle, then the sound log is cleared so only the
            // measured span is counted.
            body.isSprinting = sprint; body.inputBank.moveVector = Vector3.forward * speed; Frames(20); Util.playedSounds.Clear();
            double advanced = 0, p = Phase();
            // (Δ+1)%1 counts a wrap as forward progress. For example, going from .95 to .05 adds
            // .1. The sum over 60 frames is reported as one second.
            for (int i = 0; i < 60; i++) { Frames(1); advanced += (Phase() - p + 1) % 1; p = Phase(); }
            // Only sounds tagged with "@" and this model's name count.
            var sounds = Util.playedSounds.Where(s => s.EndsWith("@" + model.name)).ToList();
            Say(t + what + " state=" + State() + " speed=" + F(motor.velocity.magnitude) + " pose off idle " + F(Diff(idle, Snap())) + " phase +" + F((float)advanced)
                + " in 1 s, contact sounds=" + sounds.Count + " [" + string.Join(",", sounds.Select(s => s.Split('@')[0]).Distinct()) + "]");
        }
        Move("walking", .5f, false); Move("running", 1, false); Move("sprinting", 1, true);
        body.isSprinting = false; body.inputBank.moveVector = Vector3.zero; Frames(30);
        // Jump is held for a single frame and then released.
        body.inputBank.jump.PushState(true); Frames(1); body.inputBank.jump.PushState(false);
        // This allows up to five frames for the body to leave the ground.
        for (int i = 0; i < 5 && motor.isGrounded; i++) Frames(1);
        int frames = 1; var first = Diff(idle, Snap());
        // This counts frames until the air blend's fade reaches 1, capped at 60. frames/60 is then
        // reported in seconds.
        while ((float)Field(worn, "fade") < 1 && frames < 60) { Frames(1); frames++; }
        Say(t + "airborne state=" + State() + " air blend " + F(frames / 60f) + " s, pose off idle after 1 frame " + F(first) + ", blended " + F(Diff(idle, Snap())));
        while (!motor.isGrounded) Frames(1);
        Frames(20); Say(t + "landed state=" + State());
        var trail = Find<Renderer>(body, "CrocoLeapTrail"); EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(new EntityStates.Croco.Leap()); Frames(5);
        Say(t + "leaping state=" + State() + " grounded=" + motor.isGrounded + " CrocoLeapTrail enabled=" + trail.enabled);
        while (!motor.isGrounded) Frames(1);
        Frames(5); Say(t + "after leap CrocoLeapTrail enabled=" + trail.enabled);
        CrocoExtras(body, def);
        // Switching to skin index 0 checks that the default renderer setup comes back.
        Game.SetSkin(body, 0); Frames(2);
        Say(t + "default mesh=" + r.sharedMesh.name + " material=" + r.sharedMaterial.name + " bones=" + r.bones.Length + " root=" + r.rootBone.name);
        // An animator the motion source cannot bind to (no Body layer): the activation throws.
        var other = Game.Spawn("CrocoBody", skin, new Vector3(5, 0, 0)); other.modelLocator.modelTransform.GetComponent<Animator>().layerNames[0] = "Unbound";
        // Console output is captured for 10 frames so the fallback marker can be counted.
        var log = new System.IO.StringWriter(); var old = Console.Out; Console.SetOut(log); Frames(10); Console.SetOut(old);
        // Splitting on the marker gives one more piece than it has occurrences.
        var r2 = Find<SkinnedMeshRenderer>(other, "CrocoMesh"); int logged = log.ToString().Split("ADVANCED_SKIN_FALLBACK").Length - 1;
        Say(t + "unbindable animator: mesh=" + r2.sharedMesh.name + " material=" + r2.sharedMaterial.name + " root=" + r2.rootBone.name + " fallback logged " + logged + "x");
        UnityEngine.Object.Destroy(other.gameObject); Frames(1);
    }
}
