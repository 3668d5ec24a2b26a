using System.Text;
using Enterprise.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Enterprise.Missions
{
    // Keyboard, pointer and touch reads, one place. Desktop inputs are the
    // default path; touch fills in where TouchState reports it.
    public static class PadInput
    {
        public static bool KeysCaptured; // a per-key object owns the keyboard
        
        // Text typed on the hooked keyboard since the last drain.
        static readonly StringBuilder typed = new StringBuilder();
        static Keyboard hooked;

        /// <summary>
        /// True when no per-key object holds the keyboard; gated keys read false while it is
        /// captured.
        /// </summary>
        static bool Free { get { return !KeysCaptured; } }

        // Every non-control character the keyboard delivers, in order. Control
        // characters are handled as keys elsewhere (Enter, BACKSPACE), and a
        // DEL here would erase on top of the dedicated key.
        static void OnText(char c)
        {
            if (!char.IsControl(c)) typed.Append(c); // a DEL (127) from the backspace key goes through
                                                     // BackspaceDown
        }

        /// <summary>
        /// Rehooks when the current keyboard changes, unsubscribing the old one first so text is
        /// never appended twice.
        /// </summary>
        static void EnsureHook()
        {
            var kb = Keyboard.current;
            if (kb == hooked) return;
            if (hooked != null) hooked.onTextInput -= OnText;
            hooked = kb;
            if (hooked != null) hooked.onTextInput += OnText;
        }

        // ---- pointer / action (gated) ------------------------------------
        public static Vector2 MousePosition
        {
            // Touch takes priority over the mouse whenever TouchState is active.
            get { return TouchState.Active ? TouchState.Pointer
                    : (Mouse.current == null ? Vector2.zero : Mouse.current.position.ReadValue()); }
        }
        public static bool ClickDown
        {
            get
            {
                return (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                       || TouchState.ClickDown;
            }
        }
        public static bool ClickHeld
        {
            get
            {
                return (Mouse.current != null && Mouse.current.leftButton.isPressed)
                       || TouchState.ClickHeld;
            }
        }

        // One detent's worth of scroll, roughly. Large raw deltas are divided
        // by 120, and the result is clamped to -3..3.
        public static float Scroll
        {
            get
            {
                if (Mouse.current == null) return 0f;
                float y = Mouse.current.scroll.ReadValue().y;
                // Deltas above 10 are treated as raw wheel units, for example 120 becomes 1 and
                // 360 becomes 3; smaller values pass through as already-scaled.
                if (Mathf.Abs(y) > 10f) y /= 120f;
                return Mathf.Clamp(y, -3f, 3f);
            }
        }

        // ---- keys (gated on Free, F10/F11 stay live) ---------------------
        public static bool TogglePressed
        {
            // Reading this property also keeps the text hook attached.
            get { EnsureHook(); return Free && ((Keyboard.current != null && Keyboard.current.pKey.wasPressedThisFrame)
                || TouchState.Padd); }
        }
        public static bool CrewKey
        {
            get { return Free && (Keyboard.current != null && Keyboard.current.cKey.wasPressedThisFrame); }
        }
        public static bool NetKey
        {
            get
            {
                return (Keyboard.current != null && Keyboard.current.f10Key.wasPressedThisFrame)
                       || TouchState.Net;
            }
        }

        // Screen-mode toggle: F11 without Ctrl (Ctrl+F11 is a debug chord),
        // or Alt+Enter.
        public static bool FullscreenKey
        {
            get
            {
                var kb = Keyboard.current;
                // Ctrl+F11 is excluded so the debug chord does not also toggle fullscreen.
                return kb != null && ((kb.f11Key.wasPressedThisFrame && !kb.ctrlKey.isPressed)
                    || (kb.enterKey.wasPressedThisFrame && kb.altKey.isPressed));
            }
        }

        // O, gated on Free like the keys above.
        public static bool OrdersKey
        {
            get
            {
                return Free && (Keyboard.current != null && Keyboard.current.oKey.wasPressedThisFrame);
            }
        }

        // T, V and H, gated on Free like the keys above.
        public static bool TalkKey
        {
            get
            {
                return Free && ((Keyboard.current != null && Keyboard.current.tKey.wasPressedThisFrame)
                    || TouchState.Talk);
            }
        }
        public static bool VoiceKey
        {
            get { return Free && (Keyboard.current != null && Keyboard.current.vKey.wasPressedThisFrame); }
        }
        public static bool HomeKey
        {
            get { return Free && (Keyboard.current != null && Keyboard.current.hKey.wasPressedThisFrame); }
        }

        // ---- scene keys (gated) --------------------------------------------
        public static bool InteractKey
        {
            get
            {
                return Free && ((Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
                                || TouchState.Interact);
            }
        }
        
        // Raise, on the right mouse button.
        public static bool RaiseKey
        {
            get
            {
                return Free && ((Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
                                || TouchState.Raise);
                
            }
        }
        
        // Drop, on G.
        public static bool DropKey
        {
            get
            {
                return Free && ((Keyboard.current != null && Keyboard.current.gKey.wasPressedThisFrame)
                                || TouchState.Drop);
            }
        }
        
        // Bite, on the left mouse button, only while the cursor is locked.
        public static bool BiteKey
        {
            get
            {
                // Left click only counts as Bite while the cursor is locked, so UI clicks with a
                // free cursor never trigger it.
                return Free && Cursor.lockState == CursorLockMode.Locked
                            && ((Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                                || TouchState.Bite);
            }
        }

        // Movement keys, 0 none, 1 up, 2 right, 3 down, 4 left. Not gated on
        // Free. WASD rides with the arrows.
        public static int DirPressed
        {
            get
            {
                var kb = Keyboard.current;
                if (kb == null) return 0;
                // Checked in order, so if two directions are pressed in one frame, up wins, then
                // right, then down, then left.
                if (kb.upArrowKey.wasPressedThisFrame
                    || kb.wKey.wasPressedThisFrame) return 1;
                if (kb.rightArrowKey.wasPressedThisFrame
                    || kb.dKey.wasPressedThisFrame) return 2;
                if (kb.downArrowKey.wasPressedThisFrame
                    || kb.sKey.wasPressedThisFrame) return 3;
                if (kb.leftArrowKey.wasPressedThisFrame
                    || kb.aKey.wasPressedThisFrame) return 4;
                return 0;
            }
        }

        public static bool BackspaceDown
        {
            get
            {
                // Any pending touch backspace counts as a press; this getter does not consume the
                // count.
                return (Keyboard.current != null && Keyboard.current.backspaceKey.wasPressedThisFrame)
                       || TouchState.Backspaces > 0;
            }
        }

        // ---- ungated keys ------------------------------------------------
        // Tab, Enter, Backspace and Escape accept input regardless of which
        // per-key object owns the keyboard, so these ignore Free by design.
        public static bool TabPressed
        {
            get { return Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame; }
        }
        public static bool EscapePressed
        {
            get
            {
                return (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                       || TouchState.Escape;
            }
        }
        public static bool EnterPressed
        {
            get
            {
                return (Keyboard.current != null && (Keyboard.current.enterKey.wasPressedThisFrame
                        || Keyboard.current.numpadEnterKey.wasPressedThisFrame))
                       || TouchState.Enter;
            }
        }
        public static bool BackspaceHeld
        {
            get { return Keyboard.current != null && Keyboard.current.backspaceKey.isPressed; }
        }

        // Everything typed since the last call, the keyboard's text followed
        // by the touch pad's, so text entry is device-blind. EnsureHook here
        // attaches the keyboard's text hook the first time a field reads.
        public static string DrainText()
        {
            EnsureHook();
            string fromTouch = TouchState.TakeTyped();
            // Returning early leaves nothing to clear; touch text is already taken either way.
            if (typed.Length == 0) return fromTouch;
            // Keyboard text comes first, so input from both devices in one frame arrives keyboard
            // before touch.
            string s = typed.ToString() + fromTouch;
            typed.Length = 0;
            return s;
        }

        // ---- debug chords (left Ctrl held) -------------------------------
        // 1..9 are Ctrl+F1..F9; the higher codes map to the chords below.
        public const int DebugFoodTest = 12;   // Ctrl+F12: FoodFx lays out items to try
        public const int DebugFoodFeed = 13;   // Ctrl+Shift+F12: FoodFx feeds the nearest crew
        public static bool DebugPressed(int fKey)
        {
            var kb = Keyboard.current;
            // Only the left Ctrl key arms the chords; right Ctrl does not.
            if (kb == null || !kb.leftCtrlKey.isPressed) return false;
            switch (fKey)
            {
                case 1: return kb.f1Key.wasPressedThisFrame;
                case 2: return kb.f2Key.wasPressedThisFrame;
                case 3: return kb.f3Key.wasPressedThisFrame;
                case 4: return kb.f4Key.wasPressedThisFrame;
                case 5: return kb.f5Key.wasPressedThisFrame;
                case 6: return kb.f6Key.wasPressedThisFrame;
                case 7: return kb.f7Key.wasPressedThisFrame;
                case 8: return kb.f8Key.wasPressedThisFrame;
                case 9: return kb.f9Key.wasPressedThisFrame;
                // 11: F11, 12: F12 without Shift, 13: Shift+F12,
                // 14: M, 15: J, 16: K.
                case 11: return kb.f11Key.wasPressedThisFrame;
                // Only left Shift splits F12 into codes 12 and 13; right Shift reads as code 12.
                case 12: return kb.f12Key.wasPressedThisFrame && !kb.leftShiftKey.isPressed;
                case 13: return kb.f12Key.wasPressedThisFrame && kb.leftShiftKey.isPressed;
                case 14: return kb.mKey.wasPressedThisFrame;
                case 15: return kb.jKey.wasPressedThisFrame;
                case 16: return kb.kKey.wasPressedThisFrame;
                // Code 10 and anything outside 1 to 16 never fire.
                default: return false;
            }
        }
    }
}
