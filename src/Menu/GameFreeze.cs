using UnityEngine;
using Enterprise.Player;
using Enterprise.Missions;

namespace Enterprise.Menu
{
    /// <summary>
    /// Game pause: stops time and audio, freezes player input and frees the
    /// cursor for the menu.
    ///
    /// Depth-counted so claims compose: whichever caller lets go first cannot
    /// unfreeze a world someone else still has claimed. Unpausing re-locks
    /// the cursor for flying by mouse.
    /// </summary>
    public static class GameFreeze
    {
        static int depth;
        static float prevScale = 1f;

        public static bool Frozen => depth > 0;

        public static void Push()
        {
            // Only the first claim saves and stops time. Nested claims just count.
            if (depth++ > 0) return;
            // A time scale already at zero is saved as 1, so unpausing never leaves the game stuck
            // frozen.
            prevScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            PlayerController.InputFrozen = true;
            PadInput.KeysCaptured = true;   // keys go to the dialog/menu while frozen
            PadInput.DrainText();           // seal the gap since the last poll
            Tick();
        }

        public static void Pop()
        {
            // An extra Pop with no claim left is ignored, so depth never goes negative.
            if (depth == 0) return;
            if (--depth > 0) return;
            Time.timeScale = prevScale;
            AudioListener.pause = false;
            PlayerController.InputFrozen = false;
            PadInput.KeysCaptured = false;
            // Always re-locks the cursor, even when it was free before the pause.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>Re-assert the free cursor and key capture while frozen, in
        /// case something else changed them. Cheap; call every frame the menu
        /// holds the focus.</summary>
        public static void Tick()
        {
            if (depth == 0) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            PadInput.KeysCaptured = true;
        }
    }
}
