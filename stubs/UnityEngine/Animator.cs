// Stand-in for the Unity engine's Animator: a plain state machine per named layer with parameters.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal string state, layer; internal float time, length;
        /// <summary>Matches the state's name or its full path "Layer.State".</summary>
        public bool IsName(string name) => state == name || layer + "." + state == name;
        public float normalizedTime => length > 0 ? time / length : 0;
    }

    public sealed partial class Animator : Behaviour
    {
        /// <summary>Layer names, each with its states and their lengths in seconds (the game stand-in sets them).</summary>
        public List<string> layerNames = new List<string>();
        public List<Dictionary<string, float>> layerStates = new List<Dictionary<string, float>>();
        public string[] current = new string[0];
        public float[] times = new float[0];
        public string[] previous = new string[0];
        public float[] transitions = new float[0];
        public float speed = 1, transitionSeconds = 0.1f;
        public Dictionary<string, float> floats = new Dictionary<string, float>();
        public Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void AddLayer(string name, Dictionary<string, float> states, string initial)
        {
            layerNames.Add(name); layerStates.Add(states);
            current = current.Append(initial).ToArray(); previous = previous.Append(initial).ToArray();
            times = times.Append(0f).ToArray(); transitions = transitions.Append(0f).ToArray();
        }
        public int GetLayerIndex(string name) => layerNames.IndexOf(name);
        public void Play(string state, int layer = -1, float normalizedTime = 0)
        {
            for (int i = 0; i < layerNames.Count; i++)
            {
                // Unity treats layer -1 as the first layer that holds the state, but this stub
                // plays the state on every layer that has it.
                if (layer >= 0 && i != layer || !layerStates[i].TryGetValue(state, out var length)) continue;
                // Unity's Play switches at once with no blend, but here it starts a
                // transitionSeconds blend, so IsInTransition reports true right after Play.
                if (current[i] != state) { previous[i] = current[i]; transitions[i] = transitionSeconds; }
                current[i] = state; times[i] = normalizedTime * length;
            }
        }
        public void Update(float dt)
        {
            for (int i = 0; i < layerNames.Count; i++) { times[i] += dt * speed; transitions[i] = Math.Max(0, transitions[i] - dt); }
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            new AnimatorStateInfo { state = current[layer], layer = layerNames[layer], time = times[layer], length = layerStates[layer].TryGetValue(current[layer], out var l) ? l : 1 };
        public bool IsInTransition(int layer) => transitions[layer] > 0;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0;
        public void SetFloat(string name, float value) => floats[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}
