/*
 * Draws one other player as a figure in the scene, driven by the position messages handed to Push.
 * Push keeps a short list of timestamped snapshots, and Update replays them InterpDelay seconds
 * late, works out walking speed from the resulting motion, and eases sitting, lying and crouching
 * toward the flags in the latest message. It then poses the figure and rebuilds or places the held
 * items. LateUpdate turns the name tag and speech bubble toward the main camera and sizes the
 * bubble's background to its text. Use Create to make one: it sets the peer, name and division
 * before Build makes the figure, tag and bubble, and the per-frame code relies on all three.
 */
using System.Collections.Generic;
using System.Text;
using Enterprise.Carry;
using Enterprise.Padd;
using Enterprise.Player;
using UnityEngine;

namespace Enterprise.Net
{
    /// <summary>
    /// Another person, seen from this machine.
    ///
    /// They are drawn a fixed fraction of a second behind their clock rather
    /// than at the last position received: between updates nothing arrives, so
    /// rendering on receipt just freezes them at every update and
    /// jumps them forward at the next. Interpolating between two recent
    /// positions costs a little latency and makes them move.
    /// </summary>
    public class RemoteAvatar : MonoBehaviour
    {
        public int Peer { get; private set; }
        public string PlayerName { get; private set; }
        public int Div { get; private set; }
        public PosMsg Last { get { return last; } }

        /// <summary>
        /// Drawing 0.12 s behind means the target time usually falls between two received
        /// snapshots, so Update has a pair to blend.
        /// </summary>
        public const float InterpDelay = 0.12f;   // long enough to straddle a lost update

        static Font font;

        HumanFigure fig;
        Transform label, bubble;
        TextMesh labelText, bubbleText;
        MeshRenderer bubbleTextRenderer;
        Transform bubbleBg;
        float bubbleUntil;
        GameObject itemL, itemR;
        /// <summary>
        /// 0 standing, 1 seated. Update eases it at 2.5 per second, so a full sit takes 0.4 s.
        /// </summary>
        float sit;
        // 0 standing, 1 lying on their back.
        float lie;
        float walkPhase, speed;
        float crouchAmt;

        Vector3 lastPos;

        /// <summary>
        /// t is this machine's Time.time when the message arrived, not a time carried in the
        /// message.
        /// </summary>
        struct Snap { public float t; public Vector3 pos; public float yaw; }

        readonly List<Snap> snaps = new List<Snap>();
        PosMsg last = new PosMsg();
        /// <summary>
        /// Item ids currently built in each hand. UpdateItems compares against them so it only
        /// rebuilds a model when the id changes.
        /// </summary>
        string shownL = "", shownR = "";

        public void Push(PosMsg m, bool snap)
        {
            var s = new Snap { t = Time.time, pos = new Vector3(m.x, m.y, m.z), yaw = m.yaw };
            // Jump instead of blending when the caller asks for it, on the first snapshot, or when
            // the new position is more than 6 units from the previous one. Clearing the list keeps
            // Update from lerping across the jump, and resetting lastPos keeps the jump from
            // reading as a burst of speed.
            if (snap || snaps.Count == 0 || Vector3.Distance(s.pos, snaps[snaps.Count - 1].pos) > 6f)
            {
                snaps.Clear();
                transform.position = s.pos;
                transform.rotation = Quaternion.Euler(0f, s.yaw, 0f);
                lastPos = s.pos;
                if (snap) sit = m.seated ? 1f : 0f;   // a join in the middle of a couch is not a stand up
            }
            snaps.Add(s);
            // Only the newest 20 snapshots are kept, which is enough for any lookback of
            // InterpDelay.
            if (snaps.Count > 20) snaps.RemoveAt(0);
            last = m;
        }

        public void SetTag(string text) { if (labelText != null && labelText.text != text) labelText.text = text; }

        /// <summary>
        /// Wraps at 32 characters and resets alpha to full, because LateUpdate fades the text
        /// during its last second.
        /// </summary>
        public void Say(string text, float seconds)
        {
            bubbleText.text = Wrap(text, 32);
            bubbleText.color = Color.white;
            bubbleUntil = Time.time + seconds;
            bubble.gameObject.SetActive(true);
        }

