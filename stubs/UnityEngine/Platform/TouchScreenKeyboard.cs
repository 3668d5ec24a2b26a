// Stand-in for Unity (UnityEngine): TouchScreenKeyboard. A Linux player has no on-screen keyboard: isSupported is false and the
// keyboard returned by Open shows nothing and never receives text.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType
    {
        Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5,
        NamePhonePad = 6, EmailAddress = 7, Social = 9, Search = 10, DecimalPad = 11, OneTimeCode = 12,
    }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }

        public static bool isSupported => false;

        TouchScreenKeyboard(string text) { this.text = text ?? ""; active = true; }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection)
            => new TouchScreenKeyboard(text);

        public string text { get; set; }
        public bool active { get; set; }
        public Status status => active ? Status.Visible : Status.LostFocus;
    }
}
