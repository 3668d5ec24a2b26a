/*
 * Builds the in-world controls for a cabin: mini control pads whose buttons work out their look
 * and caption from the cabin's lock and light state, and an office terminal. Every button gets a
 * DeckControl carrying its kind and cabin, and pad buttons also carry their bit. The office's
 * OfficeReadout rewrites its two text columns every half second while the main camera is within 10
 * units. Hail and Report send ship chat lines through the session's NetChat, and do nothing when
 * there is none.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Enterprise.Net;
using Enterprise.Missions;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    // The buttons that go with a cabin: its light panel, its door control, and the office's
    // terminal and status report.
    public static class CabinPanels
    {
        /// <summary>
        /// Passed as the bit argument to LightsOn for the office readout's LIGHTS row.
        /// </summary>
        public const int AllLights = 255;

        /// <summary>
        /// With no Quarters instance this returns false, so lock buttons read LOCK and the readout
        /// shows unlocked.
        /// </summary>
        private static bool Locked(CabinView v)
        {
            return Quarters.Instance != null && Quarters.Instance.IsLocked(v.def.id);
        }

        private static PanelLook LookOf(CabinView v, Btn b)
        {
            switch (b.kind)
            {
                // The two lock buttons share one look and caption: both reflect the cabin's lock state,
                // not the door's motion.
                case DoorControl.LockOutside:
                case DoorControl.LockInside:
                    return Locked(v) ? PanelLook.RedOn : PanelLook.Idle;
                // Each light button reflects only its own bit, so two light buttons on one pad can
                // show different states.
                case DoorControl.Lights:
                    return v.LightsOn(b.bit) ? PanelLook.On : PanelLook.Idle;
                // Comms, report and any other kind stay idle whatever the cabin's state.
                default:
                    return PanelLook.Idle;
            }
        }

        private static string TextOf(CabinView v, Btn b)
        {
            switch (b.kind)
            {
                case DoorControl.LockOutside:
                case DoorControl.LockInside:
                    return Locked(v) ? "UNLOCK" : "LOCK";
                case DoorControl.Lights:
                    // A light button labelled "DESK" reads "DESK\nLIGHTS ON" or "DESK\nLIGHTS
                    // OFF".
                    return b.text + "\n" + (v.LightsOn(b.bit) ? "LIGHTS ON" : "LIGHTS OFF");
                default:
                    return b.text;
            }
        }

        // A cabin's control pad: one button per Btn, each wired to a DeckControl.
        public static MiniPanel Control(CabinView view, Transform parent, string name,
                                        Vector3 pos, float yaw, float width, string title, params Btn[] btns)
        {
            // The pad is sized for exactly btns.Length buttons, and button i goes into slot i.
            MiniPanel p = MiniPanel.Create(parent, name, pos, yaw, width, title, btns.Length);
            for (int i = 0; i < btns.Length; i++)
            {
                Btn b = btns[i];
                // The two-line light caption uses size 34; other buttons use 50.
                int font = b.kind == DoorControl.Lights ? 34 : 50;
                // The initial caption is passed as well as two callbacks, so the panel can re-read
                // look and text later. b is declared inside the loop, so each pair of lambdas
                // keeps its own button.
                DeckControl d = p.AddButton(i, TextOf(view, b), font,
                    () => LookOf(view, b),
                    () => TextOf(view, b)).hit.AddComponent<DeckControl>();

                // The DeckControl on the button's hit object gets the kind, cabin and bit that
                // decide what a press acts on.
                d.kind = b.kind;
                d.cabin = view;
                d.bit = b.bit;
            }
            return p;
        }


        private static NetChat Chat()
        {
            NetSession s = NetSession.Instance;
            // Null when there is no session, which makes Hail and Report silent no-ops.
            return s == null ? null : s.GetComponent<NetChat>();
        }

        // Hail the bridge over ship comms.
        public static void Hail(CabinView v)
        {
            NetChat c = Chat();
            if (c != null) c.SendShip("Hailing the bridge from the " + v.def.label + ".");
        }

        // Status report: condition and power from the ship's link.
        public static void Report(CabinView v)
        {
            NetChat c = Chat();
            if (c == null) return;
            // Only the offline message names the cabin; the full report does not.
            if (!ShipLink.Ready)
            {
                c.SendShip("Status report from the " + v.def.label + ": ship systems offline.");
                return;
            }
            // Any brownout above 0.02 is reported as a brownout, and the readout applies the same
            // threshold.
            string grid = ShipLink.Brownout > 0.02f ? "brownout" : "grid stable";
            c.SendShip("Status report: hull " + Pct(ShipLink.Hull, ShipLink.RefHull) +
                       ", shields " + Pct(ShipLink.Shields, ShipLink.RefShields) +
                       ", " + grid + ", warp " + ShipLink.Warp + ".");
        }

        private static string Pct(float v, float max)
        {
            // Hull 75 of 100 gives 75%. 120 of 100 is clamped to 100%, and a zero or negative
            // reference gives 0%.
            float f = max > 0f ? Mathf.Clamp01(v / max) * 100f : 0f;
            return Mathf.RoundToInt(f) + "%";
        }

        // The office terminal: live ship status left, the room's totals right, hail and report below.
        public static DeckPanel Office(CabinView view, Transform parent, PanelSpec s)
        {
            DeckPanel p = DeckPanel.Create(parent, "OfficeDisplay", s.pos, s.yaw, s.width, s.code, s.title, s.subtitle);
            // Both columns start empty; OfficeReadout fills them on its first Update.
            Text left = p.AddText("", 54, SnwStyle.Text, TextAnchor.MiddleLeft,
                                  new Vector2(-400f, 70f), new Vector2(740f, 360f));
            Text right = p.AddText("", 54, SnwStyle.Text, TextAnchor.MiddleLeft,
                                   new Vector2(400f, 70f), new Vector2(740f, 360f));
            left.lineSpacing = 1.1f;
            right.lineSpacing = 1.1f;

            Btn[] btns = new Btn[] { new Btn("HAIL BRIDGE", DoorControl.Comms), new Btn("STATUS REPORT", DoorControl.Report) };
            for (int i = 0; i < btns.Length; i++)
            {
                Btn b = btns[i];
                // Button i sits at x = (i - 0.5) * 780, which gives -390 and 390. Null callbacks
                // leave the caption fixed, and bit keeps its default of 0.
                DeckControl d = p.AddButton(b.text, new Vector2((i - 0.5f) * 780f, -225f), new Vector2(740f, 130f), 50, null, null)
                    .hit.AddComponent<DeckControl>();
                d.kind = b.kind;
                d.cabin = view;
            }

            // The readout lives on the panel's own object, so it stops updating when the panel is
            // destroyed.
            OfficeReadout r = p.gameObject.AddComponent<OfficeReadout>();
            r.left = left;
            r.right = right;
            r.view = view;
            return p;
        }

        public class OfficeReadout : MonoBehaviour
        {
            public Text left;
            public Text right;
            public CabinView view;
            private float timer;

            private static string Row(string name, string value)
            {
                // Returns one rich-text line with name and value in different colours, and the
                // trailing newline stacks the rows.
                return "<color=#8DB2C8>" + name + "</color>  <color=#9FFFE6>" + value + "</color>\n";
            }

            private void Update()
            {
                // Unscaled time keeps the refresh running when the time scale is zero. The timer
                // starts at 0, so the first frame refreshes.
                timer -= Time.unscaledDeltaTime;
                if (timer > 0f) return;
                timer = 0.5f;

                Camera cam = Camera.main;
                // A squared distance of 100 means 10 units. The timer is already reset, so a far
                // or missing camera is checked again after half a second.
                if (cam == null || (cam.transform.position - transform.position).sqrMagnitude > 100f) return;

                StringBuilder lb = new StringBuilder();
                if (ShipLink.Ready)
                {
                    lb.Append(Row("HULL", Pct(ShipLink.Hull, ShipLink.RefHull)));
                    lb.Append(Row("SHIELDS", Pct(ShipLink.Shields, ShipLink.RefShields)));
                    lb.Append(Row("POWER", ShipLink.Brownout > 0.02f
                        ? "<color=#FF8A8A>BROWNOUT</color>" : "grid stable"));
                    lb.Append(Row("WARP", ShipLink.Warp.ToString()));
                    lb.Append(Row("SPEED", ShipLink.Speed.ToString("0.0")));
                }
                else
                    lb.Append("<color=#8DB2C8>Ship systems offline</color>");
                left.text = lb.ToString();

                NetSession s = NetSession.Instance;
                // Offline or with no session, the count is 1.
                int aboard = s != null && s.IsOnline ? s.Roster.Count : 1;
                // Patients is called only when it has been set; otherwise the count is 0.
                int patients = SickbayHooks.Patients != null ? SickbayHooks.Patients().Count : 0;

                StringBuilder rb = new StringBuilder();
                rb.Append(Row("ABOARD", aboard.ToString()));
                rb.Append(Row("IN SICKBAY", patients.ToString()));
                rb.Append(Row("DOOR", Locked(view) ? "<color=#FF8A8A>LOCKED</color>" : "unlocked"));
                rb.Append(Row("LIGHTS", view.LightsOn(AllLights) ? "on" : "off"));
                right.text = rb.ToString();
            }
        }

        public struct Btn
        {
            public string text;
            public DoorControl kind;
            public int bit;
            /// <summary>
            /// bit defaults to 0 for buttons that are not lights.
            /// </summary>
            public Btn(string text, DoorControl kind, int bit = 0) { this.text = text; this.kind = kind; this.bit = bit; }
        }

        public class PanelSpec
        {
            public Vector3 pos;
            public float yaw;
            /// <summary>
            /// Office reads pos, yaw, width, code, title and subtitle from this spec.
            /// </summary>
            public float width = 0.20f;
            public string code;
            public string title;
            public string subtitle;
            public Btn[] btns;
            public bool office;
        }
    }
}