        void Update()
        {
            if (snaps.Count > 0)
            {
                // Walk from newest to oldest to find the first snapshot at or before the target
                // time, then blend toward the one after it. Example: snapshots at 10.00 and 10.10
                // with target 10.05 give k = 0.5. Past the newest snapshot, k clamps to 1. With a
                // single snapshot the loop never runs and that snapshot is used.
                float target = Time.time - InterpDelay;
                Vector3 p = snaps[snaps.Count - 1].pos;
                float yaw = snaps[snaps.Count - 1].yaw;
                for (int i = snaps.Count - 1; i > 0; i--)
                {
                    if (snaps[i - 1].t <= target)
                    {
                        var a = snaps[i - 1]; var b = snaps[i];
                        float k = b.t > a.t ? Mathf.Clamp01((target - a.t) / (b.t - a.t)) : 1f;
                        p = Vector3.Lerp(a.pos, b.pos, k);
                        yaw = Mathf.LerpAngle(a.yaw, b.yaw, k);
                        break;
                    }
                    if (i == 1) { p = snaps[0].pos; yaw = snaps[0].yaw; }   // newer than us — they stopped
                }
                transform.position = p;
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }

            // Speed comes from motion, not from the message, so it matches the
            // interpolated step rather than the bursty packets.
            Vector3 step = transform.position - lastPos; step.y = 0f;
            lastPos = transform.position;
            // Horizontal speed in units per second, capped at 6. The smoothing factor uses Exp, so
            // it behaves the same at any frame rate. A zero deltaTime, as when paused, counts as
            // standing still.
            float now = Time.deltaTime > 0f ? step.magnitude / Time.deltaTime : 0f;
            speed = Mathf.Lerp(speed, Mathf.Min(now, 6f), 1f - Mathf.Exp(-10f * Time.deltaTime));

            // Lying down on the couch only counts while seated, so it rides
            // along with the seated flag.
            bool lying = last.seated && last.lying;

            // Sitting and lying have exclusive targets. Lying drops sit back to 0 while lie rises
            // at 1.5 per second, about 0.67 s.
            sit = Mathf.MoveTowards(sit, last.seated && !lying ? 1f : 0f, Time.deltaTime * 2.5f);
            lie = Mathf.MoveTowards(lie, lying ? 1f : 0f, Time.deltaTime * 1.5f);
            // Tips the body back by up to 90 degrees about x, smoothstepped so the roll eases in
            // and out.
            if (fig != null && fig.bodyRoot != null)
                fig.bodyRoot.localRotation = Quaternion.Euler(-90f * Mathf.SmoothStep(0f, 1f, lie), 0f, 0f);

            // Crouch is ignored while seated, and it reaches full in about 0.17 s. Crouching
            // lowers the tag and bubble by 0.5.
            crouchAmt = Mathf.MoveTowards(crouchAmt, last.cr && !last.seated ? 1f : 0f, Time.deltaTime * 6f);

            // The tag and the bubble belong over a lying body, not above one
            // metre of empty deck.
            if (label != null) label.localPosition = Vector3.Lerp(new Vector3(0f, 2.05f - 0.5f * crouchAmt, 0f), new Vector3(0f, 0.95f, -0.92f), lie);
            if (bubble != null) bubble.localPosition = Vector3.Lerp(new Vector3(0f, 2.45f - 0.5f * crouchAmt, 0f),
                                                                  new Vector3(0f, 1.35f, -0.92f), lie);
            Pose();
            UpdateItems();
            // The bubble hides itself once the time set by Say has passed.
            if (bubble.gameObject.activeSelf && Time.time > bubbleUntil) bubble.gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Points the label's forward away from the camera, which is the direction a TextMesh
            // needs to read correctly.
            var rot = Quaternion.LookRotation(label.position - cam.transform.position);
            label.rotation = rot;

            float dist = Vector3.Distance(cam.transform.position, label.position);
            // Tags beyond 25 units are hidden.
            label.gameObject.SetActive(dist < 25f);

            if (bubble.gameObject.activeSelf)
            {
                // Sizes the background quad to the scaled text bounds plus a 0.12 by 0.08 margin,
                // and sets it 0.01 behind the text.
                var b = bubbleTextRenderer.localBounds;
                var sc = bubbleText.transform.localScale;
                bubbleBg.localScale = new Vector3(b.size.x * sc.x + 0.12f, b.size.y * sc.y + 0.08f, 1f);
                bubbleBg.localPosition = new Vector3(b.center.x * sc.x, b.center.y * sc.y, 0.01f);
                bubble.rotation = rot;
                // Alpha equals the seconds left, clamped, so the text fades out over its final
                // second.
                float left = bubbleUntil - Time.time;
                var c = bubbleText.color; c.a = Mathf.Clamp01(left);
                bubbleText.color = c;
            }
        }

