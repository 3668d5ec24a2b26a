/*
 * Shows spoken lines as colored subtitles at the bottom of the screen and keeps a bounded
 * transcript. Every public speaking method passes its line to Add. Add stamps the line with time
 * and stardate, and stores and displays it only if CrewHearing finds it audible. It may also write
 * the line to the ship's log, then raises LineSpoken for heard and unheard lines alike. Update
 * drops expired subtitles each frame and rebuilds the text from what remains.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Enterprise.Missions;
using Enterprise.Padd;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Crew
{
    /// <summary>
    /// The Star Trek barks: officers speak to the captain and to each other
    /// as subtitle lines. Color = division (gold command, blue ops/sci,
    /// red medical/security/tech). Every line is also stardated and can go
    /// into the ship's log. Built on its own overlay canvas.
    /// </summary>
    public class CrewChat : MonoBehaviour
    {
        public static CrewChat Instance { get; private set; }

        [Tooltip("How much the crew talk about their duties on their own.")]
        public Chattiness chattiness = Chattiness.Chatty;
        public int maxVisibleLines = 4;
        public int maxTranscript = 150;
        /// <summary>
        /// Once Count passes maxTranscript the oldest lines are dropped first.
        /// </summary>
        public readonly List<ChatLine> Transcript = new List<ChatLine>();

        /// <summary>
        /// Raised for every line Add accepts, including those CrewHearing rules inaudible.
        /// </summary>
        public event Action<ChatLine> LineSpoken;
        private Text subtitle;
        private readonly List<Live> live = new List<Live>();

        /// <summary>
        /// When true, only lines arriving through AddRemote are accepted; local lines are dropped
        /// before reaching the transcript, the log or LineSpoken.
        /// </summary>
        public static bool RemoteOnly = false;

        /// <summary>
        /// A subtitle entry: preformatted rich text and the Time.time at which it expires.
        /// </summary>
        private class Live { public string rich; public float until; }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            UiKit.InitFont();
            var cv = new GameObject("ChatCanvas");
            cv.transform.SetParent(transform, false);
            var canvas = cv.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Decides stacking against other overlay canvases; higher orders draw on top.
            canvas.sortingOrder = 49;
            var scaler = cv.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1920 by 1080 reference, weighting width and height equally.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var go = new GameObject("Subtitles", typeof(RectTransform));
            go.transform.SetParent(cv.transform, false);
            var rt = (RectTransform)go.transform;
            // Pinned at bottom center, 24 units up; with lower-center alignment and vertical
            // overflow, extra lines grow upward.
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 24f);
            rt.sizeDelta = new Vector2(1400f, 150f);
            subtitle = go.AddComponent<Text>();
            subtitle.font = UiKit.font;
            subtitle.fontSize = 26;
            subtitle.alignment = TextAnchor.LowerCenter;
            subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            subtitle.verticalOverflow = VerticalWrapMode.Overflow;
            subtitle.supportRichText = true;
            subtitle.raycastTarget = false;
            var sh = go.AddComponent<Shadow>();
            sh.effectDistance = new Vector2(2f, -2f);
        }

        // ---- Naming ----

        public static string ShortName(CrewMember c)
        {
            // Rank plus the last word of the name, or "?" for a missing member.
            if (c == null) return "?";
            string[] parts = c.name.Split(' ');
            return c.rank + " " + parts[parts.Length - 1];
        }

        private static string ColorFor(ChatLine l)
        {
            // Captain, computer and concern kinds override division colors; other lines without a
            // crew member get a gray-blue, and crew lines take their station's division color,
            // with every division other than Command and Sciences shown red.
            switch (l.kind)
            {
                case ChatKind.Captain: return "#FFFFFF";
                case ChatKind.Computer: return "#9EE6D8";
                case ChatKind.Concern: return "#FFB347";
            }
            if (l.crew == null) return "#C8D2E8";
            switch (CrewInfo.DivisionOf(l.crew.station))
            {
                case CrewDivision.Command: return "#F2D06B";    // gold
                case CrewDivision.Sciences: return "#7FB4FF";   // blue
                default: return "#FF8F80";                      // red
            }
        }

        public static string ColorHex(ChatLine l)
        {
            return ColorFor(l);
        }

        // ---- Adding lines ----

        public void Say(CrewMember c, string text, ChatKind kind, bool logToShip)
        {
            if (c == null || string.IsNullOrEmpty(text)) return;
            // The label is the short name with the job in parentheses, or the station title when
            // the job is empty.
            Add(ShortName(c) + " (" + (string.IsNullOrEmpty(c.job) ? CrewInfo.Title(c.station) : c.job) + ")",
                text, kind, c, logToShip);
        }

        public void SayComputer(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Add("Computer", text, ChatKind.Computer, null, false);
        }

        public void SayCaptain(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Add("Captain", text, ChatKind.Captain, null, false);
        }

        public void SayAs(string speaker, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Lines from any named speaker reuse the Captain kind, and so its white color.
            Add(speaker, text, ChatKind.Captain, null, false);
        }

        public void AddRemote(string speaker, string text, ChatKind kind, CrewMember crew)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Only this path passes remote as true, so it still works while RemoteOnly is set;
            // remote lines are never written to the ship's log.
            Add(speaker, text, kind, crew, false, true);
        }

        private void Add(string speaker, string text, ChatKind kind, CrewMember crew, bool logToShip, bool remote = false)
        {
            if (RemoteOnly && !remote) return;
            var line = new ChatLine
            {
                speaker = speaker,
                text = text,
                kind = kind,
                crew = crew,
                time = Time.time,
                stardate = GameClock.Stardate()
            };
            // Inaudible lines skip the transcript and subtitles but can still be logged and still
            // raise LineSpoken.
            if (CrewHearing.Audible(line))
            {
                Transcript.Add(line);
                while (Transcript.Count > maxTranscript) Transcript.RemoveAt(0);

                var entry = new Live
                {
                    rich = "<b><color=" + ColorFor(line) + ">" + UiKit.Esc(speaker) + ":</color></b> " + UiKit.Esc(text),
                    until = Time.time + 2.8f + text.Length * 0.045f
                };
                live.Add(entry);
                while (live.Count > maxVisibleLines) live.RemoveAt(0);
            }

            if (logToShip && LogBook.Instance != null)
                LogBook.Instance.AddShip(speaker + ": " + text, kind == ChatKind.Concern);

            if (LineSpoken != null) LineSpoken(line);
        }

        private void Update()
        {
            if (subtitle == null) return;
            // Iterates backwards so removing expired entries skips none.
            for (int i = live.Count - 1; i >= 0; i--)
                if (Time.time > live[i].until) live.RemoveAt(i);
            var sb = new StringBuilder();
            for (int i = 0; i < live.Count; i++)
            {
                if (i > 0) sb.Append('\n');
                sb.Append(live[i].rich);
            }
            subtitle.text = sb.ToString();
        }
    }
}
