// Stand-in for the game (Risk of Rain 2): Acrid's stock content (CrocoBody, mdlCroco on 94 bones, inline default skin,
// display, animator layers, child locator, a leap-trail effect on a native bone) and its states (EntityStates.Croco).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public static partial class Game
    {
        /// <summary>Acrid: mdlCroco with CrocoMesh on 94 bones of a z-up armature (forward -y) and CrocoSpineMesh, the Body
        /// (CrocoMain) and Weapon machines, the Body/Gesture/Aim animator layers, and CrocoLeapTrail hung on the chest bone.</summary>
        static partial void AddCroco()
        {
            var body = Body("CrocoBody", "mdlCroco", out var model);
            foreach (var (m, t) in new[] { ("Body", typeof(EntityStates.Croco.CrocoMain)), ("Weapon", typeof(EntityStates.Idle)) })
            { var esm = body.AddComponent<EntityStateMachine>(); esm.customName = m; esm.initialStateType = esm.mainStateType = t; }
            var animator = model.GetComponent<Animator>();
            animator.AddLayer("Body", new Dictionary<string, float> { ["Idle"] = 1.5f, ["Run"] = .8f, ["Sprint"] = .6f, ["Jump"] = .5f, ["AscendDescend"] = 1, ["Leap"] = .8f, ["Death"] = 2 }, "Idle");
            animator.AddLayer("Gesture, Override", new Dictionary<string, float> { ["Empty"] = 1, ["Slash1"] = .5f, ["Slash2"] = .5f, ["Slash3"] = .7f, ["Bite"] = .6f }, "Empty");
            foreach (var l in new[] { "AimPitch", "AimYaw" }) animator.AddLayer(l, new Dictionary<string, float> { [l] = 1 }, l);
            var armature = new GameObject("CrocoArmature").transform; armature.SetParent(model.transform, false);
            armature.localRotation = Quaternion.Euler(-90, 0, 0);
            var names = new List<string>(); var parents = new List<int>(); var offsets = new List<Vector3>();
            void Add(string n, int p, float x, float y, float z) { names.Add(n); parents.Add(p); offsets.Add(new Vector3(x, y, z)); }
            Add("ROOT", -1, 0, 0, 0); Add("base", 0, 0, 0, 1.2f); Add("pelvis", 1, 0, .3f, 0); Add("stomach", 1, 0, -.3f, .05f);
            Add("chest", 3, 0, -.4f, .1f); Add("neck", 4, 0, -.3f, .2f); Add("head", 5, 0, -.25f, .15f); Add("jaw", 6, 0, -.2f, -.1f);
            foreach (var (s, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                int a = names.Count;
                Add("upper_arm." + s, 4, .35f * x, 0, -.1f); Add("lower_arm." + s, a, 0, 0, -.45f); Add("hand." + s, a + 1, 0, -.05f, -.45f);
                Add("thigh." + s, 2, .3f * x, 0, -.1f); Add("calf." + s, a + 3, 0, .1f, -.5f); Add("foot." + s, a + 4, 0, -.05f, -.5f); Add("toe." + s, a + 5, 0, -.15f, -.05f);
            }
            for (int i = 1; i <= 4; i++) Add("tail." + i, i == 1 ? 2 : names.Count - 1, 0, .35f, 0);
            for (int i = names.Count; i < 94; i++) Add("cb" + i, i % 2 == 0 ? 4 : 2, 0, 0, 0);
            var bones = Bones(armature, names.ToArray(), parents.ToArray(), offsets.ToArray());
            Upright(Skinned(model.transform, "CrocoMesh", bones, bones[1]));
            Upright(Skinned(model.transform, "CrocoSpineMesh", new[] { bones[3], bones[4] }, bones[3]));
            model.GetComponent<ChildLocator>().transformPairs = new[] { ("Base", "base"), ("Chest", "chest"), ("Stomach", "stomach"), ("Pelvis", "pelvis"),
                ("Head", "head"), ("MouthMuzzle", "jaw"), ("HandL", "hand.l"), ("HandR", "hand.r"), ("FootL", "foot.l"), ("FootR", "foot.r"), ("Tail", "tail.2") }
                .Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = bones[names.IndexOf(p.Item2)] }).ToArray();
            DefaultSkin(model, "skinCrocoDefault", false);
            // An effect the game hangs on a native bone: not in the skin, not at a known renderer path.
            Part(bones[4], "CrocoLeapTrail", false);
            Survivor(body, model, "CrocoDisplay");
        }
    }

    public sealed partial class CharacterBody
    {
        public bool isSprinting;
    }
}

namespace EntityStates.Croco
{
    /// <summary>Acrid's main state: walks (faster sprinting), jumps on the jump button, and feeds the animator forwardSpeed,
    /// rightSpeed (1 = move speed) and isSprinting, keeping the Body layer in Idle, Run, Sprint, Jump or AscendDescend.</summary>
    public partial class CrocoMain : GenericCharacterMain
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!body || !body.characterMotor || !body.inputBank) return;
            var motor = body.characterMotor;
            if (body.isSprinting) motor.velocity = new Vector3(motor.velocity.x * 1.45f, motor.velocity.y, motor.velocity.z * 1.45f);
            if (body.inputBank.jump.justPressed && motor.isGrounded) motor.velocity.y = 12;
        }
        protected override string BodyState(Animator animator, Vector3 v)
        {
            var t = body.transform;
            animator.SetFloat("forwardSpeed", Vector3.Dot(v, t.forward) / body.moveSpeed); animator.SetFloat("rightSpeed", Vector3.Dot(v, t.right) / body.moveSpeed);
            animator.SetBool("isSprinting", body.isSprinting);
            return !body.characterMotor.isGrounded ? v.y > 0 ? "Jump" : "AscendDescend" : body.isSprinting && base.BodyState(animator, v) == "Run" ? "Sprint" : base.BodyState(animator, v);
        }
    }

    /// <summary>A leap along the aim: the body is thrown forward and up, the Body layer plays Leap, and the state returns to
    /// main once the body lands.</summary>
    public partial class BaseLeap : EntityState
    {
        public override void OnEnter()
        {
            var body = outer.GetComponent<RoR2.CharacterBody>(); var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0; body.characterMotor.velocity = aim.normalized * 20 + Vector3.up * 12;
            var animator = body.modelLocator.modelTransform.GetComponent<Animator>(); animator.Play("Leap", animator.GetLayerIndex("Body"));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge > .1f && outer.GetComponent<RoR2.CharacterBody>().characterMotor.isGrounded) outer.SetNextStateToMain();
        }
    }
    public partial class Leap : BaseLeap { }
}
