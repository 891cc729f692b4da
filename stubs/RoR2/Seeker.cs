// Stand-in for the game (Risk of Rain 2): the Seeker's stock content, states (EntityStates.Seeker) and controller,
// effects, content packs, vehicle seats, two projectile parts, and the MMHOOK-style On.* hooks the Seeker part uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates.Seeker;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static partial class Game
    {
        public const string SojournKey = "RoR2/DLC2/Seeker/SojournVehicle.prefab", CycloneKey = "RoR2/DLC2/Seeker/SeekerCyclone.prefab", PunchKey = "RoR2/DLC2/Seeker/SeekerSpiritPunch.prefab";

        /// <summary>Seeker: mdlSeeker (meshSeekerBody on 6 bones, cloth, glass), inline default skin, Body/Weapon machines,
        /// SeekerController, the states' prefabs (lotus of 20 bones), Sojourn vehicle, cyclone and spirit punch projectiles.</summary>
        static partial void AddSeeker()
        {
            GameObject Prefab(string name, Transform parent = null) { var g = new GameObject(name); if (parent) g.transform.SetParent(parent, false); else Engine.MakePrefab(g); return g; }
            GameObject Effect(string name) { var g = Prefab(name); g.AddComponent<EffectComponent>(); ContentManager.allLoadedContentPacks[0].effectDefs.Add(new[] { new EffectDef(g) }); return g; }
            GameObject Shown(Transform parent, string name) { var g = Prefab(name, parent); g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial("mat" + name); return g; }
            GameObject SeekerProjectile(string name)
            {
                var p = Projectile("RoR2/DLC2/Seeker/" + name + ".prefab", name); Shown(p.GetComponent<ProjectileController>().ghostPrefab.transform, name + "GhostMesh"); return p;
            }
            var body = Body("SeekerBody", "mdlSeeker", out var model);
            foreach (var (m, t) in new[] { ("Body", typeof(EntityStates.GenericCharacterMain)), ("Weapon", typeof(EntityStates.Idle)) })
            { var esm = body.AddComponent<EntityStateMachine>(); esm.customName = m; esm.initialStateType = esm.mainStateType = t; }
            var b = Bones(model.transform, new[] { "ROOT", "base", "chest", "head", "hand.l", "hand.r" }, new[] { -1, 0, 1, 2, 2, 2 },
                new[] { Vector3.zero, new Vector3(0, 1, 0), new Vector3(0, .4f, 0), new Vector3(0, .3f, 0), new Vector3(-.4f, .1f, .2f), new Vector3(.4f, .1f, .2f) });
            Skinned(model.transform, "meshSeekerBody", b, b[1]);
            Skinned(model.transform, "meshSeekerCloth", new[] { b[2] }, b[2]);
            Skinned(model.transform, "meshSeekerGlass", new[] { b[3] }, b[3]);
            model.GetComponent<ChildLocator>().transformPairs = new[] { ("Head", 3), ("HandL", 4), ("HandR", 5) }
                .Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = b[p.Item2] }).ToArray();
            DefaultSkin(model, "skinSeekerDefault", false);
            Survivor(body, model, "SeekerDisplay");
            var c = body.AddComponent<SeekerController>();
            c.healingExplosionPrefab = Effect("SeekerGateHealingExplosion");
            c.palmBlastSuccessEffectPrefab = Effect("SeekerPalmBlastGate"); c.palmBlastChakra7SuccessEffectPrefab = Effect("SeekerPalmBlastGate7");

            var lotus = Prefab("SeekerLotus");
            var names = new List<string> { "Lotus.Root", "Lotus.Center" }; var parents = new List<int> { -1, 0 }; var offsets = new List<Vector3> { Vector3.zero, new Vector3(0, .05f, 0) };
            for (int i = 1; i <= 9; i++)
            {
                float a = i * 40 * Mathf.Deg2Rad; var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                names.Add("Petal.Base." + i.ToString("000")); parents.Add(1); offsets.Add(d * .2f);
                names.Add("Petal.Tip." + i.ToString("000")); parents.Add(names.Count - 2); offsets.Add(d * .3f + new Vector3(0, .3f, 0));
            }
            var petals = Bones(lotus.transform, names.ToArray(), parents.ToArray(), offsets.ToArray());
            Skinned(lotus.transform, "meshSeekerLotus", petals, petals[0]);
            Meditate.lotusPrefab = lotus;
            Meditate.successEffectPrefab = Effect("SeekerMeditateSuccess");
            Meditate.chakra7SuccessEffectPrefab = Effect("SeekerMeditateChakra7Success");

            var indicator = Prefab("SeekerUnseenHandIndicator"); indicator.AddComponent<UnseenHandIndicator>(); Shown(indicator.transform, "IndicatorRing");
            UnseenHand.areaIndicatorPrefab = indicator; UnseenHand.muzzleFlashEffect = Effect("SeekerUnseenHandStrike");
            var charge = Prefab("SeekerPalmBlastCharge"); Shown(charge.transform, "ChargeOrb");
            BaseChargePalmBlast.chargeVfxPrefab = charge; BaseChargePalmBlast.muzzleflashEffectPrefab = Effect("SeekerPalmBlastMuzzleflash");

            var vehicle = Prefab("SojournVehicle"); vehicle.AddComponent<VehicleSeat>(); var sojourn = vehicle.AddComponent<SojournVehicle>();
            var effects = sojourn.effectsToFlatten = Prefab("Effects", vehicle.transform);
            Shown(effects.transform, "SojournTrail"); Shown(effects.transform, "SojournGlow");
            var ring = Prefab("BlastRadius", effects.transform); Shown(ring.transform, "BlastRadiusRing"); sojourn.blastRadiusIndicators = new[] { ring };
            Addressables.Catalog[SojournKey] = vehicle;

            var cyclone = SeekerProjectile("SeekerCyclone"); var vfx = Prefab("CycloneVfx", cyclone.transform);
            Shown(vfx.transform, "CycloneSwirl"); Shown(vfx.transform, "CycloneDust");
            cyclone.AddComponent<SeekerCycloneController>().projectileVfxRootObject = vfx;
            cyclone.AddComponent<ProjectileOverlapAttack>().impactEffect = Effect("SeekerCycloneImpact");
            SeekerProjectile("SeekerSpiritPunch").AddComponent<ProjectileImpactExplosion>().impactEffect = Effect("SeekerSpiritPunchExplosion");
        }

        /// <summary>Collects the content pack providers the mods added, then plays their load, generate and finalize steps
        /// (each to its end) in turn; a provider that throws is logged and left out.</summary>
        static partial void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>(); ContentManager.Collect(providers.Add);
            var outputs = providers.ToDictionary(p => p, p => new GetContentPackAsyncArgs());
            foreach (var step in new Func<IContentPackProvider, IEnumerator>[] { p => p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()),
                p => p.GenerateContentPackAsync(outputs[p]), p => p.FinalizeAsync(new FinalizeAsyncArgs()) })
                foreach (var p in providers.ToList())
                    try { Engine.Run(step(p)); }
                    catch (Exception e) { Debug.LogError("[ContentManager] provider " + p.identifier + " failed: " + e); providers.Remove(p); }
            foreach (var p in providers) ContentManager.allLoadedContentPacks.Add(outputs[p].output);
            Debug.Log("[ContentManager] " + string.Join(", ", ContentManager.allLoadedContentPacks.Select(p => p.identifier + " effects=" + p.effectDefs.Length)));
        }
    }

    /// <summary>The Seeker's chakra HUD colours and gate effects. Gate unlocks run through the hook chain.</summary>
    public sealed partial class SeekerController : MonoBehaviour
    {
        static Color32 C(byte r, byte g, byte b, byte a = 255) => new Color32(r, g, b, a);
        public Color32 chakraDefaultColor = C(70, 160, 220), chakraGrantedColor = C(90, 230, 255), chakraFinishedColor = C(230, 250, 255),
            chakraAfterReviveColor = C(150, 120, 230), chakraAfterReviveCompleteColor = C(220, 200, 255), chakraSplashDefaultColor = C(70, 160, 220, 170),
            chakraSplashGrantedColor = C(90, 230, 255, 230), chakraSplashBurnedColor = C(40, 40, 60, 170), chakraBurnedColor = C(40, 40, 60);
        public GameObject healingExplosionPrefab, palmBlastSuccessEffectPrefab, palmBlastChakra7SuccessEffectPrefab;
        public void UnlockGateEffects(byte value) => global::On.RoR2.SeekerController.RunGate(this, value, (s, v) =>
            EffectManager.SpawnEffect(s.healingExplosionPrefab, new EffectData { origin = s.transform.position, scale = 2 + v }, true));
        public void UnlockPalmBlastEffects(byte value) => global::On.RoR2.SeekerController.RunPalm(this, value, (s, v) =>
            EffectManager.SpawnEffect(v == 7 ? s.palmBlastChakra7SuccessEffectPrefab : s.palmBlastSuccessEffectPrefab, new EffectData { origin = s.transform.position, scale = 2 }, true));
    }

    public sealed partial class UnseenHandIndicator : MonoBehaviour { public CharacterBody caster; }

    /// <summary>Carries one passenger, holding it at the seat; entering and leaving are announced to global listeners.</summary>
    public sealed partial class VehicleSeat : MonoBehaviour
    {
        public static event Action<VehicleSeat, GameObject> onPassengerEnterGlobal, onPassengerExitGlobal;
        static readonly List<VehicleSeat> seats = new();
        public GameObject currentPassengerObject { get; private set; }
        public CharacterBody currentPassengerBody { get; private set; }
        void OnEnable() => seats.Add(this);
        void OnDisable() { EjectPassenger(); seats.Remove(this); }
        void FixedUpdate() { if (currentPassengerObject) currentPassengerObject.transform.position = transform.position; }
        public void AssignPassenger(GameObject passenger)
        { EjectPassenger(); if (!passenger) return; currentPassengerObject = passenger; currentPassengerBody = passenger.GetComponent<CharacterBody>(); onPassengerEnterGlobal?.Invoke(this, passenger); }
        public void EjectPassenger()
        { var passenger = currentPassengerObject; if (!passenger) return; currentPassengerObject = null; currentPassengerBody = null; onPassengerExitGlobal?.Invoke(this, passenger); }
        /// <summary>The seat carrying passenger, looking at hint first.</summary>
        public static VehicleSeat FindVehicleSeatWithPassenger(GameObject passenger, VehicleSeat hint) =>
            !passenger ? null : hint && hint.currentPassengerObject == passenger ? hint : seats.FirstOrDefault(s => s && s.currentPassengerObject == passenger);
    }

    public partial class SojournVehicleBase : MonoBehaviour { public GameObject effectsToFlatten; }
    public sealed partial class SojournVehicle : SojournVehicleBase { public GameObject[] blastRadiusIndicators; }

    public sealed partial class SeekerCycloneController : MonoBehaviour { public GameObject projectileVfxRootObject; }

    public sealed partial class EffectData
    { public Vector3 origin; public Quaternion rotation = Quaternion.identity; public float scale = 1; public uint genericUInt; internal EffectData Clone() => (EffectData)MemberwiseClone(); }

    public sealed partial class EffectComponent : MonoBehaviour { public bool applyScale; public EffectData effectData; }
    public sealed partial class VFXAttributes : MonoBehaviour { }
    public sealed partial class EffectDef { public readonly GameObject prefab; public bool shouldPool = true; public EffectDef(GameObject prefab) { this.prefab = prefab; } }

    /// <summary>Spawns effects: an effect is spawned only when a loaded content pack holds its prefab. Both methods run
    /// through the hook chain.</summary>
    public static partial class EffectManager
    {
        /// <summary>
        /// Here the transmit argument is ignored and the effect is only spawned on this machine; in
        /// the game, passing true for transmit also sends the effect to the other clients in a
        /// networked run.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) =>
            global::On.RoR2.EffectManager.RunSpawn(effectPrefab, effectData, transmit, (prefab, data, _) =>
            {
                if (!prefab || data == null) return;
                if (!ContentManager.allLoadedContentPacks.Any(p => p.effectDefs.Any(d => d.prefab == prefab))) { Debug.LogError("[EffectManager] " + prefab.name + " is in no content pack"); return; }
                var effect = UnityEngine.Object.Instantiate(prefab, data.origin, data.rotation);
                var component = effect.GetComponent<EffectComponent>();
                if (component) { component.effectData = data.Clone(); if (component.applyScale) effect.transform.localScale = Vector3.one * data.scale; }
            });
        /// <summary>Spawns the effect at the owner model's ChildLocator child of that name.</summary>
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) =>
            global::On.RoR2.EffectManager.RunMuzzle(effectPrefab, obj, muzzleName, transmit, (prefab, owner, muzzle, t) =>
            {
                var model = owner ? owner.GetComponent<ModelLocator>() : null;
                var locator = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : null;
                var at = locator ? locator.FindChild(muzzle) : null;
                if (at) SpawnEffect(prefab, new EffectData { origin = at.position, rotation = at.rotation }, t);
            });
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public class ContentLoadArgs { public float progress; public void ReportProgress(float value) => progress = Mathf.Clamp01(value); }
    public sealed class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public sealed class GetContentPackAsyncArgs : ContentLoadArgs { public readonly ContentPack output = new ContentPack(); }
    public sealed class FinalizeAsyncArgs : ContentLoadArgs { }

    public sealed class NamedAssetCollection<T> : List<T> { public int Length => Count; public void Add(T[] assets) => AddRange(assets); }

    public sealed partial class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<EffectDef> effectDefs = new();
        public static void Copy(ContentPack src, ContentPack dest) { dest.identifier = src.identifier; dest.effectDefs.Clear(); dest.effectDefs.Add(src.effectDefs.ToArray()); }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        /// <summary>The game's own pack first (the game stand-in fills it), then each provider's pack once loaded.</summary>
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack> { new ContentPack { identifier = "RoR2.BaseContent" } };
        internal static void Collect(AddContentPackProviderDelegate add) => collectContentPackProviders?.Invoke(add);
    }
}

