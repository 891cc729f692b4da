// Stand-in for the game (Risk of Rain 2): entity states (namespace EntityStates) and the EntityStateMachine
// component that enters and exits them on a body.
using System;
using UnityEngine;

namespace EntityStates
{
    public partial class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge, age;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
    }
}

namespace RoR2
{
    /// <summary>Runs one state at a time: a state set with SetNextState is entered on the next FixedUpdate, after the
    /// current one exits.</summary>
    public sealed partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.EntityState state { get; private set; }
        EntityStates.EntityState nextState;
        public void SetNextState(EntityStates.EntityState next) => nextState = next ?? throw new ArgumentNullException(nameof(next));
        public void SetState(EntityStates.EntityState next)
        {
            nextState = null;
            state?.OnExit();
            state = next; if (next == null) return;
            next.outer = this; next.OnEnter();
        }
        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        void Update() => state?.Update();
        void OnDestroy() => SetState(null);
    }
}
