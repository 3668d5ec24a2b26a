using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Crew
{
    /// <summary>
    /// Crew initiative: a crew member can ask you something and carry on, instead of always
    /// deciding alone. They ask once; if there is no answer in a while they ask again; if
    /// there is still nothing they go with their own judgment (initiative + traits + a little
    /// randomness). One outstanding question at a time.
    ///
    /// Answers arrive through CrewOrders.AnswerGiven. Questions only run on the host;
    /// a remote client skips them.
    /// </summary>
    public class CrewQuestions : MonoBehaviour
    {
        public static CrewQuestions Instance { get; private set; }

        [Tooltip("Seconds before the crew member asks again, and again before deciding alone.")]
        public float askAgainAfter = 25f;
        public float cooldownPerTopic = 120f;

        private class Q
        {
            public string id;
            public CrewMember asker;
            public string text;
            public System.Action yes;
            public System.Action no;
            public Func<CrewMember, bool> judgment;
            public float at;          // time of the last ask
            public int asks;          // 1 = asked once, 2 = asked again
        }

        private Q current;
        private readonly List<Q> queue = new List<Q>();
        private readonly Dictionary<string, float> lastAsked = new Dictionary<string, float>();
        private bool hooked;
        private readonly System.Random rng = new System.Random();

        public bool Busy { get { return current != null; } }

        void Awake() { Instance = this; }

        void OnDestroy()
        {
            if (hooked && CrewOrders.Instance != null) CrewOrders.Instance.AnswerGiven -= OnAnswer;
        }

        /// <summary>
        /// Ask the captain. Returns true if the question was taken. Only one is "current";
        /// extra ones wait in a short queue (max 3) so a busy episode cannot flood the bridge.
        /// </summary>
        public bool Ask(CrewMember asker, string id, string text, Action yes, Action no, Func<CrewMember, bool> judgment)
        {
            if (asker == null) return false;
            float ls;
            // The cooldown starts when a question is accepted, not when it is answered, so a topic
            // refused here stays refused for cooldownPerTopic seconds even if it never reached the
            // bridge.
            if (lastAsked.TryGetValue(id, out ls) && Time.time - ls < cooldownPerTopic) return false;
            // Duplicate ids are refused whether the copy is current or queued, so one topic never
            // occupies two slots.
            if (current != null && current.id == id) return false;
            for (int i = 0; i < queue.Count; i++) if (queue[i].id == id) return false;
            // The cap of 3 counts only waiting questions; with one current, at most four are held
            // in total.
            if (queue.Count >= 3) return false;
            Q q = new Q();
            q.id = id;
            q.asker = asker;
            q.text = text;
            q.yes = yes;
            q.no = no;
            q.judgment = judgment;
            // Recorded only once the question is really taken, so a refusal for a full queue does
            // not start the cooldown.
            lastAsked[id] = Time.time;
            queue.Add(q);
            return true;
        }

        /// <summary>The crew member's own call when nobody answers: initiative and traits,
        /// with a little randomness.</summary>
        public bool DefaultJudgment(CrewMember c)
        {
            // Each trait adds or subtracts once even if traitA and traitB are equal. Example:
            // initiative 50, Bold and Cautious gives 45, so going ahead happens about 45% of
            // the time; a p of 0 or less never goes ahead, 100 or more always does.
            float p = c.initiative;
            if (c.traitA == CrewTrait.Bold || c.traitB == CrewTrait.Bold) p += 15f;
            if (c.traitA == CrewTrait.Curious || c.traitB == CrewTrait.Curious) p += 10f;
            if (c.traitA == CrewTrait.Ambitious || c.traitB == CrewTrait.Ambitious) p += 10f;
            if (c.traitA == CrewTrait.Cautious || c.traitB == CrewTrait.Cautious) p -= 20f;
            if (c.traitA == CrewTrait.ByTheBook || c.traitB == CrewTrait.ByTheBook) p -= 10f;
            if (c.traitA == CrewTrait.Anxious || c.traitB == CrewTrait.Anxious) p -= 15f;
            return rng.NextDouble() * 100.0 < p;
        }

        void Update()
        {
            // On a remote client nothing is hooked and the queue is never drained, so questions
            // accepted there sit until their slots fill.
            if (CrewManager.Instance != null && CrewManager.Instance.isRemote) return;
            // Hooked lazily because CrewOrders may wake after this component; the flag keeps the
            // handler from being added twice.
            if (!hooked && CrewOrders.Instance != null) { CrewOrders.Instance.AnswerGiven += OnAnswer; hooked = true; }
            if (current == null)
            {
                if (queue.Count == 0) return;
                current = queue[0];
                queue.RemoveAt(0);
                // The timer starts when the question is spoken, not when it was queued, so time
                // spent waiting in the queue does not count.
                current.at = Time.time;
                current.asks = 1;
                Say(current.asker, current.text, ChatKind.Question);
                return;
            }
            // Total silence before the crew member decides is two askAgainAfter periods, 50
            // seconds with the default 25.
            if (Time.time - current.at < askAgainAfter) return;
            if (current.asks == 1)
            {
                current.asks = 2;
                current.at = Time.time;
                Say(current.asker, "Captain? " + current.text, ChatKind.Question);
                return;
            }
            // Nobody answered twice. The crew member decides.
            Q q = current;
            // Cleared before the yes/no action runs, so an action that asks a new question or
            // triggers an answer sees no pending question.
            current = null;
            bool choose = q.judgment != null ? q.judgment(q.asker) : DefaultJudgment(q.asker);
            Say(q.asker, choose ? "No answer, Captain. Using my judgment: going ahead."
                                  : "No answer, Captain. Using my judgment: standing by.", ChatKind.Ack);
            Run(choose ? q.yes : q.no);
        }

        void OnAnswer(bool yes)
        {
            if (current == null)
            {
                if (CrewChat.Instance != null) CrewChat.Instance.SayComputer("Nothing is waiting for an answer, Captain.");
                return;
            }
            Q q = current;
            // Cleared before speaking and running the action for the same reason as the timeout
            // path: a second answer in the same frame gets the "nothing waiting" reply instead of
            // running the action twice.
            current = null;
            Say(q.asker, yes ? "Aye, Captain." : "Understood, standing by.", ChatKind.Ack);
            Run(yes ? q.yes : q.no);
        }

        private static void Run(Action a) { if (a != null) a(); }
        private static void Say(CrewMember c, string text, ChatKind kind)
        {
            // Questions are sent with the last flag set and acknowledgements without it.
            if (CrewChat.Instance != null) CrewChat.Instance.Say(c, text, kind, kind == ChatKind.Question);
        }
    }

    /// <summary>
    /// Episode and Gemini hooks: the missions package raises the Enterprise.Missions.EpisodeHooks
    /// delegates from its own scripts; these handlers here do the visible work and keep the
    /// episode code free of crew and Gemini references.
    /// </summary>
    public static class EpisodeCrewHooks
    {
        /// <summary>
        /// Runs before the first scene loads, so the mission hooks are set before any episode
        /// script can call them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            Enterprise.Missions.EpisodeHooks.NpcSay = (station, line) =>
            {
                // Occupant returns null when the station name is unknown, there is no crew
                // manager, or the player holds the station; in each case the line is dropped.
                CrewMember m = Occupant(station);
                if (m != null && CrewChat.Instance != null) CrewChat.Instance.Say(m, line, ChatKind.Report, false);
            };
            Enterprise.Missions.EpisodeHooks.NpcName = station =>
            {
                CrewMember m = Occupant(station);
                return m != null ? m.DisplayName : null;
            };
            Enterprise.Missions.EpisodeHooks.Competence = station =>
            {
                CrewMember m = Occupant(station);
                // -1 means nobody at that station can be rated.
                return m != null && CrewManager.Instance != null ? CrewManager.Instance.EffectiveSkill(m) : -1f;
            };
            Enterprise.Missions.EpisodeHooks.Morale = (stations, boost) =>
            {
                if (CrewManager.Instance == null) return;
                for (int i = 0; i < stations.Count; i++)
                {
                    CrewMember m = Occupant(stations[i]);
                    // Morale stays within 0 to 100; a negative boost lowers it.
                    if (m != null) m.morale = Mathf.Clamp(m.morale + boost, 0f, 100f);
                }
            };
            Enterprise.Missions.EpisodeHooks.Story = (system, user, done) =>
            {
                GeminiClient gem = GeminiClient.Instance;
                // False tells the episode no story text is coming, so it can use its own text.
                return gem != null && gem.TryStory(system, user, done);
            };
        }

        private static CrewMember Occupant(string key)
        {
            CrewManager mgr = CrewManager.Instance;
            if (mgr == null) return null;
            CrewStation st;
            // Enum.Parse is case sensitive here and throws on an unknown name, which is turned
            // into "no occupant".
            try { st = (CrewStation)Enum.Parse(typeof(CrewStation), key); } catch (Exception) { return null; }
            return mgr.PlayerHolds(st) ? null : mgr.GetOccupant(st);
        }
    }
}
