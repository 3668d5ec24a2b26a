/*
 * One frame of pointer, wheel and keyboard input with the frame's time step, held in a value
 * struct.
 */
using UnityEngine;

namespace Enterprise.Padd
{
    public struct PaddFrame
    {
        public Vector2 mouse;
        public bool click;
        public bool held;
        public float wheel;
        public float pad;

        public string typed;
        public bool enter;
        public bool backspaceDown;
        public bool backspaceHeld;
        public float dt;
    }
}
