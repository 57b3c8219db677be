// Stand-in for Unity's Animator: no clips play; parameters, triggers, speed and the state last
// cross-faded to are held so that callers can set and read them; a set trigger naming a state
// moves the controller into it on its next step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        /// <summary>The controller's parameters and states; the game's set-up (the stand-in's player) fills them.</summary>
        public List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();
        public List<string> States = new List<string>();
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private Dictionary<int, int> _ints = new Dictionary<int, int>();
        private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private HashSet<int> _triggers = new HashSet<int>();
        private int _state;
        private float _stateSince;

        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => Parameters.ToArray();

        public static int StringToHash(string name)
        {
            unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; }
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => _floats[id] = value;
        /// <summary>
        /// The damp time and delta time are ignored and the value is set at once. Unity eases the
        /// parameter toward it over the damp time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : Default(id)?.defaultFloat ?? 0f;
        public void SetInteger(string name, int value) => _ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => _ints.TryGetValue(StringToHash(name), out var v) ? v : 0;
        public int GetInteger(int id) => _ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) ? v : Default(id)?.defaultBool ?? false;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        private AnimatorControllerParameter Default(int id) => Parameters.FirstOrDefault(p => p.nameHash == id);

        public bool HasState(int layerIndex, int stateID) => States.Any(s => StringToHash(s) == stateID);
        /// <summary>
        /// The state switches at once, and the duration and layer are ignored. In Unity a
        /// cross-fade blends between states over the duration.
        /// </summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1) { _state = stateHashName; _stateSince = Time.time; }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) => CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer);
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => CrossFade(stateName, 0f, layer);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => CrossFade(stateNameHash, 0f, layer);
        /// <summary>
        /// Here normalizedTime is seconds since the last cross-fade and length is always 1,
        /// whatever the layer. In Unity they are progress through the state and the clip's length.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = _state, fullPathHash = _state, normalizedTime = Time.time - _stateSince, length = 1f };
        public void Update(float deltaTime) { }
        /// <summary>The controller's step each frame, after the scripts' Update: a set trigger that names one of its states moves it into that state and is used up.</summary>
        private void LateUpdate() { foreach (var state in States) if (_triggers.Remove(StringToHash(state))) CrossFade(state, 0f); }
    }

}
