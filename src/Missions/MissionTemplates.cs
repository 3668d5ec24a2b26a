/*
 * Turns a seed into a complete mission. Generate seeds one System.Random, asks ShipLink.PickBody
 * for a target body with it, and hands the same generator to the builder for the requested kind,
 * so any later random picks depend on the order of draws. Each builder appends steps in a fixed
 * order: Orders, then Travel to the chosen body, then a mix of decisions, a scan and an
 * engineering task, and finally Wrap. The small helpers only fill in MissionStep and MissionChoice
 * objects. StoryJson is a serializable record of story text fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Enterprise.Missions
{
    /// <summary>
    /// Serializable with public fields, so Unity's serializer can read and write each field by
    /// name; lines carries several strings as an array.
    /// </summary>
    [Serializable]
    internal class StoryJson
    {
        public string hook;
        public string wrong;
        public string endBold;
        public string endCareful;
        public string endKind;
        public string debrief;
        public string[] lines;
    }

    // Builds one mission from a seed.
    public static class MissionTemplates
    {
        /// <summary>
        /// Returns null when PickBody gives a negative index and builds nothing in that case;
        /// avoidBody and the two float limits go straight to PickBody.
        /// </summary>
        public static Mission Generate(MissionKind kind, int seed, int avoidBody)
        {
            // Everything random below comes from this one generator, so the body pick happens
            // first and the template's picks come after it.
            var rng = new System.Random(seed);
            int body = ShipLink.PickBody(rng, avoidBody, 0.3f, 0.9f);
            if (body < 0) return null; // the system has nothing out there to send you to
            switch (kind)
            {
                case MissionKind.DistressCall: return BuildDistress(rng, seed, body);
                case MissionKind.Survey: return BuildSurvey(rng, seed, body);
                // Anomaly and any other MissionKind value not matched above both produce an
                // anomaly mission.
                default: return BuildAnomaly(rng, seed, body);
            }
        }

        /// <summary>
        /// Text pools for Pick; each entry is spliced into the middle of a sentence.
        /// </summary>
        static readonly string[] AnomalyTypes = { "a subspace distortion", "a gravimetric shear", "an unidentified radiation bloom", "a localized temporal ripple" };
        static readonly string[] Vessels = { "the freighter Kestrel's Promise", "the survey scout Marigold", "the colony transport Halcyon Drift", "the courier Wren" };
        /// <summary>
        /// SurveyKinds and SurveyFinds are parallel arrays: BuildSurvey uses one index for both, so
        /// they need the same length and order. For example, k = 1 pairs "atmospheric survey" with
        /// the artificial trace signature.
        /// </summary>
        static readonly string[] SurveyKinds = { "geological survey", "atmospheric survey", "archaeological survey" };
        static readonly string[] SurveyFinds = { "unusual crystalline deposits", "a trace signature that looks artificial", "regular structures buried beneath the surface" };

        /// <summary>
        /// Next(a.Length) gives an index from 0 to Length - 1, so every entry is equally likely. An
        /// empty array would make Next return 0 and the indexing throw.
        /// </summary>
        static string Pick(System.Random r, string[] a) => a[r.Next(a.Length)];

        /// <summary>
        /// Arguments are positional, in this order: label, result, effect, magnitude, seconds,
        /// dangerShift, discoveries. For example, Ch(..., ShieldDrain, 0.35f, 0, 1, 2) means
        /// magnitude 0.35, 0 seconds, danger +1 and 2 discoveries.
        /// </summary>
        static MissionChoice Ch(string label, string result, EffectKind e, float mag, float secs, int danger, int disc)
        {
            return new MissionChoice { label = label, result = result, effect = e, magnitude = mag,
                seconds = secs, dangerShift = danger, discoveries = disc };
        }

        static MissionStep Orders(string title, string text)
        {
            return new MissionStep { type = StepType.Orders, title = title, text = text };
        }
        /// <summary>
        /// Stores both the body index and its name, resolved through ShipLink when the mission is
        /// built.
        /// </summary>
        static MissionStep Travel(int body, string title, string text)
        {
            return new MissionStep { type = StepType.Travel, title = title, text = text,
                bodyIndex = body, bodyName = ShipLink.BodyName(body) };
        }
        static MissionStep Scan(int body, string title, string text)
        {
            return new MissionStep { type = StepType.Scan, title = title, text = text,
                bodyIndex = body, bodyName = ShipLink.BodyName(body) };
        }
        /// <summary>
        /// Choices are added in argument order, so def is an index into that list. For example, def
        /// 1 in the first anomaly decision points at "Hold at standoff distance".
        /// </summary>
        static MissionStep Decide(string title, string text, float seconds, int def, params MissionChoice[] cs)
        {
            var s = new MissionStep { type = StepType.Decision, title = title, text = text,
                seconds = seconds, defaultChoice = def };
            s.choices.AddRange(cs);
            return s;
        }
        static MissionStep Eng(string title, string text, EffectKind e, float mag, float secs)
        {
            return new MissionStep { type = StepType.Engineering, title = title, text = text,
                effect = e, magnitude = mag, seconds = secs };
        }
        /// <summary>
        /// Every builder adds this step last, so the report always closes the step list.
        /// </summary>
        static MissionStep Wrap()
        {
            return new MissionStep { type = StepType.Wrapup, title = "Mission report" };
        }

        /// <summary>
        /// The id joins the enum name and the seed, so Survey with seed 42 gives "Survey-42". Two
        /// missions with the same kind and seed share an id.
        /// </summary>
        static Mission NewMission(MissionKind kind, string title, string place, int seed)
        {
            return new Mission { kind = kind, title = title, locationName = place, seed = seed,
                id = kind.ToString() + "-" + seed };
        }

        // ---- templates ---------------------------------------------------

        static Mission BuildAnomaly(System.Random rng, int seed, int body)
        {
            // BodyName feeds the titles and step names; Describe gives the fuller location used
            // for locationName and the order text.
            string place = ShipLink.BodyName(body);
            string dest = ShipLink.Describe(body);
            // This draw comes right after PickBody's, so the same seed and avoidBody give the same
            // anomaly text.
            string what = Pick(rng, AnomalyTypes);
            var m = NewMission(MissionKind.Anomaly, "Anomaly near " + place, dest, seed);

            m.steps.Add(Orders("Priority orders: investigate anomaly",
                "Captain, long-range sensors have flagged " + what + " near " + dest + ". The readings match nothing in the Starfleet database.\n\nYou are ordered to proceed to the area, scan it, and report your findings. Use your own judgment if conditions change.\n\n- Starfleet Command"));

            m.steps.Add(Travel(body, "Proceed to " + place,
                "Lay in a course at the helm. The autopilot will keep the ship clear of planetary bodies."));

            // Default 1 is the standoff choice, the only one here with no effect and danger -1.
            m.steps.Add(Decide("At the edge of the anomaly",
                "We're at the edge of it. The field is pulsing and the sensors can't agree on what they're seeing. How do we proceed, Captain?", 75, 1,
                Ch("Close in for a better reading", "We pass through the fringe of the field. The data is excellent, but the shields take a beating.",
                    EffectKind.ShieldDrain, 0.35f, 0, 1, 2),
                Ch("Hold at standoff distance", "We keep our distance. The readings are limited, but safe.",
                    EffectKind.None, 0, 0, -1, 1),
                Ch("Launch a sensor probe", "The probe sends back a burst of data before the field destroys it. Shield modulation for the launch cost us a little.",
                    EffectKind.ShieldDrain, 0.10f, 0, 0, 2)));

            m.steps.Add(Scan(body, "Scan " + place,
                "Science needs a full scan of " + place + ". Select it on the science console and start a scan."));

            // Engineering step: power fluctuation with magnitude 0.4 over 150 seconds.
            m.steps.Add(Eng("Stabilize the power grid",
                "The anomaly's field is feeding back through the power conduits and capacity has dropped. Reallocate power at the engineering console, or let the engineer handle it, before systems fail.",
                EffectKind.PowerFluctuation, 0.4f, 150));

            // Default 0 is the withdraw choice, which has no effect and no discoveries.
            m.steps.Add(Decide("The anomaly is destabilizing",
                "The field is growing unstable and science says it will peak in moments. Orders?", 60, 0,
                Ch("Raise shields and withdraw", "We pull back and the anomaly collapses unobserved. Safe, but we learned little more.",
                    EffectKind.None, 0, 0, -1, 0),
                Ch("Hold position and take a sample", "We hold steady. The field peaks and slams the hull, but the sample is intact.",
                    EffectKind.HullDamage, 0.12f, 0, 1, 2),
                Ch("Fire a deflector pulse to stabilize it", "The pulse works, partly. The field settles and the deflector dish is badly strained.",
                    EffectKind.SystemDamage, 2f, 0, 1, 3)));

            // The Wrap step closes the anomaly mission.
            m.steps.Add(Wrap());
            return m;
        }

        static Mission BuildDistress(System.Random rng, int seed, int body)
        {
            string place = ShipLink.BodyName(body);
            string dest = ShipLink.Describe(body);
            // The vessel name is drawn once and reused in the orders, the first decision, the scan
            // text and the reactor decision, so they all name the same ship.
            string ship = Pick(rng, Vessels);
            var m = NewMission(MissionKind.DistressCall, "Distress call at " + place, dest, seed);

            m.steps.Add(Orders("Priority orders: distress call",
                "Captain, we are receiving an automated distress call from " + ship + ", last reported near " + dest + ". Starfleet has no other ships in range.\n\nProceed to their position and render assistance. Time matters.\n\n- Starfleet Command"));

            m.steps.Add(Travel(body, "Respond to the distress call at " + place,
                "Lay in a course at the helm. Every minute counts."));

            // Default 0 opens a channel, with no effect and no danger change.
            m.steps.Add(Decide("First contact",
                "We have a weak signal from " + ship + ". Their captain reports hull breaches and failing power. How do we approach?", 60, 0,
                Ch("Open a channel and offer assistance", "Their captain is visibly relieved and sends a full status report.",
                    EffectKind.None, 0, 0, 0, 1),
                Ch("Scan before approaching", "Scans confirm the distress is genuine and show where the damage is worst. It costs us a few minutes.",
                    EffectKind.None, 0, 0, -1, 1),
                Ch("Send a rescue shuttle with an engineering team", "The team is away fast, which leaves our own repair crews thin for a while.",
                    EffectKind.SlowRepairs, 0.4f, 120, 0, 2)));

            m.steps.Add(Scan(body, "Scan the area",
                "Scan " + place + " to locate " + ship + " and check for hazards."));

            // Engineering step: power fluctuation with magnitude 0.3 over 100 seconds.
            m.steps.Add(Eng("Strain on the power grid",
                "The rushed approach has strained the warp coils and the power grid is unstable. Rebalance power before systems fail.",
                EffectKind.PowerFluctuation, 0.3f, 100));

            // Default 2 is the emergency shutdown: hull damage 0.08, danger +1 and one discovery.
            m.steps.Add(Decide("Their reactor is failing",
                "The reactor on " + ship + " is going critical. Their engineer says they have minutes. What do we do?", 60, 2,
                Ch("Transfer power from our warp core", "A power link is established and their reactor stabilizes, at a cost to our own grid.",
                    EffectKind.PowerFluctuation, 0.25f, 100, 0, 2),
                Ch("Beam their crew aboard", "Their crew is safe, but crowded decks strain life support and a few systems glitch.",
                    EffectKind.FailureStorm, 0.6f, 90, 0, 2),
                Ch("Talk them through an emergency shutdown", "It works, but the reactor vents violently and the shockwave rattles us.",
                    EffectKind.HullDamage, 0.08f, 0, 1, 1)));

            // The Wrap step closes the distress mission.
            m.steps.Add(Wrap());
            return m;
        }

        static Mission BuildSurvey(System.Random rng, int seed, int body)
        {
            string place = ShipLink.BodyName(body);
            string dest = ShipLink.Describe(body);
            // k is drawn once and indexes both SurveyKinds and SurveyFinds, so the findings text
            // matches the survey named in the orders.
            int k = rng.Next(SurveyKinds.Length);
            string kind = SurveyKinds[k];
            var m = NewMission(MissionKind.Survey, "Survey of " + place, dest, seed);

            // Only the kind string reaches the orders; the matching find appears later, in the
            // decision text.
            m.steps.Add(Orders("Orders: " + kind,
                "Captain, Starfleet Command has scheduled a " + kind + " of " + dest + ". Proceed there, run a full scan, and file a report. Routine work, but keep your eyes open.\n\n- Starfleet Command"));

            m.steps.Add(Travel(body, "Proceed to " + place, "Lay in a course at the helm."));

            m.steps.Add(Scan(body, "Scan " + place, "Run a full sensor scan of " + place + " from the science console."));

            // This decision passes 0 seconds, unlike the others. Default 2 logs the findings and
            // moves on: no effect, danger -1, no discoveries.
            m.steps.Add(Decide("Survey findings", "The survey has turned up " + SurveyFinds[k] + ". How thorough do you want to be?", 0, 2,
                Ch("Extend the survey with a deep scan", "The deep scan yields a wealth of data and runs the warp core hot.",
                    EffectKind.CoreHeat, 0.15f, 0, 0, 2),
                Ch("Collect samples with the transporter", "Samples are aboard. Something in them is unexpectedly active, so the crew keeps a close eye on them.",
                    EffectKind.None, 0, 0, 1, 1),
                Ch("Log the findings and move on", "We log the data and keep to the schedule.",
                    EffectKind.None, 0, 0, -1, 0)));

            // Engineering step: failure storm with magnitude 0.7 over 120 seconds.
            m.steps.Add(Eng("Sensor array overload",
                "Sustained scanning has overloaded the sensor array and minor faults are cascading across the ship. Keep the repair teams busy until it settles.",
                EffectKind.FailureStorm, 0.7f, 120));

            // Default 0 withdraws: no effect, danger -1, no discoveries. Investigating is the only
            // option that drains shields, but it gives 3 discoveries.
            m.steps.Add(Decide("Unexpected energy spike",
                "Sensors detect an energy spike beneath the surface that was not there a moment ago. Orders?", 45, 0,
                Ch("Raise shields and withdraw", "We back off and the spike fades. Whatever it was stays unexplained.",
                    EffectKind.None, 0, 0, -1, 0),
                Ch("Investigate the spike", "We focus every sensor on it. The spike lashes out, but we record something remarkable.",
                    EffectKind.ShieldDrain, 0.3f, 0, 1, 3),
                Ch("Hail Starfleet for guidance", "Command asks for more data and we send it. The delay costs us the moment.",
                    EffectKind.None, 0, 0, 0, 1)));

            // The Wrap step closes the survey mission.
            m.steps.Add(Wrap());
            return m;
        }
    }
}
