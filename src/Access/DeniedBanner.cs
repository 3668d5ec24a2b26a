using Enterprise.Net;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Access
{
    /// <summary>The big red "ACCESS DENIED" a minigame terminal puts up when you open it and are refused.
    /// One per HUD prefab copy; its text is the StationGate's.</summary>
    public class DeniedBanner
    {
        readonly RectTransform rt;
        readonly Text big, sub;
        readonly string station;

        /// <param name="parent">The minigame HUD canvas.</param>
        /// <param name="stationObjectName">The station's object name, for example "Station_Science".</param>
        public DeniedBanner(RectTransform parent, Font font, string stationObjectName, Vector2 center, float width)
        {
            station = stationObjectName;
            var go = new GameObject("DeniedBanner", typeof(RectTransform));
            rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Pivot and anchors are centred, so `center` is an offset from the middle of the
            // parent.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = center;
            rt.sizeDelta = new Vector2(width, 200f);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.45f, 0.04f, 0.03f, 0.8f);
            // The banner ignores clicks so it never blocks the panel's buttons underneath it.
            bg.raycastTarget = false;

            big = Label(font, 80, new Vector2(0f, 26f), new Vector2(width, 110f));
            sub = Label(font, 34, new Vector2(0f, -56f), new Vector2(width, 50f));
            // Starts hidden; Tick turns it on only while StationGate reports a recent refusal.
            go.SetActive(false);
        }

        Text Label(Font font, int size, Vector2 pos, Vector2 sizeDelta)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(rt, false);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = pos;
            r.sizeDelta = sizeDelta;
            var t = go.AddComponent<Text>();
            t.font = font; t.fontSize = size; t.alignment = TextAnchor.MiddleCenter;
            // Overflow lets long text spill past the box instead of wrapping onto a second line.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.raycastTarget = false;
            t.color = Color.white;
            return t;
        }

        /// <summary>Call from the panel's Update; shows/hides on its own from the StationGate.</summary>
        public void Tick()
        {
            bool show = StationGate.Banner(station, out string title, out string line, out _);
            // SetActive is called only when the state flips, not every frame.
            if (show != rt.gameObject.activeSelf) rt.gameObject.SetActive(show);
            if (!show) return;
            // Moves to the top of its siblings, so it draws over whatever the panel added since.
            rt.SetAsLastSibling();
            big.text = title;
            sub.text = line;
            // a fast pulse, so a red box in the corner of the eye still gets read
            var c = new Color(1f, 1f, 1f, 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 9f));
            big.color = c; sub.color = c;
        }
    }
}
