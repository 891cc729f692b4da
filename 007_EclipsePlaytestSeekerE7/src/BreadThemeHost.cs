/*
 * Runs each LateUpdate on a model and drives a BreadNativeEffects instance for the renderer named
 * meshSeekerBody. It does so only while that renderer shows Breaditation.BodyMesh and Shapes are
 * loaded. The driver is released when the mesh changes, the body changes, or the component is
 * disabled or destroyed. After an exception it logs and stays idle until the body or the mesh
 * condition changes.
 */
using System;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
namespace EclipsePlaytestSeekerE7 {
  public sealed class BreadThemeHost : MonoBehaviour {
    private SkinnedMeshRenderer target;
    private CharacterBody actor;
    private Eclipse.AdvancedSkins.ISkinEffectDriver driver;
    private bool faulted;
    private void LateUpdate() {
      // Looks up the renderer again only while no target is cached.
      if (!target) target=EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(this,true,(SkinDefParams)null).FirstOrDefault(r=>r.name=="meshSeekerBody");
      var model=GetComponent<CharacterModel>(); var body=model?model.body:null;
      if(!target || target.sharedMesh!=Breaditation.BodyMesh || Breaditation.Shapes==null){ Release(); faulted=false; return; }
      // A different body releases the old driver, so the next one is built for the new body.
      if(actor!=body){ Release(); actor=body; faulted=false; }
      // After a failure, the driver is not rebuilt every frame.
      if(faulted)return;
      try{ if(driver==null)driver=new BreadNativeEffects(target,body); driver.Update(); }
      catch(Exception exception){ Debug.LogError("BREAD_NATIVE_EFFECTS_FALLBACK "+exception); Release(); actor=body; faulted=true; }
    }
    private void Release(){ if(driver!=null){driver.Dispose();driver=null;} actor=null; }
    private void OnDisable(){Release();}
    private void OnDestroy(){Release();}
  }
}
