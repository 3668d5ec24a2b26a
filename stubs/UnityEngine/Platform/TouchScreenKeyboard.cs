// Stand-in for Unity (UnityEngine): TouchScreenKeyboard. A Linux player has no on-screen keyboard: the keyboard returned
// by Open shows nothing and never receives text.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default = 0 }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }

        TouchScreenKeyboard(string text) { this.text = text ?? ""; active = true; }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection)
            => new TouchScreenKeyboard(text);

        public string text { get; set; }
        public bool active { get; set; }
        public Status status => active ? Status.Visible : Status.LostFocus;
    }
}
