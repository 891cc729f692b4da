/*
 * Adds crumb bursts next to chosen native effects, but only for bodies wearing
 * Breaditation.ActiveSkin. The hooks on projectile attacks, Meditate, UnseenHand and the
 * SeekerController gate unlocks run the original method inside Within. Within builds a per-thread
 * context: the prefabs read from that instance's named fields, plus a burst kind. The SpawnEffect
 * hook checks this context after the native spawn and adds a burst only for listed prefabs. Muzzle
 * flashes add a kind-0 burst at the named child directly. The constructor subscribes all eight
 * hooks, and Dispose removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates.Seeker;
using HG;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
namespace EclipsePlaytestSeekerE7 {
  internal sealed class BreadImpactRouting : IDisposable {
    internal BreadImpactRouting() {
      try {
        On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool += Spawn;
        On.RoR2.EffectManager.SimpleMuzzleFlash += Muzzle;
        On.RoR2.Projectile.ProjectileOverlapAttack.FixedUpdate += Overlap;
        On.RoR2.Projectile.ProjectileImpactExplosion.Detonate += Detonate;
        On.EntityStates.Seeker.Meditate.Update += Meditate;
        On.EntityStates.Seeker.UnseenHand.FixedUpdate += Unseen;
        On.RoR2.SeekerController.UnlockGateEffects += Gate;
        On.RoR2.SeekerController.UnlockPalmBlastEffects += PalmGate;
      } catch { Dispose(); throw; }
    }
    /// <summary>
    /// ThreadStatic keeps a context on the thread that set it, so effects spawned on other threads
    /// are not affected.
    /// </summary>
    [ThreadStatic] private static Context current;
    private bool disposed;
    /// <summary>
    /// True only when the body exists, a skin is active, and the SkinDef at the body's skin index
    /// is that skin.
    /// </summary>
    internal static bool Own(CharacterBody body) => body && Breaditation.ActiveSkin && RoR2.SkinCatalog.GetBodySkinDef(body.bodyIndex, (int)body.skinIndex) == Breaditation.ActiveSkin;
    private static CharacterBody Owner(Component component) {
      var controller = component ? component.GetComponent<ProjectileController>() : null;
      return controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
    }
    private static GameObject Ref(object obj, string name) {
      // Walks from the most derived type to its bases, returning the first GameObject field with
      // that name. Static fields are read without an instance.
      for (Type t=obj.GetType(); t!=null; t=t.BaseType) { var f=t.GetField(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly); if (f!=null && f.FieldType==typeof(GameObject)) return f.GetValue(f.IsStatic?null:obj) as GameObject; }
      return null;
    }
    private static void Within(CharacterBody body, uint kind, object obj, string[] fields, Action native) {
      // Clears the outer context first, so a nested call for a body that is not wearing the skin
      // inherits no permissions. The finally block restores the outer context even if the original
      // method throws.
      var old=current; current=null;
      try { if (Own(body)) { var allowed=new HashSet<GameObject>(); foreach(string f in fields){ var effect=Ref(obj,f); if(effect) allowed.Add(effect); } current=new Context{allowed=allowed,kind=kind}; }
        native(); }
      finally { current=old; }
    }
    private static void Spawn(On.RoR2.EffectManager.orig_SpawnEffect_GameObject_EffectData_bool orig, GameObject prefab, EffectData data, bool transmit) {
      // The native effect always spawns. A burst follows only inside an owned context, for a
      // listed prefab with data, once Burst exists.
      var context=current; orig(prefab,data,transmit); if (context==null || !prefab || !context.allowed.Contains(prefab) || data==null || !BreadEffectContent.Burst) return;
      // Calls orig directly, so the burst spawn does not re-enter this hook. Scale is clamped to
      // 0.2..12, so a scale of 20 becomes 12.
      orig(BreadEffectContent.Burst,new EffectData{origin=data.origin,rotation=data.rotation,scale=Mathf.Clamp(data.scale,.2f,12),genericUInt=context.kind},transmit);
    }
    private static void Muzzle(On.RoR2.EffectManager.orig_SimpleMuzzleFlash orig, GameObject prefab, GameObject owner, string child, bool transmit) {
      orig(prefab,owner,child,transmit); var body=owner?owner.GetComponent<CharacterBody>():null; if(!Own(body)||!BreadEffectContent.Burst||!body.modelLocator||!body.modelLocator.modelTransform)return;
      var locator=body.modelLocator.modelTransform.GetComponent<ChildLocator>(); var t=locator?locator.FindChild(child):null; if(t) EffectManager.SpawnEffect(BreadEffectContent.Burst,new EffectData{origin=t.position,rotation=t.rotation,scale=.35f,genericUInt=0u},transmit);
    }
    private static void Overlap(On.RoR2.Projectile.ProjectileOverlapAttack.orig_FixedUpdate orig, ProjectileOverlapAttack self) { Within(Owner(self),0u,self,new[]{"impactEffect"},()=>orig(self)); }
    private static void Detonate(On.RoR2.Projectile.ProjectileImpactExplosion.orig_Detonate orig, ProjectileImpactExplosion self) { Within(Owner(self),1u,self,new[]{"impactEffect","expiredEffect"},()=>orig(self)); }
    private static void Meditate(On.EntityStates.Seeker.Meditate.orig_Update orig, Meditate self) { Within(self.outer?self.outer.GetComponent<CharacterBody>():null,2u,self,new[]{"successEffectPrefab","chakra7SuccessEffectPrefab"},()=>orig(self)); }
    private static void Unseen(On.EntityStates.Seeker.UnseenHand.orig_FixedUpdate orig, UnseenHand self) { Within(self.outer?self.outer.GetComponent<CharacterBody>():null,1u,self,new[]{"muzzleFlashEffect"},()=>orig(self)); }
    /// <summary>
    /// Gate 7 maps to kind 3 and every other value maps to kind 2; for example, value 3 gives kind
    /// 2.
    /// </summary>
    private static void Gate(On.RoR2.SeekerController.orig_UnlockGateEffects orig, SeekerController self, byte value) { Within(self.GetComponent<CharacterBody>(),(uint)(value==7?3:2),self,new[]{"healingExplosionPrefab"},()=>orig(self,value)); }
    private static void PalmGate(On.RoR2.SeekerController.orig_UnlockPalmBlastEffects orig, SeekerController self, byte value) { Within(self.GetComponent<CharacterBody>(),(uint)(value==7?3:2),self,new[]{"palmBlastSuccessEffectPrefab","palmBlastChakra7SuccessEffectPrefab"},()=>orig(self,value)); }
    public void Dispose() {
      // Repeated Dispose calls return here without touching the hooks again.
      if(disposed)return; disposed=true;
      On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool -= Spawn; On.RoR2.EffectManager.SimpleMuzzleFlash -= Muzzle;
      On.RoR2.Projectile.ProjectileOverlapAttack.FixedUpdate -= Overlap; On.RoR2.Projectile.ProjectileImpactExplosion.Detonate -= Detonate;
      On.EntityStates.Seeker.Meditate.Update -= Meditate; On.EntityStates.Seeker.UnseenHand.FixedUpdate -= Unseen;
      On.RoR2.SeekerController.UnlockGateEffects -= Gate; On.RoR2.SeekerController.UnlockPalmBlastEffects -= PalmGate;
    }
    private sealed class Context { internal HashSet<GameObject> allowed; internal uint kind; }
  }
}