namespace RoR2.Projectile
{
    public sealed partial class ProjectileGhostController { public Transform predictionTransform; }

    /// <summary>Hits each live body other than the owner within radius once, spawning impactEffect on it. FixedUpdate runs
    /// through the hook chain.</summary>
    public sealed partial class ProjectileOverlapAttack : MonoBehaviour
    {
        public GameObject impactEffect;
        public float radius = 2.5f;
        readonly HashSet<HealthComponent> hit = new();
        /// <summary>
        /// This stub only spawns impactEffect on each body it reaches and deals no damage, unlike
        /// the game's ProjectileOverlapAttack, which damages what it overlaps.
        /// </summary>
        void FixedUpdate() => global::On.RoR2.Projectile.ProjectileOverlapAttack.RunFixedUpdate(this, self =>
        {
            var owner = self.GetComponent<ProjectileController>()?.owner;
            foreach (var h in FindObjectsOfType<HealthComponent>())
                if (h.gameObject != owner && h.alive && (h.transform.position - self.transform.position).magnitude <= self.radius && self.hit.Add(h))
                    EffectManager.SpawnEffect(self.impactEffect, new EffectData { origin = h.transform.position, scale = 1 }, true);
        });
    }

    /// <summary>Detonates when its lifetime runs out: spawns expiredEffect (or impactEffect) sized by blastRadius, then
    /// removes the projectile. Detonate runs through the hook chain.</summary>
    public sealed partial class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect, expiredEffect;
        public float lifetime = .25f, blastRadius = 3;
        float age; bool detonated;
        /// <summary>
        /// Here the projectile detonates only when its lifetime runs out, and the detonation deals
        /// no blast damage; the game's ProjectileImpactExplosion also detonates on impact and hits
        /// what is inside its blast radius.
        /// </summary>
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= lifetime && !detonated) Detonate(); }
        void Detonate() => global::On.RoR2.Projectile.ProjectileImpactExplosion.RunDetonate(this, self =>
        {
            self.detonated = true;
            EffectManager.SpawnEffect(self.expiredEffect ? self.expiredEffect : self.impactEffect, new EffectData { origin = self.transform.position, scale = self.blastRadius }, true);
            Destroy(self.gameObject);
        });
    }
}

