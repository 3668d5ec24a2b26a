/*
 * Polls the keyboard every frame and changes the shared ship directly, doing nothing while there
 * is no ship manager, while keys are captured or on a network client.
 */
using Enterprise.Missions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Enterprise.Ship
{
    /// Testing without the editor: Ctrl+H tears a hole in the hull, Ctrl+Shift+N is a new ship.
    public class ShipDebugKeys : MonoBehaviour
    {
        void Update()
        {
            var mgr = ShipManager.Instance;
            if (mgr == null || PadInput.KeysCaptured || NetGate.IsClient) return;

            // Each press takes 0.10 off the hull, floored at zero: 0.05 becomes 0. Holding Shift
            // as well also counts.
            if (Ctrl() && Pressed('H')) mgr.State.hull = Mathf.Max(0f, mgr.State.hull - 0.10f);
            if (Ctrl() && Shift() && Pressed('N')) mgr.NewGame();
        }

        /// <summary>
        /// Only the left-hand modifier keys count; with no keyboard present both read false.
        /// </summary>
        static bool Ctrl() => Keyboard.current != null && Keyboard.current.leftCtrlKey.isPressed;
        static bool Shift() => Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed;
        static bool Pressed(char c)
        {
            var k = Keyboard.current; if (k == null) return false;
            // Any character other than 'H' reads the N key.
            return c == 'H' ? k.hKey.wasPressedThisFrame : k.nKey.wasPressedThisFrame;
        }
    }
}
