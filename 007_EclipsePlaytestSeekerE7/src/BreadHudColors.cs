/*
 * Replaces nine chakra color fields on the actor's SeekerController for as long as this object
 * lives, and puts the old values back on Dispose. Fields are found by name through reflection. Any
 * field that is missing or not a Color32 is skipped, so only fields that exist are changed and
 * later restored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
namespace EclipsePlaytestSeekerE7 {
  internal sealed class BreadHudColors : IDisposable {
    private readonly SeekerController controller;
    private readonly Dictionary<FieldInfo, Color32> old = new Dictionary<FieldInfo, Color32>();
    private readonly Dictionary<FieldInfo, Color32> owned = new Dictionary<FieldInfo, Color32>();
    internal BreadHudColors(CharacterBody actor) {
      controller = actor ? actor.GetComponent<SeekerController>() : null;
      // With no SeekerController, nothing is recorded, and Dispose has nothing to undo.
      if (!controller) return;
      Set("chakraDefaultColor", new Color32(131,103,77,255));
      Set("chakraGrantedColor", new Color32(235,164,51,255));
      Set("chakraFinishedColor", new Color32(255,234,178,255));
      Set("chakraAfterReviveColor", new Color32(189,155,112,255));
      Set("chakraAfterReviveCompleteColor", new Color32(255,250,226,255));
      Set("chakraSplashDefaultColor", new Color32(139,109,76,170));
      Set("chakraSplashGrantedColor", new Color32(255,206,103,230));
      Set("chakraSplashBurnedColor", new Color32(69,40,26,170));
      Set("chakraBurnedColor", new Color32(75,47,32,255));
    }
    private void Set(string name, Color32 color) {
      var field = typeof(SeekerController).GetField(name, BindingFlags.Instance | BindingFlags.Public);
      if (field == null || field.FieldType != typeof(Color32)) return;
      // Stores the old value and the value written here. Dispose needs both so it can tell whether
      // the field still holds this color.
      old[field] = (Color32)field.GetValue(controller);
      owned[field] = color;
      field.SetValue(controller, color);
    }
    public void Dispose() {
      // Restores a field only while it still equals the color set here. A value changed by other
      // code in the meantime is left alone.
      if (controller) foreach (var pair in old) if (((Color32)pair.Key.GetValue(controller)).Equals(owned[pair.Key])) pair.Key.SetValue(controller, pair.Value);
      old.Clear(); owned.Clear();
    }
  }
}
