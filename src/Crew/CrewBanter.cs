/*
 * Starts short two-line exchanges between crew members at random intervals while chatter is
 * allowed and the ship is calm. Update first runs any queued replies that are due, then, on a
 * randomized timer set by CrewChat's chattiness, calls TryBanter. TryBanter picks two officers on
 * the same deck and derives a mood from their relationship, morale and fatigue. It then either
 * asks GeminiClient for the lines or fills a template for that mood. Speak has the first officer
 * talk at once and queues the reply in the later list, delayed by the first line's length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Enterprise.Crew
{
    /// <summary>
    /// Occasional small talk between crew while the bridge is quiet.
    /// Lines come from templates by default; with Gemini configured,
    /// some exchanges are generated instead. Quiet chattiness turns
    /// banter off; Chatty makes it more frequent.
    /// </summary>
    public class CrewBanter : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently woken instance is the one exposed.
        /// </summary>
        public static CrewBanter Instance { get; private set; }

        public bool banterEnabled = true;
        /// <summary>
        /// Compared against a fresh random draw on each attempt, so 0.25 sends about one attempt in
        /// four to GeminiClient when it permits.
        /// </summary>
        [Tooltip("Chance that an exchange is asked from Gemini (when a key is set and limits allow).")]
        [Range(0f, 1f)] public float geminiChance = 0.25f;

        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Pending actions paired with the Time.time at which they run; Speak adds the second
        /// speaker's reply here.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Time.time of the next banter attempt; 0 means none is scheduled yet.
        /// </summary>
        private float next;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // In a remote session nothing here runs, including queued replies, which stay pending
            // until the session is no longer remote.
            if (CrewManager.Instance != null && CrewManager.Instance.isRemote) return;
            // Iterates backwards so due entries can be removed without skipping any; each action
            // is removed before it runs, so one that queues another only appends past the current
            // index.
            for (int i = later.Count - 1; i >= 0; i--)
                if (Time.time >= later[i].Key)
                {
                    var a = later[i].Value;
                    later.RemoveAt(i);
                    a();
                }

            CrewChat chat = CrewChat.Instance;
            CrewManager cm = CrewManager.Instance;
            if (!banterEnabled || chat == null || cm == null || chat.chattiness == Chattiness.Quiet) return;
            // The first attempt comes after half a normal interval, for example 90 to 180 seconds
            // for any chattiness other than Chatty.
            if (next <= 0f) next = Time.time + Interval(chat) * 0.5f;
            if (Time.time < next) return;
            // The timer advances before TryBanter, so an attempt that bails out still waits a full
            // interval.
            next = Time.time + Interval(chat);

            TryBanter(chat, cm);
        }

        private float Interval(CrewChat chat)
        {
            // Chatty gives 45 to 110 seconds between attempts; otherwise 180 to 360 seconds.
            return chat.chattiness == Chattiness.Chatty
                ? 45f + (float)rng.NextDouble() * 65f
                : 180f + (float)rng.NextDouble() * 180f;
        }

        // ---- Context ----

        private static string Last(CrewMember c)
        {
            // Rank plus the last space-separated word of the name; a three-word name keeps only
            // its third word.
            string[] parts = c.name.Split(' ');
            return c.rank + " " + parts[parts.Length - 1];
        }

        /// <summary>
        /// Only a's list is searched, so Relation(a, b) and Relation(b, a) can differ; 0 means no
        /// entry.
        /// </summary>
        private static int Relation(CrewMember a, CrewMember b)
        {
            for (int i = 0; i < a.relations.Count; i++)
                if (a.relations[i].otherId == b.id) return a.relations[i].value;
            return 0;
        }

        private void TryBanter(CrewChat chat, CrewManager cm)
        {
            if (cm.Data.alert == ShipAlert.Red) return;                 // nobody chats on red alert
            // No banter while a crew question is pending, or within six seconds of the last order.
            if (CrewQuestions.Instance != null && CrewQuestions.Instance.Busy) return;
            if (CrewOrders.Instance != null && Time.time - CrewOrders.Instance.LastOrderTime < 6f) return;

            // Both speakers must share a deck; the bridge is preferred when both decks qualify.
            var pool = new List<CrewMember>();
            // Stations the player holds are skipped so the player is never a speaker, and empty
            // stations add nobody.
            foreach (CrewStation st in Enum.GetValues(typeof(CrewStation)))
            {
                if (cm.PlayerHolds(st)) continue;
                CrewMember m = cm.GetOccupant(st);
                if (m != null) pool.Add(m);
            }
            var bridge = pool.FindAll(x => CrewHearing.DeckGroup(x.station) == 0);
            var eng = pool.FindAll(x => CrewHearing.DeckGroup(x.station) == 1);
            // When both decks have two or more officers, the bridge wins 80 percent of the time;
            // with fewer than two on each, this round is skipped.
            if (bridge.Count >= 2 && (eng.Count < 2 || rng.NextDouble() < 0.8)) pool = bridge;
            else if (eng.Count >= 2) pool = eng;
            else return;

            CrewMember a = pool[rng.Next(pool.Count)];
            CrewMember b = null;
            // Bias toward someone this one actually has a bond with.
            if (rng.NextDouble() < 0.6)
            {
                // Collects the pool members that a has a relation entry for.
                var bonded = new List<CrewMember>();
                for (int i = 0; i < a.relations.Count; i++)
                    foreach (CrewMember m in pool)
                        if (m != a && m.id == a.relations[i].otherId) bonded.Add(m);
                if (bonded.Count > 0) b = bonded[rng.Next(bonded.Count)];
            }
            while (b == null || b == a) b = pool[rng.Next(pool.Count)];

            int rel = Relation(a, b);
            float morale = (a.morale + b.morale) * 0.5f;
            float fatigue = (a.fatigue + b.fatigue) * 0.5f;
            // Tired and low morale each apply only on a coin flip once their threshold is passed,
            // and are checked before relationship; average fatigue 70, morale 50 and relation 30
            // gives Tired half the time and Friendly otherwise.
            Mood mood = fatigue > 65f && rng.NextDouble() < 0.5f ? Mood.Tired
                      : morale < 35f && rng.NextDouble() < 0.5f ? Mood.LowMorale
                      : rel >= 25 ? Mood.Friendly
                      : rel <= -15 ? Mood.Tense
                      : Mood.Neutral;

            // Optional Gemini exchange.
            GeminiClient gem = GeminiClient.Instance;
            if (gem != null && gem.CanBanter && rng.NextDouble() < geminiChance)
            {
                CrewMember fa = a, fb = b;
                Mood fm = mood;
                // If RequestBanter returns false the request was not taken, and the template below
                // is used at once; when it is taken, the callback speaks the returned pair, or
                // uses a template for the same mood if lineA is null.
                if (gem.RequestBanter(Context(fa, fb, rel, morale, fatigue, fm, cm),
                    (lineA, lineB) =>
                    {
                        if (lineA != null) Speak(fa, fb, lineA, lineB);
                        else SpeakTemplate(fa, fb, fm);
                    }))
                    return;
            }

            SpeakTemplate(a, b, mood);
        }

        private void SpeakTemplate(CrewMember a, CrewMember b, Mood mood)
        {
            string[][] pool;
            switch (mood)
            {
                case Mood.Friendly: pool = Friendly; break;
                case Mood.Tense: pool = Tense; break;
                case Mood.Tired: pool = Tired; break;
                case Mood.LowMorale: pool = LowMorale; break;
                default: pool = Neutral; break;
            }
            // Index 0 is A's line and index 1 is B's, with {A} and {B} replaced by each speaker's
            // rank and last name.
            string[] ex = pool[rng.Next(pool.Length)];
            Speak(a, b, ex[0].Replace("{A}", Last(a)).Replace("{B}", Last(b)),
                        ex[1].Replace("{A}", Last(a)).Replace("{B}", Last(b)));
        }

        private void Speak(CrewMember a, CrewMember b, string lineA, string lineB)
        {
            CrewChat chat = CrewChat.Instance;
            if (chat == null) return;
            chat.Say(a, lineA, ChatKind.Banter, false);
            // The reply delay grows with the first line: a 40-character line waits 2.4 + 1.8 = 4.2
            // seconds.
            float wait = 2.4f + lineA.Length * 0.045f;
            later.Add(new KeyValuePair<float, System.Action>(Time.time + wait, () =>
            {
                // CrewChat is checked again at reply time because the reply runs later.
                if (CrewChat.Instance != null) CrewChat.Instance.Say(b, lineB, ChatKind.Banter, false);
            }));
        }

        private static string Context(CrewMember a, CrewMember b, int rel,
                                      float morale, float fatigue, Mood mood, CrewManager cm)
        {
            // Builds the prompt text from both officers' short names, species, station titles and
            // two traits, a relationship band using the same 25 and -15 thresholds as the mood
            // choice, rounded morale and fatigue, shift, alert, and the mission title when there
            // is one.
            var sb = new StringBuilder();
            sb.Append("Officer A: ").Append(Last(a)).Append(", ").Append(a.species).Append(", ")
              .Append(CrewInfo.Title(a.station)).Append(", traits ").Append(a.traitA).Append(" and ")
              .Append(a.traitB).Append(".\n");
            sb.Append("Officer B: ").Append(Last(b)).Append(", ").Append(b.species).Append(", ")
              .Append(CrewInfo.Title(b.station)).Append(", traits ").Append(b.traitA).Append(" and ")
              .Append(b.traitB).Append(".\n");
            sb.Append("Relationship: ").Append(rel >= 25 ? "good friends" : rel <= -15 ? "tense, they do not get along" : "colleagues").Append(".\n");
            sb.Append("Mood on the bridge: ").Append(mood).Append(" (average morale ")
              .Append(Mathf.RoundToInt(morale)).Append(" of 100, fatigue ").Append(Mathf.RoundToInt(fatigue)).Append(" of 100).\n");
            sb.Append("Situation: ").Append(cm.CurrentShift).Append(" shift, alert level ")
              .Append(cm.Data.alert.ToString().ToLowerInvariant()).Append(".");
            var mission = Missions.MissionManager.Instance;
            if (mission != null && mission.Current != null) sb.Append(" The ship is on a mission: ").Append(mission.Current.title).Append(".");
            sb.Append("\nWrite one short exchange: A speaks, B replies. Use their names naturally if it fits.");
            return sb.ToString();
        }

        /// <summary>
        /// Chooses the template table SpeakTemplate draws from; Neutral is also its default.
        /// </summary>
        private enum Mood { Friendly, Neutral, Tense, Tired, LowMorale }

        /// <summary>
        /// Each entry is an A line and a B reply; {A} and {B} are placeholders filled by
        /// SpeakTemplate.
        /// </summary>
        private static readonly string[][] Friendly =
        {
            new[] { "{B}, did you ever finish that book I lent you?", "Chapter nine. No spoilers, {A}." },
            new[] { "Gamma shift left a note on my console. It just says 'sorry about the smell'.", "I will never ask, {A}. Never." },
            new[] { "I'm bringing something from the replicator for the shift change. A surprise.", "That's what I'm afraid of." },
            new[] { "You're humming again, {B}.", "Am I? It's been stuck in my head all week." },
            new[] { "Remind me to thank you for covering my shift.", "You owe me two, actually." },
            new[] { "Honestly, this is the best crew I've served with.", "Careful, {A}. The captain might be listening." },
            new[] { "I saved you a seat in the mess hall.", "You are a lifesaver, {A}." },
        };

        private static readonly string[][] Neutral =
        {
            new[] { "Anything on your board, {B}?", "Nothing. Quiet. Almost suspiciously quiet." },
            new[] { "How long until the shift change?", "Not long enough for a proper break." },
            new[] { "Is it warm in here, or is it just me?", "Just you. Environmental controls are fine." },
            new[] { "Did you read the latest Starfleet bulletin?", "I skimmed it. Mostly regulations." },
            new[] { "I could go for a hot meal right now.", "Rations after the shift, {A}." },
            new[] { "Have you seen the stars from the observation lounge lately?", "I keep meaning to." },
            new[] { "Another quiet watch.", "Enjoy it while it lasts." },
        };

        private static readonly string[][] Tense =
        {
            new[] { "{B}, that was supposed to be logged yesterday.", "And you were supposed to ask nicely." },
            new[] { "Some of us actually read the manual.", "Some of us actually fly the ship." },
            new[] { "I'd rather not discuss it here, {B}.", "Then why bring it up at all?" },
            new[] { "You always do this.", "Do what, exactly?" },
            new[] { "Please keep out of my station, {B}.", "Please stop leaving it in such a mess." },
            new[] { "Noted. Again.", "Good. Keep noting." },
        };

        private static readonly string[][] Tired =
        {
            new[] { "How many hours has it been?", "I stopped counting around the third coffee." },
            new[] { "I think I just fell asleep with my eyes open.", "You did. For about a minute." },
            new[] { "If I see one more blinking status light...", "Then blink back at it." },
            new[] { "Remind me why we chose this career.", "The view, {A}. Mostly the view." },
        };

        private static readonly string[][] LowMorale =
        {
            new[] { "Does the ship feel quiet in the wrong way to you?", "It's been that way for days." },
            new[] { "I miss how things used to be.", "We all do. Keep your head down." },
            new[] { "Do you think the captain notices?", "The captain notices everything. That's the problem." },
            new[] { "Nobody laughs at my jokes anymore.", "They weren't that good before, {A}." },
        };
    }
}
