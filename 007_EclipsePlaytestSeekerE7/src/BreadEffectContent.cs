/*
 * Registers one effect prefab and animates each spawned copy as a short burst of bread shapes. The
 * content-pack provider builds the template while static content loads, then copies its pack into
 * the output when asked. Once an instance has its EffectData, BreadCrumbBurst reads the burst kind
 * from genericUInt and attaches that many shapes. It then spreads, shrinks and spins them for 0.55
 * seconds and destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using R2API;
using UnityEngine;
namespace EclipsePlaytestSeekerE7 {
  internal sealed class BreadEffectContent : IContentPackProvider {
    internal static GameObject Burst;
    private readonly ContentPack pack = new ContentPack();
    public string identifier => "eclipseplaytest.seeker.e7.effects";
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
      // Writes the provider's identifier onto the pack through reflection, so the pack and the
      // provider report the same name.
      typeof(ContentPack).GetProperty("identifier").SetValue(pack, identifier, null);
      // An inactive host keeps the child template from running Update before it is spawned.
      // DontDestroyOnLoad keeps it across scene loads.
      var host = new GameObject("BreaditationEffectTemplates"); host.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(host);
      Burst = new GameObject("BreaditationCrumbBurst"); Burst.transform.SetParent(host.transform, false); Burst.AddComponent<EffectComponent>().applyScale = true; Burst.AddComponent<VFXAttributes>(); Burst.AddComponent<BreadCrumbBurst>();
      // Pooling is off, so every spawn is a new instance that can destroy itself when its
      // animation ends.
      pack.effectDefs.Add(new EffectDef[] { new EffectDef(Burst) { shouldPool = false } });
      args.ReportProgress(1f); yield break;
    }
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
  }
  public sealed class BreadCrumbBurst : MonoBehaviour {
    private readonly List<Transform> crumbs = new List<Transform>();
    private Transform ring; private EffectComponent effect; private float age; private bool ready;
    private void Awake() { effect = GetComponent<EffectComponent>(); }
    private void Update() {
      // Batch-mode runs have nothing to draw, so the instance removes itself at once.
      if (Application.isBatchMode) { UnityEngine.Object.Destroy(gameObject); return; }
      if (!ready) {
        // Waits frame by frame until EffectData has been assigned, since the kind comes from it.
        if (!effect || effect.effectData == null) return;
        if (Breaditation.Shapes == null) { UnityEngine.Object.Destroy(gameObject); return; }
        // Kind 0 gives 5 crumbs and kind 1 gives 8. Kind 2 or higher gives 12, so kind 3 looks the
        // same as kind 2.
        ready = true; uint kind = effect.effectData.genericUInt; int count = kind >= 2 ? 12 : (kind == 1 ? 8 : 5);
        // For kind 2 or higher, indices 0, 3, 6 and 9 become pretzels at 0.2 scale, giving four
        // pretzels among twelve pieces.
        for (int i = 0; i < count; i++) crumbs.Add(Breaditation.Shapes.Attach(transform, kind >= 2 && i % 3 == 0 ? "pretzel" : "crumb", kind >= 2 && i % 3 == 0 ? 0.2f : 1f, Vector3.zero).transform);
        // Kinds 1 and up also get a bagel ring that grows from 0.15 to 1.4 scale as t goes from 0
        // to 1.
        if (kind >= 1) ring = Breaditation.Shapes.Attach(transform, "bagel", 0.15f, Vector3.zero).transform;
      }
      // t runs from 0 to 1 over 0.55 seconds; at age 0.275, t is 0.5.
      age += Time.deltaTime; float t = Mathf.Clamp01(age/0.55f);
      // Each piece is turned about 137.5 degrees from the one before and raised in three height
      // bands. At t = 1 it sits at d*0.55, dropped 0.18, with a base scale multiplied by (1 - t),
      // which is zero.
      for (int i=0;i<crumbs.Count;i++) { float a=i*2.39996f; Vector3 d=new Vector3(Mathf.Cos(a),0.4f+(i%3)*0.23f,Mathf.Sin(a)); crumbs[i].localPosition=d*t*0.55f+Vector3.down*t*t*0.18f; crumbs[i].localScale=Vector3.one*(i%3==0&&effect.effectData.genericUInt>=2u?0.2f:1f)*(1f-t); crumbs[i].Rotate(90f*Time.deltaTime,130f*Time.deltaTime,40f*Time.deltaTime); }
      if (ring) ring.localScale=Vector3.one*(0.15f+1.25f*t);
      if (t>=1f) UnityEngine.Object.Destroy(gameObject);
    }
  }
}
