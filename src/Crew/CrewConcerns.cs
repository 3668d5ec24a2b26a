using System;
using System.Collections.Generic;

namespace Enterprise.Crew
{
    /// <summary>
    /// Voiced disagreement and asked-for recommendations.
    ///
    /// A real officer's read on a bad idea is stubborn (they think it is a
    /// bad idea) or general (something is off). Either way they still salute
    /// and obey - they never refuse, and nothing here reads the player's
    /// intent. The read is pure crew state: traits, fatigue, morale. It never
    /// sees who is driving.
    /// </summary>
    public static class CrewConcerns
    {
        private static bool Has(CrewMember c, CrewTrait t)
        {
            return c.traitA == t || c.traitB == t;
        }

        private static string Pick(Random r, params string[] options)
        {
            return options[r.Next(options.Length)];
        }

        /// <summary>Risk the officer needs to see before voicing the specific
        /// concern. Bold officers are rarely bothered by anything.</summary>
        private static float RiskThreshold(CrewMember c)
        {
            // Checked in this order, so an officer holding two traits gets the first match:
            // Anxious before Cautious, and Bold last, so Bold paired with any of the other three
            // never gets the 0.60 threshold.
            if (Has(c, CrewTrait.Anxious)) return 0.10f;
            if (Has(c, CrewTrait.Cautious)) return 0.15f;
            if (Has(c, CrewTrait.ByTheBook)) return 0.25f;
            if (Has(c, CrewTrait.Bold)) return 0.60f;
            return 0.35f;
        }

        /// <summary>
        /// The order here differs from RiskThreshold: Anxious is checked last, so an Anxious
        /// officer who is also Cautious, ByTheBook, Bold, Sardonic or Warm speaks in that other
        /// trait's voice.
        /// </summary>
        private static string RiskLine(CrewMember c, string reason, Random r)
        {
            if (Has(c, CrewTrait.Cautious))
                return Pick(r, "Captain, I'd strongly advise against it. ", "Captain, I really don't like this. ") + reason;
            if (Has(c, CrewTrait.ByTheBook))
                return "Captain, regulations advise against this. " + reason;
            if (Has(c, CrewTrait.Bold))
                return Pick(r, "That's cutting it fine, Captain. ", "Risky, Captain. ") + reason;
            if (Has(c, CrewTrait.Sardonic))
                return Pick(r, "Bold choice, Captain. ", "Well, that's one way to do it. ") + reason;
            if (Has(c, CrewTrait.Warm))
                return "Captain, I'm worried. " + reason;
            if (Has(c, CrewTrait.Anxious))
                return "Captain... are you sure? " + reason;
            return "Captain, for the record: " + reason;
        }

        /// <summary>The ambient line(s) an officer voices BEFORE complying with
        /// an order. Never returns a refusal; never reads intent.</summary>
        public static List<string> Lines(
            CrewMember c, float riskWeight, string riskReason, string protocolReason, Random r)
        {
            // Holds at most three lines: one risk line, one protocol line and one misgiving, and
            // the misgiving is only tried while fewer than two are present. An empty list means
            // the officer simply complies.
            var lines = new List<string>();

            // Risk: the gate is a pure function of the real risk weight and
            // the officer's own character; the anxiety roll and wording add
            // variance.
            if (riskReason != null &&
                (riskWeight >= RiskThreshold(c) ||
                 (riskWeight > 0f && Has(c, CrewTrait.Anxious) && r.NextDouble() < 0.4)))
            {
                // An Anxious officer can speak up at any positive risk, even far below the
                // threshold, on a 40 percent roll. A risk of exactly zero never passes that second
                // branch, and a null reason mutes the risk line entirely.
                lines.Add(RiskLine(c, riskReason, r));
            }

            // Protocol - by-the-book officers always flag it, others only
            // sometimes.
            if (protocolReason != null &&
                (Has(c, CrewTrait.ByTheBook) || r.NextDouble() < 0.4))
            {
                // The protocol reason is added as given, with no trait wording around it.
                lines.Add(protocolReason);
            }

            // General misgivings from a tired or low-morale officer, unless
            // two lines have already been voiced.
            if (lines.Count < 2)
            {
                // Both rolls are always made, but tiredness wins, so a tired officer with low
                // morale only ever voices the fatigue line.
                bool tired = c.fatigue > 70f && r.NextDouble() < 0.5;
                bool flat = c.morale < 30f && r.NextDouble() < 0.5;
                if (tired)
                    lines.Add(Pick(r,
                        "Captain, with respect, we're running on empty.",
                        "Captain... it's been a very long shift."));
                else if (flat)
                    lines.Add(Pick(r,
                        "Captain, morale isn't what it was, but understood.",
                        "If you say so, Captain. Nobody's in the mood."));
            }
            return lines;
        }

        /// <summary>The compliance line: dissent acknowledged is still
        /// compliance ("I don't like it, but aye, sir"). Never refusal.</summary>
        public static string Ack(CrewMember c, bool afterConcern, Random r)
        {
            // After a voiced concern the line is neutral whatever the traits are, so personality
            // shows only in the concern itself.
            if (afterConcern) return Pick(r, "But aye, Captain.", "Understood. Doing it anyway.", "Aye, Captain.");
            if (Has(c, CrewTrait.Sardonic)) return Pick(r, "Consider it done.", "Aye, Captain.");
            if (Has(c, CrewTrait.Bold)) return Pick(r, "With pleasure, Captain.", "On it.");
            if (Has(c, CrewTrait.ByTheBook)) return Pick(r, "Acknowledged, Captain.", "Aye, Captain.");
            if (Has(c, CrewTrait.Warm)) return Pick(r, "Of course, Captain.", "Right away, Captain.");
            if (Has(c, CrewTrait.Anxious)) return "Yes! Yes, Captain, on it.";
            return Pick(r, "Aye, Captain.", "Right away, Captain.", "Understood.", "Aye aye.");
        }
    }
}