        void Pose()
        {
            // The same id in both hands means one item held in both hands.
            bool both = !string.IsNullOrEmpty(last.l) && last.l == last.r;
            fig.Animate(speed, sit, bubble != null && bubble.gameObject.activeSelf,
                        !string.IsNullOrEmpty(last.l), last.lr,
                        !string.IsNullOrEmpty(last.r), last.rr, both, crouchAmt);
        }

        void UpdateItems()
        {
            string l = last.l ?? "", r = last.r ?? "";
            bool both = l.Length > 0 && l == r;
            // A two-handed item is built once, in the right slot. Its side is 0 so it sits
            // centred.
            if (both) l = "";
            // Marks a freshly built model, so ShowPortions sets its count without reading the
            // change as something consumed.
            bool builtL = false, builtR = false;
            if (l != shownL)
            {
                if (itemL != null) Object.Destroy(itemL);
                itemL = l.Length > 0 ? BuildItem(l) : null;
                shownL = l;
                builtL = true;
            }
            if (r != shownR)
            {
                if (itemR != null) Object.Destroy(itemR);
                itemR = r.Length > 0 ? BuildItem(r) : null;
                shownR = r;
                builtR = true;
            }
            ShowPortions(itemL, last.lq, builtL);
            ShowPortions(itemR, last.rq, builtR);
            PlaceItem(itemL, -1f, last.lr, false);
            PlaceItem(itemR, both ? 0f : 1f, last.rr, both);
        }

        /// <summary>
        /// Bites, sips and puffs are properties, not animations — the holder
        /// reports them and everybody applies the same drawing.
        /// </summary>
        void ShowPortions(GameObject item, int left, bool fresh)
        {
            // A negative count means the item has no portions to show.
            if (item == null || left < 0) return;
            var c = item.GetComponent<ConsumeVisual>();
            if (c == null) return;
            int was = c.Left;
            c.Apply(left, !fresh);
            // Only a drop on an existing model counts as consumption. It raises the fraction used,
            // for example Total 4 with Left going from 3 to 2 gives 0.25. Max(1, Total) keeps a
            // zero Total from dividing by zero.
            if (!fresh && c.Left < was)
                Consumables.Raise("player:" + Peer, c.Id, (float)(was - c.Left) / Mathf.Max(1, c.Total), c.Info);
        }

        void PlaceItem(GameObject item, float side, bool raised, bool both)
        {
            if (item == null) return;
            var xf = item.transform;
            // Held items hang off the pelvis, or off bodyRoot when there is no pelvis.
            if (xf.parent != fig.pelvis)
                xf.SetParent(fig.pelvis != null ? fig.pelvis : fig.bodyRoot, false);
            // side is -1 for the left hand and +1 for the right. Raised items come higher and
            // further forward and tilt more steeply, and the pose is eased toward each frame.
            var to = raised ? new Vector3(0.2f * side, 0.24f, 0.5f) : new Vector3(0.25f * side, 0.04f, 0.37f);
            var rot = Quaternion.Euler(raised ? -55f : -20f, both ? 0f : -10f * side, 0f);
            float k = 1f - Mathf.Exp(-10f * Time.deltaTime);
            xf.localPosition = Vector3.Lerp(xf.localPosition, to, k);
            xf.localRotation = Quaternion.Slerp(xf.localRotation, rot, k);
        }

