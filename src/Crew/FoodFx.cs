/*
 * Turns consumption events into speech and smell. A persistent singleton, created before the first
 * scene loads, listens to Consumables.OnConsumed and resolves each eater to a name and a body.
 * Stinky food starts a smell effect. A player eater who is near the local player gets a
 * rate-limited grey narration line in network chat. On the host, one nearby crew member may get an
 * in-character reaction, queued in a small delayed-action list that Update drains. Lines come from
 * MessCookLines groups named "narrate.<tag>" and "react.<tag>", and a static method builds a mood
 * sentence for the director block from the same tags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Carry;
using Enterprise.Deck;
using Enterprise.Missions;
using Enterprise.Net;
using Enterprise.Padd;

namespace Enterprise.Crew
{
    // Eating is not just a prop change. When a character eats or drinks, the
    // food's personality tags drive what people say about it: a colour comment
    // when a player eats nearby, the odd out-loud reaction from a nearby crew
    // member, and a short "food mood" note for the Gemini director.
    public class FoodFx : MonoBehaviour
    {
        public static FoodFx Instance { get; private set; }

        /// <summary>
        /// Instance is set here rather than in Boot, so it also covers a FoodFx placed in a scene
        /// by hand.
        /// </summary>
        void Awake() { Instance = this; }

        /// <summary>
        /// Runs before the first scene loads, so the object exists and is subscribed before any
        /// consumption event can fire; DontDestroyOnLoad keeps it across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (Instance == null)
            {
                var go = new GameObject("FoodFx");
                DontDestroyOnLoad(go);
                go.AddComponent<FoodFx>();
            }
        }

        /// <summary>
        /// Subscribing and unsubscribing in matching enable and disable handlers keeps exactly one
        /// handler registered while the component is active.
        /// </summary>
        void OnEnable()  { Consumables.OnConsumed += OnConsumed; }
        void OnDisable() { Consumables.OnConsumed -= OnConsumed; }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// One shared generator drives tag choice, reaction rolls, speaker choice, delays and line
        /// picks.
        /// </summary>
        readonly System.Random rng = new System.Random();
        /// <summary>
        /// Maps "eaterId|itemId" to the last time a narration line was actually posted for that
        /// pair.
        /// </summary>
        readonly Dictionary<string, float> narrated = new Dictionary<string, float>();
        /// <summary>
        /// Maps a speaker id to the time it last reacted out loud; React uses this for a 25 second
        /// per-speaker cooldown.
        /// </summary>
        readonly Dictionary<string, float> reacted = new Dictionary<string, float>();
        /// <summary>
        /// Pending actions keyed by the Time.time at which they become due; React fills it and
        /// Update runs them.
        /// </summary>
        readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Time before which React does nothing at all, a cooldown shared by every eater and
        /// speaker.
        /// </summary>
        float anyReactAt;

        /// <summary>
        /// Seconds before the same eater and item can be narrated again.
        /// </summary>
        const float NarrateEvery = 30f;
        /// <summary>
        /// Radius in metres around the eater inside which crew can hear and react.
        /// </summary>
        const float ReactRange = 5f;
        /// <summary>
        /// Duration in seconds passed to every stink effect started by eating.
        /// </summary>
        const float StinkSeconds = 20f;

        void Update()
        {
            // Walking backwards lets RemoveAt run without skipping entries. The start index is
            // read once, so any action that queues another one adds it past the loop and it waits
            // for a later frame.
            for (var i = later.Count - 1; i >= 0; i--)
            {
                if (Time.time < later[i].Key) continue;
                var a = later[i].Value;
                // The entry is removed before it is invoked, so each action runs once even if it
                // throws.
                later.RemoveAt(i);
                a();
            }
            // The two debug keys are checked every frame and run independently of the queue above.
            if (PadInput.DebugPressed(PadInput.DebugFoodTest)) SampleItems();
            if (PadInput.DebugPressed(PadInput.DebugFoodFeed)) FeedNearestNpc();
        }

        // Debug: a pile of everything worth trying at arm's length.
        void SampleItems()
        {
            // Without a carry manager or main camera there is nowhere to spawn items or hands to
            // put them in.
            var cm = CarryManager.Instance;
            var cam = Camera.main;
            if (cm == null || cam == null) return;
            var ids = new[] { "coffee", "water", "padd", "burger", "apple", "gagh" };
            // Prefer the nearest mess-hall table.
            var at = cam.transform.position + cam.transform.forward * 1.4f + Vector3.up * -1.5f;
            // Squared distance of 64 means only a table within 8 m of the camera replaces the
            // default spot in front of the viewer.
            var best = 64f;
            var dm = Enterprise.Deck.MessDeck.Instance;
            if (dm != null && dm.Mess != null)
            {
                foreach (var t in Enterprise.Deck.MessFurniture.Tables)
                {
                    // Table positions are local to the mess room, so they are converted to world
                    // space before the distance test.
                    var p = dm.Mess.TransformPoint(t.pos);
                    var dd = (p - cam.transform.position).sqrMagnitude;
                    if (dd < best) { best = dd; at = p; }
                }
            }
            var made = 0; var onTable = 0;
            for (var i = 0; i < ids.Length; i++)
            {
                // Unknown ids are skipped, so made counts only the items that were actually built.
                var d = Replicables.Find(ids[i]);
                if (d == null) continue;
                var it = Replicables.Make(d);
                // Every spawned item gets a fresh key, and the Spawned and Placed hooks are only
                // called when they are set.
                it.SetKey(CarryItem.NewKey());
                it.transform.position = at + Vector3.up * 0.5f;
                it.StoreWorldPose();
                if (CarryNet.Spawned != null) CarryNet.Spawned(it);
                made++;
                // Only the first two ids are offered to the hands; if Take refuses one, it falls
                // through and goes on the table like the rest.
                if (i < 2 && cm.Take(it, true)) continue;   // coffee and water into your hands
                // Table items go on a 0.32 m circle at quarter-turn steps starting at 0.4 rad: the
                // first at about 23 degrees, the second at about 113, and so on. The same angle in
                // degrees is passed on as the item's facing.
                var ang = onTable * Mathf.PI * 0.5f + 0.4f;
                it.PlaceAt(at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.32f, ang * Mathf.Rad2Deg);
                if (CarryNet.Placed != null) CarryNet.Placed(it);
                onTable++;
            }
            Quarters.Hint("Sample items: " + made + " made, " + onTable + " on the table");
        }

        // Debug: have the mess hall feed gagh near the camera, so the comments
        // can be tested without waiting for chance.
        void FeedNearestNpc()
        {
            var cam = Camera.main;
            // Both the camera position and a running mess simulation are needed; otherwise the
            // hint explains why nothing happened.
            if (cam == null || MessLife.Instance == null)
            {
                Quarters.Hint("No mess hall here");
                return;
            }
            Quarters.Hint(MessLife.Instance.DebugEatGagh(cam.transform.position));
        }

        /// <summary>
        /// Turns the enum into the lowercase group suffix: FoodTag.Spicy becomes "spicy", giving
        /// "narrate.spicy" and "react.spicy".
        /// </summary>
        static string TagKey(FoodTag t) { return t.ToString().ToLowerInvariant(); }

        // Resolve a consumer id into a spoken-as name and where they are: crew
        // members by roster id, players by peer id (or "local").
        bool Resolve(string who, out string name, out Transform root, out Vector3 pos, out bool player)
        {
            // The outs are set first so every false return leaves "Someone" and a zero position
            // behind.
            name = "Someone"; root = null; pos = Vector3.zero; player = false;
            if (string.IsNullOrEmpty(who)) return false;
            var av = NetAvatars.Instance;
            var ns = NetSession.Instance;
            if (who.StartsWith("player:"))
            {
                player = true;
                // Strips the seven-character "player:" prefix, so "player:3" gives "3".
                var tail = who.Substring(7);
                // Offline, MyPeer is never consulted and int.MinValue stands in, so a numeric id
                // can only be treated as local through the "local" tail.
                var mine = ns != null && ns.IsOnline ? ns.MyPeer : int.MinValue;
                int peer;
                if (tail == "local" || (int.TryParse(tail, out peer) && peer == mine))
                {
                    root = av != null ? av.LocalPlayer : null;
                    var p = Profiles.Local;
                    if (p != null && !string.IsNullOrEmpty(p.name)) name = p.name;
                }
                else if (int.TryParse(tail, out peer))
                {
                    var r = av != null ? av.Get(peer) : null;
                    root = r != null ? r.transform : null;
                    var p = ns != null ? ns.Find(peer) : null;
                    if (p != null && !string.IsNullOrEmpty(p.name)) name = p.name;
                }
                // A player with no avatar on this machine cannot be placed, so the event is
                // dropped.
                if (root == null) return false;
                pos = root.position;
                return true;
            }
            var cm = CrewManager.Instance;
            // Any id without the player prefix is looked up as crew; ids unknown to the roster end
            // resolution.
            var c = cm != null ? cm.ByIdOrExtra(who) : null;
            if (c == null) return false;
            name = CrewChat.ShortName(c);
            var ml = MessLife.Instance;
            // A body in the mess simulation wins; otherwise the roster avatar's position and
            // figure are used.
            root = ml != null ? ml.ViewOf(who) : null;
            if (root != null) { pos = root.position; return true; }
            var av2 = CrewAvatars.Instance;
            if (av2 == null || !av2.TryGetPosition(c, out pos)) return false;
            root = av2.FigureOf(c);
            return true;
        }

        void OnConsumed(string who, string itemId, float fraction, ConsumableInfo info)
        {
            // Items without consumable info carry no tags, so nothing is said about them.
            if (info == null) return;
            string name; Transform root; Vector3 pos; bool player;
            if (!Resolve(who, out name, out root, out pos, out player)) return;
            var def = Replicables.Find(itemId);
            // When the definition is missing, the raw item id is spoken instead of a tidied dish
            // name.
            var item = def != null ? MessCookLines.Spoken(def.name) : itemId;
            var drink = Consumables.IsDrink(def);

            // The shared part: whoever is carrying the stink. People react to it
            // because they smell it, not because anyone wrote that they should.
            if (info.Has(FoodTag.Stinky))
            {
                // Players and bodies outside the mess get a puff effect on their transform; a crew
                // member present in the mess gets its stink through MessLife instead.
                if (player) SoftPuffs.Stink(root, StinkSeconds);
                else if (MessLife.Instance != null && MessLife.Instance.IsHere(who)) MessLife.Instance.StinkOn(who, StinkSeconds);
                else SoftPuffs.Stink(root, StinkSeconds);
            }

            // Out loud narration follows players only, so a room of busy crew
            // does not fill the log with food commentary.
            if (player) Narrate(who, name, pos, itemId, item, drink, info);
            // React runs for crew eaters and player eaters alike; its own checks decide whether
            // anyone speaks.
            React(who, name, pos, item, info);
        }

        // Colour comment, rate-limited per (eater, item) so holding a drink does
        // not repeat itself every few seconds.
        void Narrate(string who, string name, Vector3 pos, string itemId, string item, bool drink,
                     ConsumableInfo info)
        {
            var key = who + "|" + itemId;
            float at;
            // The 30 second window is checked first; the stamp is only written after a line is
            // really found, so a failed pick does not block the next try.
            if (narrated.TryGetValue(key, out at) && Time.time - at < NarrateEvery) return;
            var av = NetAvatars.Instance;
            var me = av != null ? av.LocalPlayer : null;
            // Eaters more than 12 m from the local player are skipped; with no local avatar the
            // distance test is skipped entirely.
            if (me != null && Vector3.Distance(me.position, pos) > 12f) return;

            var listed = new List<FoodTag>();
            // Only tags the item has and that have at least one line are candidates, and one of
            // them is chosen at random.
            foreach (var t in Tags)
                if (info.Has(t) && MessCookLines.Has("narrate." + TagKey(t))) listed.Add(t);
            if (listed.Count == 0) return;

            // The eater id is the recency key, so the same eater cycles through fresh lines; rank
            // and role are empty, so lines using {rank} or {role} are never chosen here.
            var line = MessCookLines.Pick("narrate." + TagKey(listed[rng.Next(listed.Count)]), rng,
                who, name, "", item, "");
            if (line == null) return;
            narrated[key] = Time.time;
            // {verb} is replaced after Pick has capitalised the sentence, so a line that starts
            // with {verb} stays lower case.
            line = line.Replace("{verb}", drink ? "takes a sip of" : "takes a bite of");
            var ns = NetSession.Instance;
            var chat = ns != null ? ns.GetComponent<NetChat>() : null;
            // The line is escaped before it is wrapped in grey italic rich-text tags, so markup in
            // a line cannot break the wrapper.
            if (chat != null) chat.AddLine("<color=#9A9A9A><i>(" + UiKit.Esc(line) + ")</i></color>");
        }

        /// <summary>
        /// A fixed tag order, used by both Narrate and React when they collect candidate tags.
        /// </summary>
        static readonly FoodTag[] Tags = {
            FoodTag.Stinky, FoodTag.Wriggly, FoodTag.Spicy, FoodTag.Alien, FoodTag.Fizzy,
            FoodTag.Hot, FoodTag.Sticky, FoodTag.Bitter, FoodTag.Caffeinated, FoodTag.Sweet,
            FoodTag.Fancy, FoodTag.Comfort
        };

        // One crew member, close by, might call it out in character.
        void React(string eaterId, string name, Vector3 pos, string item, ConsumableInfo info)
        {
            // Only the host rolls for reactions.
            var ns = NetSession.Instance;
            // Clients return at once; offline, where no session exists, this machine acts as the
            // host.
            if (ns != null && ns.IsClient) return;
            var cm = CrewManager.Instance;
            if (cm == null || Time.time < anyReactAt) return;
            var listed = new List<FoodTag>();
            foreach (var t in Tags)
                if (info.Has(t) && MessCookLines.Has("react." + TagKey(t))) listed.Add(t);
            if (listed.Count == 0) return;
            // The tag is drawn before the odds are known, so an item that is both stinky and sweet
            // reacts at 90% or 28% depending on which tag is drawn.
            var tag = listed[rng.Next(listed.Count)];
            var chance = tag == FoodTag.Stinky ? 0.9
                       : tag == FoodTag.Wriggly ? 0.8
                       : tag == FoodTag.Spicy || tag == FoodTag.Alien ? 0.45 : 0.28;

            // Consider the NPC bodies in the hall plus roster members animated
            // elsewhere, within easy earshot.
            var pool = new List<string>();
            // Mess bodies within range are collected first; roster members who have a mess body
            // are skipped in the loop below so they are not counted twice.
            if (MessLife.Instance != null) MessLife.Instance.NpcsNear(pos, ReactRange, pool);
            var av = CrewAvatars.Instance;
            if (av != null)
                foreach (var c in cm.Roster)
                {
                    if (c == null || pool.Contains(c.id)) continue;
                    if (MessLife.Instance != null && MessLife.Instance.IsHere(c.id)) continue;
                    Vector3 p;
                    if (av.TryGetPosition(c, out p) && (p - pos).sqrMagnitude <= ReactRange * ReactRange)
                        pool.Add(c.id);
                }
            // The eater never comments on their own food.
            pool.Remove(eaterId);
            // The shuffle away from stink happens before the reaction roll, so people within 2.5 m
            // may each step back with even odds even when nobody speaks.
            if (tag == FoodTag.Stinky && MessLife.Instance != null)
                foreach (var id in pool)
                {
                    Vector3 p;
                    if (!MessLife.Instance.TryGetPosition(id, out p)) continue;
                    if ((p - pos).sqrMagnitude < 2.5f * 2.5f && rng.NextDouble() < 0.5)
                        MessLife.Instance.StepAway(id, pos);
                }
            // Example: a Wriggly tag with three listeners passes the roll when the draw is 0.8 or
            // below.
            if (pool.Count == 0 || rng.NextDouble() > chance) return;

            string speaker = null;
            // At most four random draws look for someone off their cooldown, so an eligible
            // speaker can still be missed when most of the pool spoke recently.
            for (var tries = 0; tries < 4 && speaker == null; tries++)
            {
                var id = pool[rng.Next(pool.Count)];
                float until;
                if (!reacted.TryGetValue(id, out until) || Time.time - until > 25f) speaker = id;
            }
            if (speaker == null) return;
            // The speaker is the recency key here, so each crew member avoids repeating their own
            // recent reactions.
            var line = MessCookLines.Pick("react." + TagKey(tag), rng, speaker, name, "", item, "");
            if (line == null) return;
            reacted[speaker] = Time.time;
            anyReactAt = Time.time + ReactRange;
            var speakerId = speaker;
            // The line lands 0.8 to 1.6 seconds later, so it reads as a response rather than an
            // echo.
            later.Add(new KeyValuePair<float, Action>(
                Time.time + 0.8f + (float)rng.NextDouble() * 0.8f,
                () =>
                {
                    // In the mess the line belongs over the NPC's own head.
                    if (MessLife.Instance != null && MessLife.Instance.SayAs(speakerId, line)) return;
                    // The crew member is looked up again when the action runs, in case the roster
                    // changed during the delay.
                    var c = CrewManager.Instance != null ? CrewManager.Instance.ByIdOrExtra(speakerId) : null;
                    if (c != null && CrewChat.Instance != null)
                        CrewChat.Instance.Say(c, line, ChatKind.Banter, false);
                }));
        }

        // ----------------------------------------------------------------- Gemini

        static string Flavor(FoodTag t)
        {
            // Only five tags have a mood phrase; every other tag returns null and is ignored by
            // the note.
            switch (t)
            {
                case FoodTag.Caffeinated: return "wired and fast-talking";
                case FoodTag.Comfort: return "relaxed and chatty";
                case FoodTag.Stinky: return "apologizing or complaining about the smell";
                case FoodTag.Hot: return "dreamy and warm";
                case FoodTag.Spicy: return "sweating and exaggerating how hot it is";
            }
            return null;
        }

        // A short food-state note for the director block. Empty when nothing about
        // the food should change how the speaker sounds.
        public static string GeminiNote(Replicables.Def d, CarryItem item, string speaker)
        {
            // No consumable info means no tags and an empty note.
            var info = Consumables.Info(d);
            if (info == null) return "";
            var parts = new System.Text.StringBuilder();
            // The fixed order decides phrase order: a stinky, hot dish gives "apologizing or
            // complaining about the smell, dreamy and warm".
            var keys = new[] { FoodTag.Stinky, FoodTag.Spicy, FoodTag.Caffeinated, FoodTag.Hot, FoodTag.Comfort };
            foreach (var k in keys)
            {
                var f = Flavor(k);
                if (!info.Has(k) || f == null) continue;
                if (parts.Length > 0) parts.Append(", ");
                parts.Append(f);
            }
            if (parts.Length == 0) return "";
            // The trailing newline lets the note be appended to the director block as its own
            // line.
            return "Food mood: Speaker " + speaker + " is " + (Consumables.IsDrink(d) ? "drinking " : "eating ")
                + MessCookLines.Spoken(d.name) + ", which makes them " + parts + ". Let it show in how they talk.\n";
        }
    }
}