namespace EntityStates.Seeker
{
    /// <summary>Marks the aimed spot with the caster's indicator and strikes it once after a delay, spawning
    /// muzzleFlashEffect there. FixedUpdate runs through the hook chain.</summary>
    public partial class UnseenHand : EntityState
    {
        public static GameObject areaIndicatorPrefab, muzzleFlashEffect;
        public static float fireDelay = .2f, maxDistance = 8;
        GameObject areaIndicatorInstance; bool fired;
        public override void OnEnter()
        {
            base.OnEnter(); var body = outer.GetComponent<RoR2.CharacterBody>();
            areaIndicatorInstance = UnityEngine.Object.Instantiate(areaIndicatorPrefab, body.transform.position + body.inputBank.aimDirection * maxDistance, Quaternion.identity);
            areaIndicatorInstance.GetComponent<RoR2.UnseenHandIndicator>().caster = body;
        }
        public override void FixedUpdate() => global::On.EntityStates.Seeker.UnseenHand.RunFixedUpdate(this, self => self.Strike());
        void Strike()
        {
            // The strike here only spawns muzzleFlashEffect at the indicator and deals no damage,
            // unlike the game's Unseen Hand, whose strike damages enemies in the marked area.
            base.FixedUpdate(); if (fired || fixedAge < fireDelay) return;
            fired = true; RoR2.EffectManager.SpawnEffect(muzzleFlashEffect, new RoR2.EffectData { origin = areaIndicatorInstance.transform.position, scale = 4 }, true);
        }
        public override void OnExit() { if (areaIndicatorInstance) UnityEngine.Object.Destroy(areaIndicatorInstance); base.OnExit(); }
    }

