namespace Enterprise.Player
{
    using System.Text;
    using UnityEngine;

    // Input relayed from a connected tablet; the player reads it alongside keyboard and mouse.
    public static class TouchState
    {
        public static bool Active;
        public static Vector2 Move;
        public static Vector2 Look;
        public static bool Run;
        public static bool Crouch;
        public static bool Jump;
        public static bool Interact;
        public static bool Drop;
        public static bool Raise;
        public static bool Bite;
        public static bool Padd;
        public static bool Net;
        public static bool Chat;
        public static bool Talk;
        public static bool Enter;
        public static bool Escape;
        public static int Backspaces;
        public static bool ClickDown;
        public static bool ClickHeld;
        public static Vector2 Pointer;

        private static readonly StringBuilder typed = new StringBuilder();

        /// <summary>
        /// Returns everything typed since the last call and empties the buffer, so each character
        /// is read only once. Held while backspaces are pending: fields add a frame's text before
        /// its backspace, so it comes after the last one.
        /// </summary>
        public static string TakeTyped()
        {
            if (typed.Length == 0 || Backspaces > 0)
            {
                return "";
            }

            var s = typed.ToString();
            typed.Length = 0;
            return s;
        }

        public static void Type(string s)
        {
            typed.Append(s);
        }

        // Clears the taps so one tap is one frame of true.
        public static void EndFrame()
        {
            Look = Vector2.zero;
            // Look is a per-frame delta and is zeroed here; Move, Run, Crouch and ClickHeld are
            // held states and keep their values.
            Escape = Enter = Talk = Chat = Net = Padd = Bite = Raise = Drop = Interact = Jump = ClickDown = false;
            if (Backspaces > 0)
            {
                // Backspaces are handed out one per frame, so several queued presses delete over
                // several frames.
                Backspaces--;
            }
        }
    }
}
