/*
 * Builds a screen-space overlay panel once in Start, then polls the Tab key every frame to show or
 * hide it. While the panel is visible, it rebuilds a rich-text report from ShipManager.Instance at
 * most every quarter second. Each report reads the current ShipState afresh, so nothing is cached
 * between refreshes.
 */
using Enterprise.Data;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Enterprise.Ship
{
    /// <summary>
    /// A panel showing the ship's hull, shields and each system's state,
    /// condition and power. TAB shows and hides it, so the player can check
    /// how the ship is doing without walking over to a console.
    /// </summary>
    public class ShipStatusScreen : MonoBehaviour
    {
        /// <summary>
        /// Hex colours used inside rich-text color tags.
        /// </summary>
        private const string Orange = "#FF9900", Peach = "#FFCC99", Green = "#66FF99",
                             Amber = "#FFCC33", Red = "#FF5555";

        private GameObject panel;
        private Text label;
        /// <summary>
        /// Unscaled time before which Update skips Refresh while the panel is open.
        /// </summary>
        private float nextRefresh;

        private void Start()
        {
            // BuildUi must run first because Refresh writes to label.
            BuildUi();
            Refresh();
        }

        private void BuildUi()
        {
            GameObject canvas = new GameObject("ShipStatusCanvas");
            canvas.transform.SetParent(transform, false);
            Canvas c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes and offsets below are in units of this 1920x1080 reference and are scaled to
            // the real screen.
            scaler.referenceResolution = new Vector2(1920, 1080);

            panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(canvas.transform, false);
            RectTransform rt = panel.GetComponent<RectTransform>();
            // Pivot and anchors at the top-left corner make anchoredPosition (40, -40) mean 40
            // units right of and 40 below that corner.
            rt.pivot = new Vector2(0, 1);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(40, -40);
            rt.sizeDelta = new Vector2(600, 520);
            panel.AddComponent<Image>().color = new Color(0.03f, 0.03f, 0.08f, 0.85f);

            GameObject textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(panel.transform, false);
            RectTransform trt = textGO.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;  trt.anchorMax = Vector2.one;
            // The text fills the panel with a 24-unit margin on every side.
            trt.offsetMin = new Vector2(24, 24);  trt.offsetMax = new Vector2(-24, -24);
            label = textGO.AddComponent<Text>();
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = 24;
            label.color = Color.white;
            label.alignment = TextAnchor.UpperLeft;
            label.supportRichText = true;
        }

        private bool TogglePressed()
        {
            // While PadInput reports keys as captured, Tab is ignored and the panel keeps its
            // current visibility.
            if (Missions.PadInput.KeysCaptured) return false;
            return Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame;
        }

        private void Update()
        {
            if (TogglePressed())
                panel.SetActive(!panel.activeSelf);

            // Unscaled time keeps refreshing even when Time.timeScale is zero. A refresh at 10.0 s
            // sets the next one to 10.25 s. While hidden, no refresh runs, so reopening after 0.25
            // s updates on the first frame.
            if (panel.activeSelf && Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.25f;
                Refresh();
            }
        }

        private void Refresh()
        {
            ShipManager ship = ShipManager.Instance;
            // Without a ShipManager, a placeholder is shown and no state is read.
            if (ship == null) { label.text = "NO SHIP DATA"; return; }
            ShipState s = ship.State;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine($"<color={Orange}><b>{s.shipName.ToUpper()}</b></color>");
            sb.AppendLine($"<color={Peach}>SHIP STATUS</color>");
            sb.AppendLine();
            // P0 gives a whole percentage, so 0.873 shows as about 87 %.
            sb.AppendLine($"Hull: {s.hull:P0}");
            sb.AppendLine($"Shields: {s.shields:P0}");
            sb.AppendLine();

            foreach (ShipSystemState ss in s.systems)
            {
                // Offline is always Red. Online with integrity 0.4 is Amber, and online with
                // integrity 0.5 or more is Green.
                string colour = !ss.online ? Red : ss.integrity < 0.5f ? Amber : Green;
                string state = ss.online ? "ONLINE" : "OFFLINE";
                sb.AppendLine($"<color={colour}>{ss.displayName}: {state}  {ss.integrity:P0}</color>");
            }

            sb.AppendLine();
            // Speed shows one decimal place and position is rounded to whole numbers.
            sb.AppendLine($"<color={Peach}>Speed {s.speed:0.0}   Position {s.posX:0}, {s.posY:0}, {s.posZ:0}</color>");
            sb.AppendLine($"<color={Orange}>[Tab] show / hide</color>");

            label.text = sb.ToString();
        }
    }
}