    /// <summary>Charges a palm blast: a charge effect held in the right hand, and a muzzle flash there on entering.</summary>
    public partial class BaseChargePalmBlast : EntityState
    {
        public static GameObject chargeVfxPrefab, muzzleflashEffectPrefab;
        Transform chargeVfxInstanceTransform;
        public override void OnEnter()
        {
            base.OnEnter(); var hand = outer.GetComponent<RoR2.ModelLocator>().modelTransform.GetComponent<RoR2.ChildLocator>().FindChild("HandR");
            chargeVfxInstanceTransform = UnityEngine.Object.Instantiate(chargeVfxPrefab, hand).transform;
            RoR2.EffectManager.SimpleMuzzleFlash(muzzleflashEffectPrefab, gameObject, "HandR", false);
        }
        public override void OnExit() { if (chargeVfxInstanceTransform) UnityEngine.Object.Destroy(chargeVfxInstanceTransform.gameObject); base.OnExit(); }
    }

    /// <summary>Sits in the lotus (shown under the model) and succeeds after duration, spawning the success effect
    /// (the chakra 7 one when chakra7). Update runs through the hook chain.</summary>
    public partial class Meditate : EntityState
    {
        public static GameObject lotusPrefab, successEffectPrefab, chakra7SuccessEffectPrefab;
        public static float duration = .5f;
        public bool chakra7;
        GameObject lotus; bool succeeded;
        public override void OnEnter() { base.OnEnter(); lotus = UnityEngine.Object.Instantiate(lotusPrefab, outer.GetComponent<RoR2.ModelLocator>().modelTransform); }
        public override void Update() => global::On.EntityStates.Seeker.Meditate.RunUpdate(this, self => self.Sit());
        void Sit()
        {
            base.Update(); if (succeeded || age < duration) return;
            succeeded = true; RoR2.EffectManager.SpawnEffect(chakra7 ? chakra7SuccessEffectPrefab : successEffectPrefab, new RoR2.EffectData { origin = outer.transform.position, scale = 3 }, true);
        }
        public override void OnExit() { if (lotus) UnityEngine.Object.Destroy(lotus); base.OnExit(); }
    }
}

