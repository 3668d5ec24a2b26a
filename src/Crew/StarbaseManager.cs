/*
 * Runs a crew-hiring round at a starbase, kept on this instance only. OpenPosts finds vacated
 * slots, and Request fills Current with three questions and zero to three applicants. Hire or
 * Decline ends the round by clearing Current, and leaving dock also clears it. Each change raises
 * Changed so listeners can redraw. The dock handler is attached lazily in Update, and it is never
 * attached while CrewManager reports itself remote.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Missions;

namespace Enterprise.Crew
{
    /// <summary>
    /// Starfleet Personnel at the station. Requisition crew for a station:
    /// three questions, a reply offering zero to three applicants, and
    /// candidates with real values and a canned answer apiece. The bridge
    /// hires one or none. Local only.
    /// </summary>
    public class StarbaseManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so this points at whichever manager woke most recently.
        /// </summary>
        public static StarbaseManager Instance { get; private set; }
        /// <summary>
        /// Raised when a round opens, when Hire or Decline ends it, and on any dock change,
        /// including ones that leave Current in place.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// One generator feeds every roll here: question choice, applicant count, stations, stats
        /// and answers.
        /// </summary>
        private readonly System.Random rng = new System.Random();
        /// <summary>
        /// Records the dock subscription, so Update adds it only once and OnDestroy removes it only
        /// if it was added.
        /// </summary>
        private bool hooked;

        /// <summary>
        /// False when no dock exists. Request refuses to open a round unless this is true.
        /// </summary>
        public bool Docked
        {
            get
            {
                return StarbaseDock.Instance != null && StarbaseDock.Instance.Docked;
            }
        }
        /// <summary>
        /// Null when no dock exists.
        /// </summary>
        public string StarbaseName
        {
            get
            {
                return StarbaseDock.Instance != null ?
                    StarbaseDock.Instance.StarbaseName : null;
            }
        }
        public Requisition Current { get; private set; }

        /// <summary>
        /// Request keeps three of these by index, and the same index selects the row in Good and
        /// Meh. Row i of those tables must therefore answer question i.
        /// </summary>
        private static readonly string[] Questions = new string[] {
            "Why do you want to serve on the Enterprise?",
            "Tell me about a crisis you handled.",
            "How do you work with a crew?",
            "Where do you see yourself in five years?"
        };
        private static readonly string[][] Good = new string[][] {
            new string[] {
                "I want to be where the most interesting work in "
                + "Starfleet happens, Captain.",
                "My record says I'm ready, and I want to prove it.",
                "This ship goes where it matters. I'd like to help."
            },
            new string[] {
                "A coolant leak on my last posting. I kept my head "
                + "and the crew got home.",
                "Power failure during a survey. We rerouted and "
                + "finished the mission.",
                "A shuttle malfunction. I talked the pilot through "
                + "the landing."
            },
            new string[] {
                "I listen first, then act. Everyone has something "
                + "to teach.",
                "I'm the one who covers shifts so others can rest.",
                "I believe in clear orders and honest feedback."
            },
            new string[] {
                "Running my own department, hopefully on this ship.",
                "Better at the job I do today, and still here.",
                "Wherever Starfleet needs me, but I hope it's here."
            }
        };
        /// <summary>
        /// Rows line up with Questions the same way Good does, with two replies per question.
        /// </summary>
        private static readonly string[][] Meh = new string[][] {
            new string[] {
                "It was this or Starbase 9, Captain.",
                "My transfer request got approved, so here I am."
            },
            new string[] {
                "I once spilled coffee on the main console. Nobody "
                + "died.",
                "There was an incident. It's classified. Mostly."
            },
            new string[] {
                "I mostly keep to myself and do my work.",
                "Fine, I think. People say I'm... direct."
            },
            new string[] {
                "Alive, ideally.",
                "Somewhere with better food."
            }
        };
        /// <summary>
        /// Used whatever the question was, so these lines never depend on the row index.
        /// </summary>
        private static readonly string[] OffTopic = new string[] {
            "I brought my own cat. Is that a problem?",
            "Do the replicators do soup? Real soup?",
            "I have a very good singing voice, if morale needs it.",
            "Sorry, could you repeat the question? I was reading "
            + "my own resume.",
            "I'm allergic to nearly everything, but I'm sure "
            + "it'll be fine.",
            "My cousin served on this ship. He says the coffee is "
            + "terrible.",
            "I once met an admiral at a party. He didn't remember me.",
            "I have a plant. It travels with me."
        };
        private static readonly string[] Odd = new string[] {
            "The stars told me to apply.",
            "I can hear the warp core humming. It likes me.",
            "I'm only here because of a bet."
        };

        /// <summary>
        /// Chosen by applicant count: the three-, two-, one- and none-lists match counts of 3, 2, 1
        /// and 0.
        /// </summary>
        private static readonly string[] ReplyThree = new string[] {
            "Personnel has three applicants for you, Captain.",
            "Three candidates are available. Starfleet makes no "
            + "promises about quality.",
            "We've pulled three files. Good luck."
        };
        private static readonly string[] ReplyTwo = new string[] {
            "Only two applicants could make the transfer.",
            "Two candidates. The third missed the shuttle."
        };
        private static readonly string[] ReplyOne = new string[] {
            "A single candidate is available.",
            "We could only spare one. Take it or leave it."
        };
        private static readonly string[] ReplyNone = new string[] {
            "Nobody is available right now. Try again.",
            "Personnel is short-handed. No candidates today."
        };

        /// <summary>One applicant: the real person underneath the file.</summary>
        public class Candidate
        {
            /// <summary>
            /// The generated person whose stats Request overwrites. Hire hands this same object to
            /// CrewManager, after any mismatch cut has been applied to it.
            /// </summary>
            public CrewMember crew;
            public CrewStation trainedFor;
            /// <summary>
            /// True when the applicant was trained for a different station than the one requested.
            /// In that case Hire scales competence by 0.6.
            /// </summary>
            public bool mismatch;
            /// <summary>
            /// Computed from competence before any mismatch cut. A file value of 85 reads
            /// Exceptional even though that applicant is hired at 51.
            /// </summary>
            public string rating;
            /// <summary>
            /// Holds one answer per question, in the same order as Requisition.questions.
            /// </summary>
            public string[] answers = new string[3];
        }

        /// <summary>A hiring round: three questions, the applicants, the way in.</summary>
        public class Requisition
        {
            public CrewStation station;
            public CrewShift shift;
            /// <summary>
            /// Passed straight through to CrewManager.Hire along with station and shift.
            /// </summary>
            public bool reserve;
            /// <summary>
            /// Used only in the log line that Request writes.
            /// </summary>
            public string label;
            public string[] questions = new string[3];
            public string reply;
            public readonly List<Candidate> candidates = new List<Candidate>();
        }

        /// <summary>An empty post: a slot someone left or died in.</summary>
        public class OpenPost
        {
            public CrewStation station;
            public CrewShift shift;
            /// <summary>
            /// Text such as "&lt;station title&gt;, Night shift  (&lt;name&gt;, lost)", built by
            /// OpenPosts.
            /// </summary>
            public string label;
        }

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// The dock may appear after this object wakes, so Update polls until it can subscribe.
        /// </summary>
        void Update()
        {
            if (CrewManager.Instance != null && CrewManager.Instance.isRemote)
            {
                return;
            }
            if (!hooked && StarbaseDock.Instance != null)
            {
                StarbaseDock.Instance.Changed += OnDockChanged;
                hooked = true;
            }
        }

        void OnDestroy()
        {
            if (hooked && StarbaseDock.Instance != null)
            {
                StarbaseDock.Instance.Changed -= OnDockChanged;
            }
        }

        /// <summary>
        /// Undocking drops any open round, so Hire and Decline find nothing afterwards.
        /// </summary>
        private void OnDockChanged()
        {
            if (!Docked)
            {
                Current = null;
            }
            if (Changed != null)
            {
                Changed();
            }
        }

        /// <summary>
        /// Returns an empty list when there is no CrewManager.
        /// </summary>
        public List<OpenPost> OpenPosts()
        {
            List<OpenPost> list = new List<OpenPost>();
            CrewManager manager = CrewManager.Instance;
            if (manager == null)
            {
                return list;
            }
            // Scans stations in order, four shifts per station. A slot is listed only if Find
            // returns a member there whose status is Dead or Dismissed; a slot with no member at
            // all is skipped.
            for (int s = 0; s < CrewInfo.StationCount; s += 1)
            {
                for (int sh = 0; sh < 4; sh += 1)
                {
                    CrewMember member = manager.Find(
                        (CrewStation)s, (CrewShift)sh);
                    if (member == null ||
                        (member.status != CrewStatus.Dead &&
                         member.status != CrewStatus.Dismissed))
                    {
                        continue;
                    }
                    OpenPost post = new OpenPost();
                    post.station = (CrewStation)s;
                    post.shift = (CrewShift)sh;
                    post.label = CrewInfo.Title(post.station) + ", "
                        + post.shift.ToString() + " shift  ("
                        + member.DisplayName + (member.status
                            == CrewStatus.Dead ? ", lost)"
                            : ", dismissed)");
                    list.Add(post);
                }
            }
            return list;
        }

        /// <summary>
        /// Picks uniformly from the array, which must be non-empty.
        /// </summary>
        private string Pick(string[] a)
        {
            return a[rng.Next(a.Length)];
        }

        /// <summary>
        /// Uses the Box-Muller transform. Because u1 = 1 - NextDouble() lies in (0, 1], Log never
        /// receives zero. With u1 = 1, z is 0 and the result is exactly the mean.
        /// </summary>
        private float Gauss(float mean, float sd)
        {
            double u1 = 1.0 - rng.NextDouble();
            double u2 = rng.NextDouble();
            double z = Math.Sqrt(-2.0 * Math.Log(u1))
                * Math.Cos(2.0 * Math.PI * u2);
            return mean + (float)z * sd;
        }

        /// <summary>
        /// Rounds first, then clamps. For example, with mean 50 and sd 24, z = 2.5 gives 110, which
        /// clamps to 98.
        /// </summary>
        private int GaussInt(float mean, float sd, int lo, int hi)
        {
            return Mathf.Clamp(Mathf.RoundToInt(Gauss(mean, sd)), lo, hi);
        }

        // A dimension (0..100) to the word in the file.
        public static string RatingWord(int competence)
        {
            // The thresholds are inclusive: 70 reads Capable, while 69 reads Adequate.
            if (competence >= 85)
            {
                return "Exceptional";
            }
            if (competence >= 70)
            {
                return "Capable";
            }
            if (competence >= 50)
            {
                return "Adequate";
            }
            if (competence >= 35)
            {
                return "Mediocre";
            }
            return "Poor";
        }

        /// <summary>
        /// Open a post at Personnel. Asks three questions, draws up to
        /// three applicants, and writes each one an answer by luck.
        /// Null when not docked; a new request replaces the current one.
        /// </summary>
        public Requisition Request(CrewStation station, CrewShift shift,
            bool reserve, string label)
        {
            // Returns null when undocked and leaves Current untouched.
            if (!Docked)
            {
                return null;
            }
            Requisition r = new Requisition();
            r.station = station;
            r.shift = shift;
            r.reserve = reserve;
            r.label = label;

            // Three of the four, in order.
            List<int> pick = new List<int> { 0, 1, 2, 3 };
            // Removing one index keeps the other three in ascending order. Dropping 1 leaves
            // questions 0, 2 and 3, and pick[q] later chooses the answer row for question q.
            pick.RemoveAt(rng.Next(pick.Count));
            for (int i = 0; i < 3; i += 1)
            {
                r.questions[i] = Questions[pick[i]];
            }

            // 0-3 applicants; a three offer is the most likely. Most are
            // trained for the station asked for; the rest for any station.
            int roll = rng.Next(100);
            // Maps the roll to a count: 0-59 gives three applicants (60%), 60-79 gives two (20%),
            // 80-91 gives one (12%), and 92-99 gives none (8%).
            int count = roll < 60 ? 3 : roll < 80 ? 2 : roll < 92 ? 1 : 0;
            r.reply = count == 3 ? Pick(ReplyThree)
                : count == 2 ? Pick(ReplyTwo)
                : count == 1 ? Pick(ReplyOne) : Pick(ReplyNone);

            for (int i = 0; i < count; i += 1)
            {
                // Sets the trained station to the one requested 65% of the time. Otherwise the
                // station is drawn uniformly, and that draw can land on the requested station too,
                // so mismatches are fewer than 35%.
                CrewStation trained = rng.NextDouble() < 0.65
                    ? station : (CrewStation)rng.Next(CrewInfo.StationCount);
                // The generator's own values for the fields set below are overwritten, so only its
                // other fields survive.
                CrewMember member = CrewGenerator.Generate(
                    rng, trained, CrewShift.Relief, 0);

                // The file: values straight off bell curves.
                member.competence = GaussInt(50f, 24f, 5, 98);
                member.composure = GaussInt(55f, 22f, 5, 98);
                member.initiative = GaussInt(50f, 25f, 5, 98);
                string[] rank = { "Ens.", "Lt. JG", "Lt.", "Lt. Cdr." };
                member.rank = rank[rng.Next(rank.Length)];
                // Clamps morale to a narrower 40..90 range. Fatigue is uniform over 0..9 because
                // Next's upper bound is exclusive.
                member.morale = GaussInt(65f, 10f, 40, 90);
                member.fatigue = rng.Next(0, 10);

                Candidate c = new Candidate();
                c.crew = member;
                c.trainedFor = trained;
                c.mismatch = trained != station;
                c.rating = RatingWord(member.competence);

                for (int q = 0; q < 3; q += 1)
                {
                    c.answers[q] = Answer(pick[q]);
                }
                r.candidates.Add(c);
            }

            // Replaces any earlier round outright, without logging a decline.
            Current = r;
            if (LogBook.Instance != null)
            {
                LogBook.Instance.AddShip("Crew requested from Starfleet for "
                    + label + ". " + r.reply, false);
            }
            if (Changed != null)
            {
                Changed();
            }
            return r;
        }

        // A good answer, a so-so one, an off-topic remark, or an odd one.
        private string Answer(int q)
        {
            // Splits the roll into 35% good, 25% so-so, 30% off-topic and 10% odd answers.
            int roll = rng.Next(100);
            if (roll < 35)
            {
                return Pick(Good[q]);
            }
            if (roll < 60)
            {
                return Pick(Meh[q]);
            }
            if (roll < 90)
            {
                return Pick(OffTopic);
            }
            return Pick(Odd);
        }

        /// <summary>Enlist one applicant. One trained for another station lands weaker.</summary>
        public CrewMember Hire(int index)
        {
            CrewManager manager = CrewManager.Instance;
            // Returns null and keeps Current when there is no round, no manager, or an index
            // outside the candidate list.
            if (Current == null || manager == null || index < 0
                || index >= Current.candidates.Count)
            {
                return null;
            }
            Candidate c = Current.candidates[index];
            CrewMember member = c.crew;
            if (c.mismatch)
            {
                // Example of the mismatch cut: a competence of 80 becomes 48.
                member.competence = Mathf.RoundToInt(
                    member.competence * 0.6f);
            }
            CrewMember hired = manager.Hire(member, Current.station,
                Current.shift, Current.reserve);
            // Cleared whatever manager.Hire returned, so each round allows at most one hire.
            Current = null;
            if (Changed != null)
            {
                Changed();
            }
            return hired;
        }

        /// <summary>
        /// Does nothing without an open round. Otherwise it logs the refusal, clears Current and
        /// signals Changed.
        /// </summary>
        public void Decline()
        {
            if (Current == null)
            {
                return;
            }
            if (LogBook.Instance != null)
            {
                LogBook.Instance.AddShip("The captain turned down every "
                    + "applicant.", false);
            }
            Current = null;
            if (Changed != null)
            {
                Changed();
            }
        }
    }
}
