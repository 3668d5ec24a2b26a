/*
 * Init must run before Add, AddLine or the first Update, all of which use the canvas it creates;
 * DoorLook.Plate calls it straight after adding the component. Text positions and sizes are in
 * canvas units, where 800 units span the plate's width in metres. Update rechecks the camera
 * distance every 0.25–0.3 s and toggles the canvas only when the result changes.
 */
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Data;

namespace Enterprise.Deck
{
    // World-space text plate: an 800-unit-wide canvas scaled to the given
    // width, shown only while the main camera is within Near.
    public class LookPlate : MonoBehaviour
    {
        public static readonly Color TextColor = new Color(1f, 0.93f, 0.8f);
        const float Near = 8f;
        static Font font;
        static Font F
        {
            get {
                // Loaded once and shared by all plates.
                if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        GameObject canvasGo;
        Canvas canvas;
        float timer;
        float scale;
        Vector2 size;

        public void Init(float width, float height)
        {
            // Height keeps the plate's aspect. For width 0.4 and height 0.1, the canvas is 800 ×
            // 200 units at scale 0.0005.
            size  = new Vector2(800f, 800f * height / width);
            scale = width / 800f;
            canvasGo = new GameObject("Screen", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);
            canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var s = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            // Raises the resolution at which the canvas's dynamic text is rendered.
            s.dynamicPixelsPerUnit = 3f;
            var rt = (RectTransform)canvasGo.transform;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one * scale;
            // Stays hidden until Update finds the camera within Near.
            canvasGo.SetActive(false);
        }

        public Text Add(string s, int fontSize, Color c, Vector2 pos,
                        Vector2 box, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(canvasGo.transform, false);
            // Centred anchors and pivot make pos an offset from the plate centre. With overflow on
            // both axes, box sets only the alignment frame and text is never wrapped or clipped.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            var t = go.AddComponent<Text>();
            t.font = F;
            t.fontSize = fontSize;
            t.color = c;
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.supportRichText = true;
            t.text = s;
            return t;
        }

        public void AddLine(Vector2 pos, float width, Color c)
        {
            var go = new GameObject("Line", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(canvasGo.transform, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.anchoredPosition = pos;
            // Three canvas units thick; on a 0.4 m plate that is 0.0015 m.
            rt.sizeDelta = new Vector2(width, 3f);
            var i = go.AddComponent<Image>();
            i.color = c;
            i.raycastTarget = false;
        }

        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            // The random extra delay spreads plates created together across different frames.
            timer = 0.25f + Random.value * 0.05f;
            var cam = Camera.main;
            bool near = cam != null &&
                (cam.transform.position - transform.position).sqrMagnitude < Near * Near;
            if (near != canvasGo.activeSelf) {
                canvasGo.SetActive(near);
                // Points the canvas at whichever camera is main when it appears.
                if (near) canvas.worldCamera = cam;
            }
        }
    }
}
