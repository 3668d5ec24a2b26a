// Stand-in for Unity (UnityEngine): Animator without a controller (no parameters; no animation is played).

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    // No controller is ever assigned: there are no parameters, and setting one warns as Unity does without a controller.
    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        static void NoController() => Debug.LogWarning("Animator is not playing an AnimatorController");

        public void SetFloat(string name, float value) => NoController();

        public void SetBool(string name, bool value) => NoController();
    }
}
