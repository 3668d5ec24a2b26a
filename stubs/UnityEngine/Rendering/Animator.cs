// Stand-in for Unity (UnityEngine): Animator with its controller's parameters kept as data (no animation is played).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    // A controller here is its parameter list; states and clips are not stood in for.
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, int> ints = new Dictionary<string, int>();
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        // A clone made by Instantiate gets its own parameter values.
        internal override void OnAttachedInternal()
        {
            base.OnAttachedInternal();
            floats = new Dictionary<string, float>(floats); ints = new Dictionary<string, int>(ints); bools = new Dictionary<string, bool>(bools);
        }

        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }

        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];
        public int parameterCount => controller != null ? controller.parameters.Count : 0;

        public static int StringToHash(string name)
        {
            // A stable 32-bit hash of the name (Unity uses CRC32).
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        AnimatorControllerParameter Find(string name, AnimatorControllerParameterType type)
        {
            if (controller == null)
            {
                Debug.LogWarning("Animator is not playing an AnimatorController");
                return null;
            }
            foreach (var p in controller.parameters)
                if (p.name == name)
                {
                    if (p.type != type) { Debug.LogWarning("Parameter type '" + type + "' does not match '" + p.name + "'."); return null; }
                    return p;
                }
            Debug.LogWarning("Parameter '" + name + "' does not exist.");
            return null;
        }

        public void SetFloat(string name, float value) { if (Find(name, AnimatorControllerParameterType.Float) != null) floats[name] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            if (Find(name, AnimatorControllerParameterType.Float) == null) return;
            float cur = floats.TryGetValue(name, out var c) ? c : 0f;
            floats[name] = dampTime > 0f ? Mathf.Lerp(cur, value, Mathf.Clamp01(deltaTime / dampTime)) : value;
        }
        public float GetFloat(string name) => Find(name, AnimatorControllerParameterType.Float) is AnimatorControllerParameter p ? (floats.TryGetValue(name, out var v) ? v : p.defaultFloat) : 0f;

        public void SetInteger(string name, int value) { if (Find(name, AnimatorControllerParameterType.Int) != null) ints[name] = value; }
        public int GetInteger(string name) => Find(name, AnimatorControllerParameterType.Int) is AnimatorControllerParameter p ? (ints.TryGetValue(name, out var v) ? v : p.defaultInt) : 0;

        public void SetBool(string name, bool value) { if (Find(name, AnimatorControllerParameterType.Bool) != null) bools[name] = value; }
        public bool GetBool(string name) => Find(name, AnimatorControllerParameterType.Bool) is AnimatorControllerParameter p && (bools.TryGetValue(name, out var v) ? v : p.defaultBool);

        public void SetTrigger(string name) { if (Find(name, AnimatorControllerParameterType.Trigger) != null) bools[name] = true; }
        public void ResetTrigger(string name) { if (Find(name, AnimatorControllerParameterType.Trigger) != null) bools[name] = false; }

        public void Rebind() { floats.Clear(); ints.Clear(); bools.Clear(); }
    }
}