namespace On.RoR2
{
    using ED = global::RoR2.EffectData; using SC = global::RoR2.SeekerController;
    public static partial class EffectManager
    {
        public delegate void orig_SpawnEffect_GameObject_EffectData_bool(GameObject effectPrefab, ED effectData, bool transmit);
        public delegate void hook_SpawnEffect_GameObject_EffectData_bool(orig_SpawnEffect_GameObject_EffectData_bool orig, GameObject effectPrefab, ED effectData, bool transmit);
        public delegate void orig_SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit);
        public delegate void hook_SimpleMuzzleFlash(orig_SimpleMuzzleFlash orig, GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit);
        static readonly HookList<hook_SpawnEffect_GameObject_EffectData_bool> spawn = new(); static readonly HookList<hook_SimpleMuzzleFlash> muzzle = new();
        public static event hook_SpawnEffect_GameObject_EffectData_bool SpawnEffect_GameObject_EffectData_bool { add => spawn.Add(value); remove => spawn.Remove(value); }
        public static event hook_SimpleMuzzleFlash SimpleMuzzleFlash { add => muzzle.Add(value); remove => muzzle.Remove(value); }
        internal static void RunSpawn(GameObject p, ED d, bool t, orig_SpawnEffect_GameObject_EffectData_bool native) => spawn.Fold(native, (h, o) => (a, b, c) => h(o, a, b, c))(p, d, t);
        internal static void RunMuzzle(GameObject p, GameObject o, string m, bool t, orig_SimpleMuzzleFlash native) => muzzle.Fold(native, (h, n) => (a, b, c, d) => h(n, a, b, c, d))(p, o, m, t);
    }
    public static partial class SeekerController
    {
        public delegate void orig_UnlockGateEffects(SC self, byte value);
        public delegate void hook_UnlockGateEffects(orig_UnlockGateEffects orig, SC self, byte value);
        public delegate void orig_UnlockPalmBlastEffects(SC self, byte value);
        public delegate void hook_UnlockPalmBlastEffects(orig_UnlockPalmBlastEffects orig, SC self, byte value);
        static readonly HookList<hook_UnlockGateEffects> gate = new(); static readonly HookList<hook_UnlockPalmBlastEffects> palm = new();
        public static event hook_UnlockGateEffects UnlockGateEffects { add => gate.Add(value); remove => gate.Remove(value); }
        public static event hook_UnlockPalmBlastEffects UnlockPalmBlastEffects { add => palm.Add(value); remove => palm.Remove(value); }
        internal static void RunGate(SC s, byte v, orig_UnlockGateEffects native) => gate.Fold(native, (h, o) => (a, b) => h(o, a, b))(s, v);
        internal static void RunPalm(SC s, byte v, orig_UnlockPalmBlastEffects native) => palm.Fold(native, (h, o) => (a, b) => h(o, a, b))(s, v);
    }
}

