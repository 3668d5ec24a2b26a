// Stand-in for Unity (UnityEngine): Animator with its controller's parameters kept as data (no animation is played).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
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

        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];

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

        public void SetBool(string name, bool value) { if (Find(name, AnimatorControllerParameterType.Bool) != null) bools[name] = value; }
    }
}
