// Stand-in for the game (Risk of Rain 2): the item displays a CharacterModel hangs on its ChildLocator children, and the
// death state that plays a body's Death animation (what the Acrid advanced skins' attachments and constraints react to).
using UnityEngine;

namespace RoR2
{
    public sealed partial class CharacterModel
    {
        /// <summary>Hangs an item's display (a small mesh on a renderer) under the named ChildLocator child, as the game's
        /// item display rules do; null when the locator has no such child.</summary>
        public GameObject AddItemDisplay(string childName, string itemName, Vector3 localPosition)
        {
            var locator = GetComponent<ChildLocator>(); var child = locator ? locator.FindChild(childName) : null;
            if (!child) return null;
            var display = Game.Part(child, "DisplayItem" + itemName, false); display.transform.localPosition = localPosition;
            return display;
        }
    }
}

namespace EntityStates
{
    /// <summary>The body dies: its health drops to zero, it stops moving and the model's Body layer plays Death.</summary>
    public partial class GenericCharacterDeath : EntityState
    {
        public override void OnEnter()
        {
            var body = outer.GetComponent<RoR2.CharacterBody>();
            body.healthComponent.health = 0; body.characterMotor.velocity = Vector3.zero;
            var animator = body.modelLocator.modelTransform.GetComponent<Animator>(); animator.Play("Death", animator.GetLayerIndex("Body"));
        }
    }
}