namespace On.RoR2.Projectile
{
    using POA = global::RoR2.Projectile.ProjectileOverlapAttack; using PIE = global::RoR2.Projectile.ProjectileImpactExplosion;
    public static partial class ProjectileOverlapAttack
    {
        public delegate void orig_FixedUpdate(POA self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, POA self);
        static readonly HookList<hook_FixedUpdate> fixedUpdate = new();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
        internal static void RunFixedUpdate(POA self, orig_FixedUpdate native) => fixedUpdate.Fold(native, (h, o) => s => h(o, s))(self);
    }
    public static partial class ProjectileImpactExplosion
    {
        public delegate void orig_Detonate(PIE self);
        public delegate void hook_Detonate(orig_Detonate orig, PIE self);
        static readonly HookList<hook_Detonate> detonate = new();
        public static event hook_Detonate Detonate { add => detonate.Add(value); remove => detonate.Remove(value); }
        internal static void RunDetonate(PIE self, orig_Detonate native) => detonate.Fold(native, (h, o) => s => h(o, s))(self);
    }
}

namespace On.EntityStates.Seeker
{
    using UH = global::EntityStates.Seeker.UnseenHand; using MD = global::EntityStates.Seeker.Meditate;
    public static partial class UnseenHand
    {
        public delegate void orig_FixedUpdate(UH self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, UH self);
        static readonly HookList<hook_FixedUpdate> fixedUpdate = new();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
        internal static void RunFixedUpdate(UH self, orig_FixedUpdate native) => fixedUpdate.Fold(native, (h, o) => s => h(o, s))(self);
    }
    public static partial class Meditate
    {
        public delegate void orig_Update(MD self);
        public delegate void hook_Update(orig_Update orig, MD self);
        static readonly HookList<hook_Update> update = new();
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
        internal static void RunUpdate(MD self, orig_Update native) => update.Fold(native, (h, o) => s => h(o, s))(self);
    }
}
