/*
 * Replaces the Loader's skinned body skeleton and its fist, hook and pylon projectiles with
 * authored meshes whenever a skin registered in LoaderCollection is worn. LoaderVisualRig checks
 * the body renderer's mesh every LateUpdate. When that mesh maps to a LoaderDefinition, it builds
 * a parallel bone hierarchy from the definition's rig and points the renderer at it. Each frame it
 * copies the native bones' motion into that hierarchy as offsets from a reference pose, then runs
 * per-tier helpers such as LoaderGorillaGait. LoaderProjectileVisual runs later in the frame: it
 * checks that the owner's rig is active with the same definition, hides the projectile's own
 * renderers, and shows a matching mesh plus a generated tether drawn to the rig's left hand. Both
 * undo their renderer changes on failure or disable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using EntityStates;
using EntityStates.Loader;
using RoR2.Skills;
using UnityEngine.AddressableAssets;
using System;
using BepInEx;
namespace Eclipse.LoaderSkins
{
    /// <summary>
    /// Drives both hands of the tier 3 rig. While the body is grounded and idle with no input, each
    /// hand blends toward a stepping pattern around its bind-pose rest position. Otherwise each
    /// hand follows the native hand bone through a two-bone solve. Bone indices, rest poses, state
    /// machines and layer indices are all looked up once in the constructor.
    /// </summary>
    internal sealed class LoaderGorillaGait
    {
        /// <summary>
        /// Custom names of the state machines read by GroundedGate. Index 0 must be in a
        /// GenericCharacterMain state, and indexes 1 to 3 must be exactly Idle.
        /// </summary>
        static readonly string[] MachineNames = { "Body", "Weapon", "Hook", "Pylon" };
        /// <summary>
        /// Indexed in step with the layers array. Index 0 gets the Body state rule in AllowedState,
        /// and every other layer must sit in its empty state.
        /// </summary>
        static readonly string[] LayerNames = { "Body", "Grapple", "Gesture, Additive", "Gesture, Override", "FullBody, Override", "Flinch", "Impact" };
        /// <summary>
        /// Renderer transform in whose local frame the rest hands and the step offsets are
        /// expressed.
        /// </summary>
        readonly Transform space;
        readonly Transform[] bones;
        /// <summary>
        /// Native bones, indexed like the rig; their hand positions serve as targets when the gait
        /// is not blended in.
        /// </summary>
        readonly Transform[] native;
        readonly LoaderRig rig;
        readonly CharacterBody body;
        readonly Animator animator;
        /// <summary>
        /// Rig bone indices per side: slot 0 holds the ".l" bone and slot 1 the ".r" bone.
        /// </summary>
        readonly int[] upper = new int[2], lower = new int[2], hand = new int[2];
        readonly Vector3[] restHand = new Vector3[2];
        readonly Quaternion[] restHandRotation = new Quaternion[2];
        readonly EntityStateMachine[] machines = new EntityStateMachine[4];
        readonly int[] layers = new int[7];
        /// <summary>
        /// Blend from native hand placement (0) to gait targets (1). It rises at 6 per second, so
        /// about a sixth of a second to full, and drops to 0 at once when ineligible.
        /// </summary>
        float weight;
        public LoaderGorillaGait(Transform model, Transform rendererSpace, Transform[] visual,
                                 Transform[] source, LoaderRig definition)
        { space = rendererSpace; bones = visual; native = source; rig = definition;
            // Null when no CharacterBody sits above the model; Apply then holds the hands at rest.
            body = model.GetComponentInParent<CharacterBody>();
            animator = model.GetComponent<Animator>();
            for (int i = 0; i < 2; i++)
            {
                // Find throws if any of the six arm bones is missing. That exception escapes
                // Activate and sends the renderer to FailVisual.
                string side = i == 0 ? "l" : "r"; upper[i] = Find("mech.upper_arm." + side);
                lower[i] = Find("mech.lower_arm." + side); hand[i] = Find("mech.hand." + side);
                LoaderBone rest = rig.bones[hand[i]];
                // The bind pose is stored as 16 floats in row-major order: index m fills row m /
                // 4, column m % 4, so element 7 lands in row 1, column 3. Inverting the matrix
                // gives the bone's rest placement in mesh space, and its fourth column is the rest
                // position.
                Matrix4x4 bind = default; for (int m = 0; m < 16; m++) bind[m / 4, m % 4] = rest.bindpose[m];
                bind = bind.inverse;
                restHand[i] = bind.GetColumn(3); restHandRotation[i] = bind.rotation;
            }
            if (body)
                for (int i = 0; i < 4; i++)
                    machines[i] = EntityStateMachine.FindByCustomName(body.gameObject, MachineNames[i]);
            // A layer the animator lacks gets -1, which makes GroundedGate fail on every frame.
            for (int i = 0; i < layers.Length; i++)
                layers[i] = animator ? animator.GetLayerIndex(LayerNames[i]) : -1; }
        int Find(string name)
        { for (int i = 0; i < rig.bones.Length; i++) if (rig.bones[i].name == name) return i;
            throw new InvalidOperationException("Missing gorilla bone " + name); }
        /// <summary>
        /// The Body layer must be in Idle, IdleIn or Run. Every other layer must be in its Empty or
        /// BufferEmpty state.
        /// </summary>
        bool AllowedState(AnimatorStateInfo state, int layer)
        { if (layer == 0) return state.IsName("Body.Idle") || state.IsName("Body.IdleIn") || state.IsName("Body.Run");
            return state.IsName(LayerNames[layer] + ".Empty") || state.IsName(LayerNames[layer] + ".BufferEmpty"); }
        /// <summary>
        /// Returns true only when all of these hold: the body is alive, grounded, not flying, with
        /// an enabled motor; all four machines are in their main states with nothing pending; no
        /// jump, skill or equipment input is held or just pressed; and every tracked layer is out
        /// of transition in an allowed state.
        /// </summary>
        bool GroundedGate()
        { if (!body || !body.healthComponent || !body.healthComponent.alive ||
                !body.characterMotor || !body.characterMotor.isActiveAndEnabled ||
                !body.characterMotor.isGrounded || body.characterMotor.isFlying || !animator) return false;
            for (int i = 0; i < 4; i++)
                if (!machines[i] || !machines[i].IsInMainState() || machines[i].HasPendingState()) return false;
            if (!(machines[0].state is GenericCharacterMain)) return false;
            // The check compares exact types, so a subclass of Idle also fails the gate.
            for (int i = 1; i < 4; i++) if (machines[i].state.GetType() != typeof(Idle)) return false;
            // Input is read only where the body has effective authority and an input bank;
            // elsewhere the state and animator checks decide alone.
            if (body.hasEffectiveAuthority && body.inputBank)
            { var input = body.inputBank;
                if (input.jump.down || input.jump.justPressed || input.skill1.down || input.skill1.justPressed ||
                    input.skill2.down || input.skill2.justPressed || input.skill3.down || input.skill3.justPressed ||
                    input.skill4.down || input.skill4.justPressed || input.activateEquipment.down ||
                    input.activateEquipment.justPressed) return false; }
            for (int i = 0; i < layers.Length; i++)
                if (layers[i] < 0 || animator.IsInTransition(layers[i]) ||
                    !AllowedState(animator.GetCurrentAnimatorStateInfo(layers[i]), i)) return false;
            return true; }
        /// <summary>
        /// Called by LoaderVisualRig after the native pose has been copied onto the visual bones,
        /// so the solve starts from this frame's arm pose.
        /// </summary>
        public void Apply()
        { if (!body)
            {
                // With no body there is no motion data, so each hand is solved to its rest pose
                // without the planted stretch.
                for (int i = 0; i < 2; i++)
                    Solve(i, space.TransformPoint(restHand[i]), space.rotation * restHandRotation[i], false);
                return;
            }
            // A dead body keeps the arms exactly as copied from the native pose.
            if (!body.healthComponent || !body.healthComponent.alive) { weight = 0; return; }
            bool eligible = GroundedGate();
            weight = eligible ? Mathf.MoveTowards(weight, 1, Time.deltaTime * 6) : 0;
            // Speed is a 0 to 1 fraction of moveSpeed, with the divisor held to at least 1. Moving
            // at 5 with moveSpeed 10 gives 0.5; standing still shrinks the step offsets to
            // nothing.
            float speed = body.characterMotor ? Mathf.Clamp01(body.characterMotor.velocity.magnitude / Mathf.Max(1, body.moveSpeed)) : 0;
            // The Body layer's normalized time drives the step phase. It grows past 1 on looping
            // states, which Mathf.Repeat folds back.
            float cycle = eligible ? animator.GetCurrentAnimatorStateInfo(layers[0]).normalizedTime : 0;
            for (int i = 0; i < 2; i++)
            {
                Quaternion nativeRotation = bones[hand[i]].rotation;
                Vector3 nativeTarget = native[hand[i]].position;
                if (weight > 0)
                {
                    // The right hand runs half a cycle behind the left. For the first 60% of the
                    // cycle the offset slides from -0.14 to 0.14 with no lift; in the last 40% it
                    // returns on a sine arc. At step 0.8, swing is 0.5, forward is 0 and lift
                    // peaks at 0.12.
                    float step = Mathf.Repeat(cycle + i * .5f, 1), forward, lift;
                    if (step < .6f) { forward = Mathf.Lerp(-.14f, .14f, step / .6f); lift = 0; }
                    else { float swing = (step - .6f) / .4f; forward = Mathf.Lerp(.14f, -.14f, swing); lift = Mathf.Sin(swing * Mathf.PI) * .12f; }
                    // The offsets go on the rest hand's local y and z in renderer space, scaled by
                    // speed, and are then blended with the native target by weight.
                    Vector3 retarget = space.TransformPoint(restHand[i] + new Vector3(0, forward * speed, lift * speed));
                    Solve(i, Vector3.Lerp(nativeTarget, retarget, weight),
                          Quaternion.Slerp(nativeRotation, space.rotation * restHandRotation[i], weight), true);
                }
                else Solve(i, nativeTarget, nativeRotation);
            }
        }
        /// <summary>
        /// Two-bone solve for one arm. It turns the upper arm so the elbow lands on a
        /// law-of-cosines point bent toward a per-side pole, turns the forearm toward the reach
        /// point, then sets the hand rotation. It leaves the arm untouched if a segment or the
        /// target distance is under 0.001, or if the pole lies along the reach axis.
        /// </summary>
        void Solve(int side, Vector3 target, Quaternion orientation, bool planted = false)
        { Transform upperT = bones[upper[side]], lowerT = bones[lower[side]], handT = bones[hand[side]];
            Vector3 shoulder = upperT.position, upperVector = lowerT.position - shoulder,
                    lowerVector = handT.position - lowerT.position, toTarget = target - shoulder;
            float upperLength = upperVector.magnitude, lowerLength = lowerVector.magnitude, distance = toTarget.magnitude;
            if (upperLength < .001f || lowerLength < .001f || distance < .001f) return;
            // Keep the wrist on the locked native anchor even when the authored Gorilla arms
            // are slightly longer than the native humerus/forearm.
            if (planted && distance > upperLength + lowerLength - .0005f)
            {
                // Both segments stretch by one factor so their sum just passes the target, capped
                // at 1.18. With segments of 0.3 and 0.3 and a target 0.65 away, the scale is 0.651
                // / 0.6, about 1.085. The lengths are then re-read from the moved bones.
                float scale = Mathf.Min(1.18f, (distance + .001f) / (upperLength + lowerLength));
                lowerT.position = shoulder + upperVector * scale;
                handT.position = lowerT.position + lowerVector * scale;
                upperVector = lowerT.position - shoulder;
                lowerVector = handT.position - lowerT.position;
                upperLength = upperVector.magnitude;
                lowerLength = lowerVector.magnitude;
            }
            // Keeps the reach strictly between the difference and the sum of the segment lengths,
            // so the triangle below always exists.
            float reach = Mathf.Clamp(distance, Mathf.Abs(upperLength - lowerLength) + .0005f, upperLength + lowerLength - .0005f);
            Vector3 axis = toTarget / distance;
            // The pole is the renderer-space direction (∓0.5, 0.4, 0.1), mirrored in x between
            // sides, with its component along the reach axis removed.
            Vector3 pole = Vector3.ProjectOnPlane(space.TransformDirection(new Vector3(side == 0 ? -.5f : .5f, .4f, .1f)), axis).normalized;
            if (pole.sqrMagnitude < .5f) return;
            // Law of cosines: along is the distance from the shoulder to the elbow's foot on the
            // axis, and height is the elbow's offset from that foot. With both segments 0.3 and a
            // reach of 0.4, along is 0.2 and height is about 0.224.
            float along = (upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2 * reach);
            float height = Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
            Vector3 elbow = shoulder + axis * along + pole * height;
            upperT.rotation = Quaternion.FromToRotation(upperVector, elbow - shoulder) * upperT.rotation;
            // Positions are read again after the upper arm turns, so the forearm aims from where
            // the elbow now sits when it follows its parent. The aim point is the clamped reach
            // along the axis, not the raw target.
            lowerT.rotation = Quaternion.FromToRotation(handT.position - lowerT.position, shoulder + axis * reach - lowerT.position) * lowerT.rotation;
            handT.rotation = orientation; }
    }
    /// <summary>Renderer-local cosmetic mirror of Loader projectile skins.</summary>
    [DefaultExecutionOrder(32000)]
    public sealed class LoaderProjectileVisual : MonoBehaviour
    {
        /// <summary>
        /// kind selects the mesh: "LoaderPylon", "LoaderYankHook", or anything else for the hook.
        /// attempted stops further attach tries.
        /// </summary>
        ProjectileController projectile; string kind; bool configured, attempted;
        LoaderDefinition definition; LoaderVisualRig driver;
        GameObject visual; MeshRenderer meshRenderer; LineRenderer tether; UnityEngine.Material tetherMaterial;
        /// <summary>
        /// Each hidden renderer and its earlier forceRenderingOff value, kept at matching indexes
        /// so Cleanup can restore each one.
        /// </summary>
        readonly List<Renderer> hidden = new List<Renderer>(); readonly List<bool> priorHidden = new List<bool>();
        Renderer pylonSource; float retryUntil;
        /// <summary>
        /// Only the first call counts. It also opens a 3 second window, on the unscaled clock,
        /// during which LateUpdate keeps trying to attach.
        /// </summary>
        public void Configure(ProjectileController p, string k)
        { if (configured) return;
            projectile = p; kind = k; configured = true; retryUntil = Time.unscaledTime + 3; }
        /// <summary>
        /// Duplicates are ignored, so each renderer's original flag is recorded only once.
        /// </summary>
        void Hide(Renderer r)
        { if (!r || hidden.Contains(r)) return; hidden.Add(r); priorHidden.Add(r.forceRenderingOff); r.forceRenderingOff = true; }
        /// <summary>
        /// Returns a definition only when the owner is a LoaderBody whose current skin name is
        /// registered in LoaderCollection.BySkin. The checked conversion of the skin index throws
        /// on overflow instead of wrapping.
        /// </summary>
        LoaderDefinition OwnerDefinition()
        { if (!projectile || !projectile.owner) return null;
            CharacterBody owner = projectile.owner.GetComponent<CharacterBody>();
            if (!owner || owner.bodyIndex != BodyCatalog.FindBodyIndex("LoaderBody")) return null;
            SkinDef skin = SkinCatalog.GetBodySkinDef(owner.bodyIndex, checked((int)owner.skinIndex));
            return skin && LoaderCollection.BySkin.TryGetValue(skin.name, out LoaderDefinition result) ? result : null; }
        /// <summary>
        /// Attaches only when the owner's model has a LoaderVisualRig already active with the same
        /// definition, and the projectile has the needed source renderers. Any miss clears
        /// definition so LateUpdate tries again.
        /// </summary>
        void TryAttach()
        { definition = OwnerDefinition(); if (definition == null) return;
            CharacterBody owner = projectile.owner.GetComponent<CharacterBody>();
            driver = owner.modelLocator && owner.modelLocator.modelTransform ? owner.modelLocator.modelTransform.GetComponent<LoaderVisualRig>() : null;
            if (!driver || driver.Active != definition) { definition = null; return; }
            Renderer source = null; LineRenderer sourceTether = null;
            // The pylon kind takes the renderer named LoaderPylonMesh, every other kind takes
            // FistMesh, and the last match wins. The first LineRenderer found becomes the tether
            // source.
            foreach (Renderer r in projectile.GetComponentsInChildren<Renderer>(true))
            { if (kind == "LoaderPylon" && r.name == "LoaderPylonMesh") source = r; else if (kind != "LoaderPylon" && r.name == "FistMesh") source = r; if (r is LineRenderer line && !sourceTether) sourceTether = line; }
            if (!source) { definition = null; return; } if (kind != "LoaderPylon" && (!sourceTether || !sourceTether.sharedMaterial)) { definition = null; return; }
            visual = new GameObject("EclipseLoaderE" + definition.Tier + "_" + kind); visual.layer = source.gameObject.layer;
            // Pylon visuals ride on the source mesh's transform; the others ride on the projectile
            // root.
            visual.transform.SetParent(kind == "LoaderPylon" ? source.transform : projectile.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = kind == "LoaderPylon" ? definition.Pylon : kind == "LoaderYankHook" ? definition.Yank : definition.Hook;
            meshRenderer = visual.AddComponent<MeshRenderer>(); meshRenderer.sharedMaterial = definition.Material;
            meshRenderer.shadowCastingMode = source.shadowCastingMode; meshRenderer.receiveShadows = source.receiveShadows;
            Hide(source);
            // Pylons get no tether; LateUpdate only mirrors the source renderer's visibility onto
            // the replacement.
            if (kind == "LoaderPylon") { pylonSource = source; return; }
            foreach (LineRenderer line in projectile.GetComponentsInChildren<LineRenderer>(true)) Hide(line);
            if (projectile.ghost) foreach (Renderer r in projectile.ghost.GetComponentsInChildren<Renderer>(true)) if (r is LineRenderer || r is MeshRenderer || r is SkinnedMeshRenderer) Hide(r);
            if (sourceTether && sourceTether.sharedMaterial) {
                GameObject tetherObject = new GameObject("EclipseLoaderOwnedTether"); tetherObject.transform.SetParent(visual.transform, false);
                tether = tetherObject.AddComponent<LineRenderer>(); tetherMaterial = new UnityEngine.Material(sourceTether.sharedMaterial);
                tetherMaterial.name = "EclipseLoaderTetherE" + definition.Tier;
                // Base tether colour per tier, with a grey default for tiers not listed.
                Color dark = definition.Tier == 1 ? new Color(.08f, .07f, .06f) : definition.Tier == 5 ? new Color(.12f, .30f, .65f) :
                    definition.Tier == 6 ? new Color(.80f, .43f, .12f) : definition.Tier == 7 ? new Color(.07f, .20f, .68f) :
                    definition.Tier == 8 ? new Color(.78f, .32f, .07f) : new Color(.23f, .25f, .27f);
                Texture2D texture = new Texture2D(64, 16, TextureFormat.RGBA32, false, false) {
                    wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
                };
                // Fills a 64 by 16 strip. Tier 7 gets light dashes, six pixels on and six off,
                // along the top and bottom two rows. Tiers other than 1, 6 and 7 get diagonal
                // bands 25% brighter where (x + 2y) mod 16 is under 3: x 0 to 2 on row 0, and x
                // 14, 15 and 0 on row 1. Tiers 1 and 6 stay plain.
                for (int y = 0; y < 16; y++) for (int x = 0; x < 64; x++) {
                    Color stripe = dark;
                    if (definition.Tier == 7 && (y < 2 || y > 13) && x % 12 < 6)
                        stripe = new Color(.86f, .85f, .72f);
                    else if (definition.Tier != 6 && definition.Tier != 1 && definition.Tier != 7 && (x + y * 2) % 16 < 3)
                        stripe *= 1.25f;
                    texture.SetPixel(x, y, stripe); }
                // The material's white tint leaves the colour to the texture, and Tile mode
                // repeats the texture along the line.
                texture.Apply(); tetherMaterial.mainTexture = texture; tetherMaterial.color = Color.white;
                tether.sharedMaterial = tetherMaterial; tether.useWorldSpace = true; tether.positionCount = 2;
                tether.startColor = tether.endColor = Color.white; tether.widthMultiplier = definition.Tier == 6 ? .065f : definition.Tier == 7 ? .055f : definition.Tier == 1 ? .035f : .022f; tether.alignment = LineAlignment.View;
                tether.textureMode = LineTextureMode.Tile; tether.numCapVertices = 1; tether.numCornerVertices = 1; tether.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
        /// <summary>
        /// The execution order values make this run after LoaderVisualRig's LateUpdate, so the hand
        /// socket already has this frame's pose.
        /// </summary>
        void LateUpdate()
        { if (!configured || !projectile) return;
            // Attach attempts repeat every frame until one succeeds, one throws (which cleans up
            // and logs), or the retry window has passed.
            if (definition == null && !attempted) { try { TryAttach(); } catch (Exception ex) { Cleanup(); attempted = true; Debug.LogError("ECLIPSE_LOADER_PROJECTILE_VISUAL_FAILED " + ex); } if (Time.unscaledTime > retryUntil) attempted = true; }
            // If the owner's skin or the rig's active definition changes, the replacement is
            // removed. No new attach is tried until the component is disabled and enabled again.
            if (definition == null) return; if (OwnerDefinition() != definition || !driver || driver.Active != definition) { Cleanup(); attempted = true; return; }
            if (pylonSource) { meshRenderer.enabled = pylonSource.enabled && pylonSource.gameObject.activeInHierarchy; return; }
            // Ghost renderers are hidden again each frame because they can appear after attaching;
            // Hide skips ones it already holds.
            if (projectile.ghost) foreach (Renderer r in projectile.ghost.GetComponentsInChildren<Renderer>(true)) if (r is LineRenderer || r is MeshRenderer || r is SkinnedMeshRenderer) Hide(r);
            // The tether runs from a point on the visual's local z axis, at a tier-specific
            // negative offset, to the rig's left hand. It is switched off when that socket is
            // absent.
            if (tether) { Transform hand = driver.Socket("mech.hand.l"); if (hand) { float local = definition.Tier == 7 ? -.38f : definition.Tier == 8 ? -.22f : definition.Tier == 1 ? -.29f : definition.Tier == 6 ? -.16f : -.25f; tether.SetPosition(0, visual.transform.TransformPoint(new Vector3(0, 0, local))); tether.SetPosition(1, hand.position); }
                else tether.enabled = false; } }
        /// <summary>
        /// Restores each hidden renderer's earlier flag, destroys the replacement with its tether
        /// child, and destroys the copied material and its generated texture.
        /// </summary>
        void Cleanup()
        { for (int i = 0; i < hidden.Count; i++) if (hidden[i]) hidden[i].forceRenderingOff = priorHidden[i];
            hidden.Clear(); priorHidden.Clear(); definition = null; driver = null; pylonSource = null;
            if (visual) Destroy(visual); visual = null; tether = null; meshRenderer = null;
            if (tetherMaterial) { Texture texture = tetherMaterial.mainTexture; Destroy(tetherMaterial); if (texture) Destroy(texture); }
            tetherMaterial = null; }
        /// <summary>
        /// Disabling resets attempted and opens a new 3 second window, so a re-enabled projectile
        /// attaches again.
        /// </summary>
        void OnDisable() { Cleanup(); attempted = false; retryUntil = Time.unscaledTime + 3; } void OnDestroy() { Cleanup(); }
    }
    /// <summary>
    /// Positions and scales hold x, y, z; rotations hold x, y, z, w; bindpose holds 16 row-major
    /// values. parent indexes the same bones array, negative for a root, and must point to an
    /// earlier entry because Activate creates bones in order. The native fields are the matching
    /// native bone's reference pose.
    /// </summary>
    [Serializable] public sealed class LoaderBone
    {
        public string name; public int parent;
        public float[] position, rotation, scale, nativePosition, nativeRotation, nativeScale, bindpose;
    }
    [Serializable] public sealed class LoaderRig
    {
        /// <summary>
        /// bones must match the native renderer's bone array slot for slot, in count and name, or
        /// Activate rejects the rig.
        /// </summary>
        public int schema, tier; public string skinId; public LoaderBone[] bones;
    }
    public sealed class LoaderDefinition
    {
        /// <summary>
        /// Body's bounds size the renderer bounds; Hook, Yank and Pylon replace the matching
        /// projectile meshes and share Material.
        /// </summary>
        public int Tier; public string Name; public Mesh Body, Hook, Yank, Pylon; public UnityEngine.Material Material;
        public LoaderRig Rig; public SkinDefMarker Marker;
    }
    public sealed class SkinDefMarker { public SkinDef Skin; }

    /// <summary>
    /// The order value 31900 places this LateUpdate before LoaderProjectileVisual's at 32000.
    /// </summary>
    [DefaultExecutionOrder(31900)]
    public sealed class LoaderVisualRig : MonoBehaviour
    {
        /// <summary>
        /// Together with the next four fields, this is the renderer snapshot that Configure takes
        /// once and Restore writes back.
        /// </summary>
        [SerializeField] SkinnedMeshRenderer target;
        [SerializeField] Transform[] nativeBones;
        [SerializeField] Transform nativeRoot;
        [SerializeField] Bounds nativeBounds;
        [SerializeField] bool nativeOffscreen;
        LoaderGorillaGait gorilla;
        LoaderBearClearance bear;
        LoaderBowlingClearance bowling;
        Transform[] visual;
        GameObject container;
        LoaderDefinition active;
        /// <summary>
        /// Mesh whose activation last failed. While the renderer still shows it, LateUpdate skips
        /// it instead of retrying.
        /// </summary>
        Mesh failed;
        bool suppressedAfterFailure;
        bool previousForceOff;
        public LoaderDefinition Active { get { return active; } }
        /// <summary>
        /// Linear search by name over the active rig; returns null when no rig is active.
        /// </summary>
        public Transform Socket(string name)
        { if (active == null || visual == null) return null;
            for (int i = 0; i < visual.Length; i++) if (active.Rig.bones[i].name == name) return visual[i];
            return null; }
        /// <summary>
        /// The snapshot is taken only on the first call. The bone array is cloned because Activate
        /// later assigns a different array to the renderer.
        /// </summary>
        public void Configure(SkinnedMeshRenderer renderer)
        { if (nativeBones != null && nativeBones.Length != 0) return;
            target = renderer; nativeBones = (Transform[])renderer.bones.Clone();
            nativeRoot = renderer.rootBone; nativeBounds = renderer.localBounds; nativeOffscreen = renderer.updateWhenOffscreen; }
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }
        /// <summary>
        /// Checks first that the native snapshot matches the rig slot for slot, since LateUpdate
        /// pairs nativeBones[i] with bones[i]. It then builds one transform per rig bone under a
        /// container on the renderer, creates the tier helpers, and swaps the renderer's bones,
        /// root and bounds.
        /// </summary>
        void Activate(LoaderDefinition d)
        {
            if (nativeBones == null || nativeBones.Length != d.Rig.bones.Length)
                throw new InvalidOperationException("Loader native snapshot length mismatch");
            for (int i = 0; i < nativeBones.Length; i++)
                if (!nativeBones[i] || nativeBones[i].name != d.Rig.bones[i].name)
                    throw new InvalidOperationException("Loader native bone slot mismatch: " + i);
            container = new GameObject("EclipseLoaderVisualRig_E" + d.Tier);
            container.transform.SetParent(target.transform, false);
            visual = new Transform[d.Rig.bones.Length];
            for (int i = 0; i < visual.Length; i++)
            {
                LoaderBone b = d.Rig.bones[i]; visual[i] = new GameObject(b.name).transform;
                visual[i].SetParent(b.parent < 0 ? container.transform : visual[b.parent], false);
                visual[i].localPosition = V(b.position); visual[i].localRotation = Q(b.rotation); visual[i].localScale = V(b.scale);
            }
            active = d;
            if (d.Tier == 2) bear = new LoaderBearClearance(transform, target.transform, visual, d.Rig);
            if (d.Tier == 5) bowling = new LoaderBowlingClearance(transform, target.transform, visual, d.Rig);
            if (d.Tier == 3) gorilla = new LoaderGorillaGait(transform, target.transform, visual, nativeBones, d.Rig);
            target.bones = visual; target.rootBone = visual[0];
            // Bounds are the authored body bounds grown by 3 on each axis, and offscreen updating
            // is forced on.
            target.localBounds = new Bounds(d.Body.bounds.center, d.Body.bounds.size + Vector3.one * 3f);
            target.updateWhenOffscreen = true;
        }
        void Restore()
        { if (target && nativeBones != null) { target.bones = nativeBones; target.rootBone = nativeRoot;
                target.localBounds = nativeBounds; target.updateWhenOffscreen = nativeOffscreen; }
            gorilla = null; bear = null; bowling = null; active = null; visual = null;
            if (container) { Destroy(container); container = null; } }
        /// <summary>
        /// Records the failing mesh so it is not retried, puts the native skeleton back, and hides
        /// the renderer.
        /// </summary>
        void FailVisual(Exception ex)
        { failed = target ? target.sharedMesh : null; Restore();
            if (target)
            {
                // Only the first suppression records the flag, so a repeated failure cannot store
                // the forced-off value as the original.
                if (!suppressedAfterFailure) previousForceOff = target.forceRenderingOff;
                target.forceRenderingOff = true; suppressedAfterFailure = true;
            }
            try {
                ModelSkinController skins = GetComponent<ModelSkinController>();
                if (!skins) throw new InvalidOperationException("Missing native fallback controller");
                // Falls back to skin 0. If the controller is missing or ApplySkin throws, the
                // renderer stays hidden and the error is logged.
                skins.ApplySkin(0);
            } catch (Exception fallbackEx) {
                if (target) { target.forceRenderingOff = true; suppressedAfterFailure = true; }
                Debug.LogError("ECLIPSE_LOADER_FALLBACK_HIDDEN " + fallbackEx);
            }
            Debug.LogError("ECLIPSE_LOADER_RIG_FAILED " + ex); }
        void LateUpdate()
        {
            if (!target || nativeBones == null) return;
            // Once the mesh differs from the failed one, the renderer's earlier flag comes back.
            if (suppressedAfterFailure && target.sharedMesh != failed)
            {
                target.forceRenderingOff = previousForceOff;
                suppressedAfterFailure = false;
            }
            // A mesh not in LoaderCollection.ByMesh returns the renderer to the native skeleton
            // and forgets any failure.
            if (!LoaderCollection.ByMesh.TryGetValue(target.sharedMesh, out LoaderDefinition d)) { if (active != null) Restore(); failed = null; return; }
            if (target.sharedMesh == failed) return;
            // A new definition rebuilds the rig. Any exception from Activate, including one from a
            // helper's constructor, goes to FailVisual.
            if (active != d) { Restore(); try { Activate(d); } catch (Exception ex) { FailVisual(ex); return; } }
            for (int i = 0; i < visual.Length; i++)
            {
                LoaderBone b = d.Rig.bones[i]; Transform n = nativeBones[i];
                if (!n) { FailVisual(new InvalidOperationException("Native Loader bone destroyed")); return; }
                Vector3 p = n.localPosition, s = n.localScale; Quaternion r = n.localRotation;
                // The root's native world pose is re-expressed relative to the renderer transform,
                // which is the visual root's frame because the container sits at identity under
                // it. Scale divides per axis: a native lossy scale of 2 under a renderer at 1
                // gives 2.
                if (b.parent < 0)
                {
                    p = target.transform.InverseTransformPoint(n.position);
                    r = Quaternion.Inverse(target.transform.rotation) * n.rotation;
                    Vector3 rootScale = n.lossyScale, parentScale = target.transform.lossyScale;
                    s = new Vector3(rootScale.x / parentScale.x, rootScale.y / parentScale.y, rootScale.z / parentScale.z);
                }
                // Each visual bone adds the native bone's change from its reference pose to the
                // authored pose. A native bone at (0, 0.1, 0) with reference (0, 0.05, 0) moves an
                // authored (0, 0.2, 0) to (0, 0.25, 0). Rotation and scale follow the same
                // pattern, applied as a relative rotation and a per-axis ratio.
                visual[i].localPosition = V(b.position) + p - V(b.nativePosition);
                visual[i].localRotation = Q(b.rotation) * Quaternion.Inverse(Q(b.nativeRotation)) * r;
                Vector3 ns = V(b.nativeScale); Vector3 rs = V(b.scale);
                Vector3 localScale = new Vector3(rs.x * s.x / ns.x, rs.y * s.y / ns.y, rs.z * s.z / ns.z);
                // On tiers 2 and 3, mech hand, finger and thumb bones keep their authored scale
                // regardless of the native scale.
                if ((d.Tier == 2 || d.Tier == 3) && b.name.StartsWith("mech.") &&
                    (b.name.Contains("hand") || b.name.Contains("finger") || b.name.Contains("thumb"))) localScale = rs;
                visual[i].localScale = localScale;
            }
            // Helpers run only after every visual bone is posed, because they move arm bones from
            // that pose.
            if (gorilla != null) gorilla.Apply();
            if (bear != null) bear.Apply();
            if (bowling != null) bowling.Apply();
        }
        /// <summary>
        /// Returns the native skeleton and lifts any failure suppression.
        /// </summary>
        void OnDisable()
        { Restore(); if (target && suppressedAfterFailure) { target.forceRenderingOff = previousForceOff; suppressedAfterFailure = false; } }
        void OnDestroy() { OnDisable(); }
    }
}