        static GameObject BuildItem(string itemId)
        {
            // A PADD gets its own model with a blue glow. Other ids try the replicator catalogue,
            // and anything still unbuilt falls back to the box below.
            if (itemId == "padd")
            {
                var m = PaddModel.Build("Held_PADD", out var mat);
                mat.SetColor("_EmissionColor", new Color(0.25f, 0.55f, 1f) * 0.6f);
                return m;
            }
            var built = Replicables.Build(itemId);
            if (built != null) return built;
            // Anything else held is drawn as a plain grey box.
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(box.GetComponent<Collider>());
            box.name = "Held_" + itemId;
            box.transform.localScale = new Vector3(0.15f, 0.1f, 0.2f);
            box.GetComponent<Renderer>().sharedMaterial = PaddModel.Mat(new Color(0.5f, 0.5f, 0.55f));
            return box;
        }

        public static RemoteAvatar Create(NetPlayer info, Transform parent)
        {
            var go = new GameObject("Player_" + info.peer + "_" + info.name);
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<RemoteAvatar>();
            a.Peer = info.peer; a.PlayerName = info.name;
            // Medical roles are drawn under the Sciences division.
            a.Div = Profiles.DivOf(info);
            a.Build();
            a.SetTag(Profiles.Tag(info));
            return a;
        }

        void Build()
        {
            // The font is static, loaded once and shared by every avatar.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            var div = Divisions.Of(Div);
            // The same skeleton and the same joint sizes as everybody else, in
            // the default skin and hair.
            fig = HumanFigure.Build(transform, div, HumanFigure.DefaultSkin, HumanFigure.DefaultHair);

            label = new GameObject("Name").transform;
            label.SetParent(transform, false);
            label.localPosition = new Vector3(0f, 2.05f, 0f);
            // The tag starts as the bare name. Create replaces it straight after with the
            // rank-prefixed Tag.
            labelText = Text3D(label, PlayerName, 64, 0.022f, div);

            bubble = new GameObject("Bubble").transform;
            bubble.SetParent(transform, false);
            bubble.localPosition = new Vector3(0f, 2.45f, 0f);
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(bubble, false);
            bubbleText = Text3D(textGo.transform, "", 64, 0.018f, Color.white);
            bubbleTextRenderer = textGo.GetComponent<MeshRenderer>();

            var bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(bg.GetComponent<Collider>());
            bg.name = "Background";
            bg.transform.SetParent(bubble, false);
            bg.GetComponent<Renderer>().sharedMaterial = PaddModel.Mat(new Color(0.03f, 0.03f, 0.05f));
            bubbleBg = bg.transform;
            // The bubble stays hidden until Say shows it.
            bubble.gameObject.SetActive(false);
        }

        static TextMesh Text3D(Transform t, string text, int size, float charSize, Color c)
        {
            var tm = t.gameObject.AddComponent<TextMesh>();
            tm.text = text; tm.fontSize = size; tm.characterSize = charSize;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
            tm.color = c;
            if (font != null)
            {
                tm.font = font;
                t.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }
            return tm;
        }

        // TextMesh does not wrap, so break long remarks into short lines
        // ourselves.
        static string Wrap(string s, int width)
        {
            // Greedy wrap on spaces. A word that would push the line past width starts a new line,
            // for example 28 characters plus a space and a 5-letter word is 34, more than 32. A
            // word longer than width keeps a line to itself, unbroken.
            var sb = new StringBuilder();
            int line = 0;
            foreach (var w in s.Split(' '))
            {
                if (line > 0 && line + 1 + w.Length > width) { sb.Append('\n'); line = 0; }
                else if (line > 0) { sb.Append(' '); line++; }
                sb.Append(w); line += w.Length;
            }
            return sb.ToString();
        }
    }
}
