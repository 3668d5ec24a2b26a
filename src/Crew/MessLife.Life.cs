/*
 * Runs the off-duty crew and a cook bot in the mess hall on the host and mirrors them on clients.
 * Boot makes the component at startup. Update keeps calling Attach until the mess deck exists,
 * then registers the "mess" message once. On a host or in solo play it runs Simulate every frame.
 * Simulate moves each Actor through its Step states, keeps positions in the mess frame and pushes
 * them to the views. Hosts broadcast State four times a second, and clients rebuild the whole set
 * of bodies from each snapshot in OnState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Carry;
using Enterprise.Deck;
using Enterprise.Net;

namespace Enterprise.Crew
{
    /// <summary>
    /// Life in the mess hall. Off-duty crew ride the lift down, walk the hallway in, fetch food at
    /// a replicator, sit and eat and talk, and leave again when their break is over or their
    /// shift starts. A cook bot keeps the bar. The host runs it all and sends the bodies out as
    /// "mess" state; clients only mirror what arrives.
    /// </summary>
    public class MessLife : MonoBehaviour
    {
        /// <summary>
        /// Set only when Attach succeeds, so it stays null until the mess hall exists; OnDestroy
        /// clears it.
        /// </summary>
        public static MessLife Instance { get; private set; }

        /// <summary>The cook is a live extra crew member, so chat, hearing and FoodFx find it by id.</summary>
        const string CookId = "mess-cook";
        /// <summary>
        /// Counts diners only; Simulate subtracts one from actors.Count for the cook, whom AddCook
        /// puts back whenever it is missing.
        /// </summary>
        const int MaxDiners = 8;
        const float WalkSpeed = 1.3f;            // m/s
        /// <summary>
        /// ViaDoor tries the doors at +DoorZ and -DoorZ and keeps the one with the shorter total
        /// walk.
        /// </summary>
        const float DoorZ = 7f;             // both doors, mess frame: x = 0, z = ±7
        /// <summary>
        /// HallX equals Lift.x, so the hallway leg from the lift to a door is a straight line along
        /// z; Leave treats x below DoorInX - 0.1 as still being in the hallway.
        /// </summary>
        const float DoorInX = 0.45f, DoorOutX = -1.4f, HallX = -2.5f;
        /// <summary>The lift cab at the hallway's far end (hall (0, 42.7)) in the mess frame.</summary>
        static readonly Vector2 Lift = new Vector2(-2.5f, 23.2f);
        /// <summary>Behind the bar, between the two replicators nearest the divider, facing the room.</summary>
        static readonly Vector2 CookPost = new Vector2(1.55f, 2.55f);

        /// <summary>
        /// Mirror marks client copies; Simulate never runs on a client, and its switch has no
        /// Mirror case.
        /// </summary>
        enum Step { ToRep, Fetch, ToSeat, Eat, Away, Leave, Cook, Mirror }

        /// <summary>
        /// One body in the hall, diner or cook. On the host it carries the state machine and
        /// timers; on clients only id, crew and view are used.
        /// </summary>
        class Actor
        {
            public string id;
            public CrewMember crew;
            public MessActorView view;
            public bool cook;
            public Step step;
            public readonly List<Vector2> path = new List<Vector2>();
            public Vector3 pos;             // mess frame; y is below the floor while seated
            public float yaw;               // mess frame
            public bool sit;
            public MessSeatInfo seat;
            public Replicator rep;
            /// <summary>
            /// Empty means empty-handed; the view is only given a portion count while this is
            /// non-empty.
            /// </summary>
            public string hold = "";
            /// <summary>
            /// -1 means no dish, 0 means a finished plate, which Leave drops.
            /// </summary>
            public int portions = -1;
            /// <summary>
            /// All are Time.time seconds. until times the Fetch and Away waits, and talkUntil and
            /// stinkUntil stay true while now is below them.
            /// </summary>
            public float until, leaveAt, nextBite, nextTalk, talkUntil, stinkUntil;
            public string answer;           // the reply in a model's exchange, said at answerAt
            public float answerAt;
        }

        /// <summary>
        /// Keyed by crew id, with the cook under CookId, so the same crew member cannot be seated
        /// twice.
        /// </summary>
        readonly Dictionary<string, Actor> actors = new Dictionary<string, Actor>();
        /// <summary>
        /// Filled once in Attach with the consumable replicables; an empty menu sends diners to sit
        /// with nothing.
        /// </summary>
        readonly List<Replicables.Def> menu = new List<Replicables.Def>();
        readonly System.Random rng = new System.Random();
        MessDeck deck;
        Transform mess;
        MessNav nav;
        CrewMember cookCrew;
        /// <summary>
        /// hooked keeps the net handler from being added twice; wasClient detects a switch of role
        /// between frames.
        /// </summary>
        bool hooked, wasClient;
        /// <summary>
        /// nextArrival gates new diners, sendTimer paces broadcasts, cookQuiet spaces the cook's
        /// lines, cookIdleAt times idle chatter and chatAt spaces out table talk.
        /// </summary>
        float nextArrival, sendTimer, cookQuiet, cookIdleAt, chatAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            // Only where a turbolift leads down to sickbay, whose hallway holds the mess hall.
            if (GameObject.Find("TurboliftDoor") == null) return;
            // The object starts at the scene root; Attach moves it under the mess hall later.
            new GameObject("MessLife").AddComponent<MessLife>();
        }

        void OnDestroy()
        {
            // Only clears the static if it still points at this instance.
            if (Instance == this) Instance = null;
            var cm = CrewManager.Instance;
            // Removes the cook from Extras only while the entry there is this instance's own cook
            // object.
            if (cm != null && cookCrew != null && cm.Extras.TryGetValue(CookId, out var c) && c == cookCrew)
                cm.Extras.Remove(CookId);
        }

        // Waits for the mess hall, then lives under it, so it goes when the hall goes.
        bool Attach()
        {
            deck = MessDeck.Instance;
            if (deck == null || deck.Mess == null) return false;
            mess = deck.Mess;
            // The views are created under this transform in Add, so they are destroyed along with
            // the hall.
            transform.SetParent(mess, false);
            nav = new MessNav(mess);
            foreach (var d in Replicables.All) if (Consumables.IsConsumable(d)) menu.Add(d);
            Instance = this;
            // The first diner comes 4 to 10 seconds after attaching, and the cook's first idle
            // line comes 40 to 90 seconds after.
            nextArrival = Time.time + R(4f, 10f);
            cookIdleAt = Time.time + R(40f, 90f);
            Debug.Log("[Mess] Mess hall life: " + MessFurniture.Seats.Count + " seats, " + deck.Replicators.Count
                      + " replicators, " + nav.FreeCells + " free floor cells; the cook bot keeps the bar.");
            return true;
        }

        void Update()
        {
            // Every frame retries until the deck and its Mess transform exist; nothing else runs
            // before then.
            if (mess == null && !Attach()) return;
            var ns = NetSession.Instance;
            if (!hooked && ns != null)
            {
                // Registering "mess" as host-only and adding OnState happens once, on the first
                // frame a session exists.
                ns.HostOnly.Add("mess");
                ns.On("mess", OnState);
                hooked = true;
            }
            // Switching between host and client drops every body; the other side's come next.
            var client = ns != null && ns.IsClient;
            // wasClient starts false, so a client's first frame also clears; afterwards the host's
            // snapshots fill the hall.
            if (client != wasClient) { wasClient = client; Clear(); }
            if (client) return;

            // Also runs with no session at all, so solo play has a living hall.
            Simulate(Time.time, Time.deltaTime);

            // Broadcasts only from a host with at least one other player in the roster.
            if (ns == null || !ns.IsHost || ns.Roster.Count < 2) return;
            // Unscaled time keeps the 0.25 s send pace independent of the time scale.
            sendTimer += Time.unscaledDeltaTime;
            if (sendTimer < 0.25f) return;
            sendTimer = 0f;
            ns.Send("mess", JsonUtility.ToJson(State()));
        }

        // ------------------------------------------------------------------ host

        void Simulate(float now, float dt)
        {
            var cm = CrewManager.Instance;
            // Red alert stops arrivals here and makes every diner leave through the check near the
            // end of the loop.
            var red = cm != null && cm.Data != null && cm.Data.alert == ShipAlert.Red;
            // Brings the cook back after Clear or a first run, before any arrival counting.
            if (!actors.ContainsKey(CookId)) AddCook();
            if (cm != null && cm.Data != null && !red)
            {
                if (now >= nextArrival)
                {
                    nextArrival = now + R(20f, 45f);
                    // Example: nine actors means the cook plus eight diners, so nobody is added;
                    // the timer has already moved on, so the next try is 20 to 45 seconds later.
                    if (actors.Count - 1 < MaxDiners) Arrive(cm, now);
                }
            }

            // Removal waits until after the loop because the dictionary cannot change while it is
            // being enumerated.
            var gone = new List<Actor>();
            foreach (var a in actors.Values)
            {
                // Delivers a reply queued by the banter callback once its delay has passed.
                if (a.answer != null && now >= a.answerAt) { SayAs(a.id, a.answer); a.answer = null; }
                switch (a.step)
                {
                    case Step.ToRep:
                        if (!Move(a, dt)) break;
                        a.step = Step.Fetch;
                        a.until = now + R(2f, 3.5f);
                        a.yaw = -90f;      // facing the replicator in the wall
                        // Picks a random consumable; with no menu the diner holds nothing and has
                        // portions -1.
                        var d = menu.Count > 0 ? menu[rng.Next(menu.Count)] : null;
                        a.hold = d != null ? d.id : "";
                        a.portions = d != null ? Consumables.Portions(d) : -1;
                        if (a.rep != null) a.rep.RecycleEffect();
                        if (d != null) CookSays("cook.serve", a, MessCookLines.Spoken(d.name), now);
                        break;
                    case Step.Fetch:
                        if (now < a.until) break;
                        a.step = Step.ToSeat;
                        // After the wait at the replicator, the diner heads to the floor spot
                        // under its seat.
                        Route(a, SeatFloor(a.seat));
                        break;
                    case Step.ToSeat:
                        // Settle handles a seat taken by a player and the cook returning to its
                        // post.
                        if (Move(a, dt)) Settle(a, now);
                        break;
                    case Step.Eat:
                        Eat(a, now);
                        break;
                    case Step.Away:
                        // Needs both the retreat path finished and the 4 to 7 second wait over.
                        if (Move(a, dt) && now >= a.until)
                        {
                            a.step = Step.ToSeat;
                            // Going back uses ToSeat for the cook too, and Settle sees the cook
                            // flag and restores the post.
                            Route(a, a.cook ? CookPost : SeatFloor(a.seat));
                        }
                        break;
                    case Step.Leave:
                        // The Leave path ends at the lift, so arriving there removes the body.
                        if (Move(a, dt)) gone.Add(a);
                        break;
                    case Step.Cook:
                        CookIdle(now);
                        break;
                }
                // A diner leaves when its time is up, on red alert, or once its crew member is no
                // longer off shift or on weekend.
                if (!a.cook && a.step != Step.Leave && (now >= a.leaveAt || red || !OffDuty(a.crew))) Leave(a);
                // Actor positions live in the mess frame; the view gets world position and yaw
                // every frame.
                a.view.Set(mess.TransformPoint(a.pos), mess.eulerAngles.y + a.yaw, a.sit, a.hold, now < a.talkUntil,
                           a.hold.Length > 0 ? a.portions : -1, now < a.stinkUntil);
            }
            foreach (var a in gone) Remove(a);
        }

        static bool OffDuty(CrewMember c)
        {
            // A null or retired member counts as on duty.
            return c != null && !c.retired && (c.status == CrewStatus.OffShift || c.status == CrewStatus.Weekend);
        }

        // Someone off duty and not here comes for a meal.
        void Arrive(CrewManager cm, float now)
        {
            var pool = new List<CrewMember>();
            foreach (var c in cm.Roster)
                if (OffDuty(c) && !actors.ContainsKey(c.id)) pool.Add(c);
            var seat = FreeSeat();
            // If nobody is free, no seat is open or there is no replicator, this arrival is
            // skipped until the next timer.
            if (pool.Count == 0 || seat == null || deck.Replicators.Count == 0) return;
            var who = pool[rng.Next(pool.Count)];
            var a = Add(who.id, who, false, false, CrewInfo.DivisionOf(who.station));
            a.seat = seat;
            // Each diner stays 150 to 360 seconds unless something sends it away sooner.
            a.leaveAt = now + R(150f, 360f);
            a.rep = deck.Replicators[rng.Next(deck.Replicators.Count)];
            a.step = Step.ToRep;
            a.pos = new Vector3(Lift.x, 0f, Lift.y);
            // StandPoint is in world space and is brought into the mess frame for routing.
            var stand = mess.InverseTransformPoint(a.rep.StandPoint);
            ViaDoor(a, new Vector2(stand.x, stand.z), true);
        }

        void AddCook()
        {
            // The division is ignored for the cook, because Add gives it fixed colours.
            var a = Add(CookId, CookCrew(), true, false, CrewDivision.Operations);
            a.pos = new Vector3(CookPost.x, 0f, CookPost.y);
            a.yaw = 90f;
            a.step = Step.Cook;
        }

        CrewMember CookCrew()
        {
            // One cook CrewMember is made and reused across Clear and role switches; each call
            // registers it in Extras again.
            if (cookCrew == null)
                cookCrew = new CrewMember { id = CookId, name = "Bot", rank = "Mess", job = "Cook", station = CrewStation.Ops };
            var cm = CrewManager.Instance;
            if (cm != null) cm.Extras[CookId] = cookCrew;
            return cookCrew;
        }

        // Down into the seat, or onto the cook's spot behind the bar.
        void Settle(Actor a, float now)
        {
            if (a.cook)
            {
                a.pos = new Vector3(CookPost.x, 0f, CookPost.y);
                a.yaw = 90f;
                a.step = Step.Cook;
                return;
            }
            // A player got there first: another seat, or give up.
            if (a.seat == null || a.seat.seat == null || PlayerOn(a.seat.seat.transform))
            {
                a.seat = FreeSeat();
                if (a.seat == null) { Leave(a); return; }
                Route(a, SeatFloor(a.seat));
                return;
            }
            var st = a.seat.seat.transform;
            // Lowers the body by the seated pelvis height so the figure sits on the seat rather
            // than standing in it.
            a.pos = mess.InverseTransformPoint(st.position) + Vector3.down * Enterprise.Player.HumanFigure.SeatedPelvis;
            // Stored relative to the mess so that Simulate can add the hall's yaw back.
            a.yaw = st.eulerAngles.y - mess.eulerAngles.y;
            a.sit = true;
            a.path.Clear();
            a.step = Step.Eat;
            a.nextBite = now + R(3f, 8f);
            a.nextTalk = now + R(2f, 8f);
        }

        void Eat(Actor a, float now)
        {
            // Bites happen only while a dish with portions remains, every 8 to 16 seconds.
            if (a.hold.Length > 0 && a.portions > 0 && now >= a.nextBite)
            {
                a.portions--;
                a.nextBite = now + R(8f, 16f);
                var d = Replicables.Find(a.hold);
                // Said as eaten, so FoodFx comments, smells and reacts as for anyone else.
                Consumables.Raise(a.id, a.hold, 1f / Mathf.Max(1, Consumables.Portions(d)), Consumables.Info(d));
                if (CameraInMess()) Consumables.PlaySound(Consumables.IsDrink(d), a.view.transform.position, 0.3f);
            }
            // Conversation turns come every 5 to 14 seconds, and talking needs a mate at the
            // table.
            if (now < a.nextTalk) return;
            a.nextTalk = now + R(5f, 14f);
            var mate = Mate(a);
            if (mate == null) return;
            // The mouth moves on every turn, even when no line is said aloud.
            a.talkUntil = now + R(1.5f, 4f);
            // Now and then a line out loud: an exchange of the language model's about the two and what
            // they eat, or else the pack's table talk.
            if (now < chatAt || rng.NextDouble() > 0.2) return;
            var gem = GeminiClient.Instance;
            // The callback runs later, and these locals are what it uses.
            Actor fa = a, fb = mate;
            if (gem != null && gem.CanBanter && gem.RequestMessBanter(MessContext(fa, fb), (lineA, lineB) =>
                {
                    // A null first line means the model gave nothing, so the pack's table talk is
                    // used instead.
                    if (lineA == null) { TableTalk(fa, fb); return; }
                    if (!SayAs(fa.id, lineA)) return;
                    // The other answers after the first line, as on the bridge.
                    fb.answer = lineB;
                    // The reply waits 2.4 s plus 0.045 s a character of the first line; for
                    // example, 40 characters gives 4.2 s.
                    fb.answerAt = Time.time + 2.4f + lineA.Length * 0.045f;
                }))
            {
                // Once the request is accepted, the 45 second gap starts whether or not lines come
                // back.
                chatAt = now + 45f;
                return;
            }
            TableTalk(a, mate);
        }

        void TableTalk(Actor a, Actor mate)
        {
            if (!MessCookLines.Has("mess.chat")) return;
            var line = MessCookLines.Pick("mess.chat", rng, a.id, CrewChat.ShortName(mate.crew), mate.crew.rank,
                                          MessCookLines.Spoken(Replicables.Find(a.hold)?.name), Role(mate.crew));
            // chatAt moves only when a line is actually spoken.
            if (line != null && SayAs(a.id, line)) chatAt = Time.time + 45f;
        }

        static string MessContext(Actor a, Actor b)
        {
            var sb = new System.Text.StringBuilder();
            Diner(sb, "Diner A: ", a.crew);
            Diner(sb, "Diner B: ", b.crew);
            sb.Append(FoodNote(a)).Append(FoodNote(b));
            // The context is two diner lines, then any food notes, then the instruction.
            sb.Append("They are having dinner at one table in the mess hall.\nWrite one short exchange: A speaks, B replies.");
            return sb.ToString();
        }

        static void Diner(System.Text.StringBuilder sb, string label, CrewMember c)
        {
            sb.Append(label).Append(CrewChat.ShortName(c)).Append(", ").Append(c.species).Append(", ").Append(Role(c))
              .Append(", traits ").Append(c.traitA).Append(" and ").Append(c.traitB).Append(".\n");
        }

        // What the food in front of them does to how they sound; empty when nothing is left or it has no say.
        static string FoodNote(Actor a)
        {
            // Gives no note once the plate is empty.
            var d = a.portions > 0 ? Replicables.Find(a.hold) : null;
            return d != null ? FoodFx.GeminiNote(d, null, CrewChat.ShortName(a.crew)) : "";
        }

        // Someone eating at the same table, or on the next bar stool.
        Actor Mate(Actor a)
        {
            foreach (var o in actors.Values)
            {
                // Both must be seated and eating.
                if (o == a || o.step != Step.Eat || o.seat == null || a.seat == null) continue;
                if (o.seat.table != null && o.seat.table == a.seat.table) return o;
                // Bar neighbours are stools whose indices differ by one; for example, 3 pairs with
                // 4 but not with 5. The first match in dictionary order wins.
                if (o.seat.bar && a.seat.bar && Mathf.Abs(o.seat.index - a.seat.index) == 1) return o;
            }
            return null;
        }

        void CookIdle(float now)
        {
            if (now < cookIdleAt) return;
            // The timer resets even when the camera is elsewhere, so missed idle lines are not
            // caught up.
            cookIdleAt = now + R(90f, 200f);
            if (CameraInMess()) CookSays("cook.idle", null, "", now);
        }

        void CookSays(string group, Actor to, string item, float now)
        {
            // Serving and idle lines share the 12 second quiet gap.
            if (now < cookQuiet || !MessCookLines.Has(group)) return;
            var c = to != null ? to.crew : null;
            var line = MessCookLines.Pick(group, rng, CookId, c != null ? CrewChat.ShortName(c) : "",
                                          c != null ? c.rank : "", item, Role(c));
            if (line != null && SayAs(CookId, line)) cookQuiet = now + 12f;
        }

        static string Role(CrewMember c)
        {
            if (c == null) return "";
            // The job wins; the station title is the fallback.
            return string.IsNullOrEmpty(c.job) ? CrewInfo.Title(c.station) : c.job;
        }

        void Leave(Actor a)
        {
            // Brings a seated body back up to floor height before it walks.
            if (a.sit) a.pos = new Vector3(a.pos.x, 0f, a.pos.z);
            a.sit = false;
            a.seat = null;
            // The empty dish goes back to the replicators; a meal not yet done is taken along.
            if (a.portions == 0) a.hold = "";
            a.step = Step.Leave;
            if (a.pos.x < DoorInX - 0.1f)
            {
                // Still out in the hallway: straight back to the lift.
                a.path.Clear();
                // From the hallway it walks to the hall line at its current z, then along it to
                // the lift.
                a.path.Add(new Vector2(HallX, a.pos.z));
                a.path.Add(Lift);
                return;
            }
            ViaDoor(a, Flat(a.pos), false);
        }

        // ------------------------------------------------------------------ walking

        static Vector2 Flat(Vector3 p) { return new Vector2(p.x, p.z); }

        Vector2 SeatFloor(MessSeatInfo s)
        {
            // With no seat the goal falls back to the mess origin.
            return s != null && s.seat != null ? Flat(mess.InverseTransformPoint(s.seat.transform.position)) : Flat(Vector3.zero);
        }

        // One step along the path; true once at its end.
        bool Move(Actor a, float dt)
        {
            if (a.path.Count == 0) return true;
            var p = Flat(a.pos);
            var to = a.path[0] - p;
            var d = to.magnitude;
            var step = WalkSpeed * dt;
            // Snaps onto the waypoint when this frame's step reaches it; the rest of the step is
            // not carried over to the next point.
            if (d <= step) { p = a.path[0]; a.path.RemoveAt(0); }
            else p += to / d * step;
            // Turns at up to 540 degrees a second toward the heading; Atan2(x, z) gives yaw about
            // +y with zero along +z.
            if (d > 0.01f) a.yaw = Mathf.MoveTowardsAngle(a.yaw, Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg, 540f * dt);
            // Walking always puts the body at floor height.
            a.pos = new Vector3(p.x, 0f, p.y);
            return a.path.Count == 0;
        }

        // Round the furniture to a spot in the hall; straight there if the grid finds no way.
        void Route(Actor a, Vector2 goal)
        {
            // Stands up first so the path starts from the floor.
            if (a.sit) { a.sit = false; a.pos = new Vector3(a.pos.x, 0f, a.pos.z); }
            a.path.Clear();
            // A null path from the grid means walking straight at the goal.
            var p = nav.Path(Flat(a.pos), goal);
            if (p != null) a.path.AddRange(p);
            else a.path.Add(goal);
        }

        // From the lift along the hallway and in by the door with the shorter walk, or the same
        // way out.
        void ViaDoor(Actor a, Vector2 inside, bool entering)
        {
            List<Vector2> best = null;
            float bestLen = float.MaxValue, bestZ = DoorZ;
            foreach (var dz in new[] { DoorZ, -DoorZ })
            {
                var door = new Vector2(DoorInX, dz);
                var p = entering ? nav.Path(door, inside) : nav.Path(inside, door);
                // Adds the hallway distance from the lift to the door. With the lift at z 23.2,
                // the +7 door adds 16.2 m and the -7 door adds 30.2 m, so the far door wins only
                // if its inside path is more than 14 m shorter.
                var len = MessNav.Length(door, p) + Mathf.Abs(Lift.y - dz);
                if (len < bestLen) { bestLen = len; best = p; bestZ = dz; }
            }
            a.path.Clear();
            // The hallway leg runs from the hall line to outside the door and then to inside it.
            var hall = new[] { new Vector2(HallX, bestZ), new Vector2(DoorOutX, bestZ), new Vector2(DoorInX, bestZ) };
            if (entering)
            {
                a.path.AddRange(hall);
                if (best != null) a.path.AddRange(best); else a.path.Add(inside);
            }
            else
            {
                if (best != null) a.path.AddRange(best);
                // Leaving walks the same hallway points in reverse and ends at the lift.
                for (var i = hall.Length - 1; i >= 0; i--) a.path.Add(hall[i]);
                a.path.Add(Lift);
            }
        }

        // ------------------------------------------------------------------ seats

        MessSeatInfo FreeSeat()
        {
            var free = new List<MessSeatInfo>();
            foreach (var s in MessFurniture.Seats)
                if (s.seat != null && !Used(s) && !PlayerOn(s.seat.transform)) free.Add(s);
            return free.Count > 0 ? free[rng.Next(free.Count)] : null;
        }

        bool Used(MessSeatInfo s)
        {
            foreach (var a in actors.Values) if (a.seat == s) return true;
            return false;
        }

        static bool PlayerOn(Transform seat)
        {
            var av = NetAvatars.Instance;
            if (av == null) return false;
            // Checks the local player and then every remote avatar.
            if (Near(av.LocalPlayer, seat)) return true;
            foreach (var r in av.All) if (r != null && Near(r.transform, seat)) return true;
            return false;
        }

        static bool Near(Transform t, Transform seat)
        {
            if (t == null) return false;
            var d = t.position - seat.position;
            d.y = 0f;
            // 0.36 is 0.6 squared, so this means within 0.6 m horizontally.
            return d.sqrMagnitude < 0.36f;
        }

        // ------------------------------------------------------------------ bodies

        Actor Add(string id, CrewMember c, bool cook, bool mirror, CrewDivision div)
        {
            // The cook has fixed grey-white colours; crew colours come from division and species.
            var uniform = cook ? new Color(0.82f, 0.84f, 0.88f) : CrewAvatars.UniformColor(div);
            var skin = cook ? new Color(0.62f, 0.66f, 0.72f) : CrewAvatars.SkinColor(c.species);
            var hair = cook ? new Color(0.2f, 0.22f, 0.25f) : CrewAvatars.HairColor(c);
            // Non-mirror bodies start as Cook; Arrive overwrites this with ToRep right after.
            var a = new Actor
            {
                id = id, crew = c, cook = cook, step = mirror ? Step.Mirror : Step.Cook,
                view = MessActorView.Create(transform, id, CrewChat.ShortName(c), uniform, skin, hair, mirror)
            };
            // The hall doors and the lift open for them as they do for crew.
            LiftDoor.Extra.Add(a.view.transform);
            actors[id] = a;
            return a;
        }

        void Remove(Actor a)
        {
            actors.Remove(a.id);
            if (a.view == null) return;
            LiftDoor.Extra.Remove(a.view.transform);
            Destroy(a.view.gameObject);
        }

        void Clear()
        {
            // Iterates over a copy because Remove changes the dictionary.
            foreach (var a in new List<Actor>(actors.Values)) Remove(a);
        }

        bool CameraInMess()
        {
            var cam = Camera.main;
            return cam != null && MessDeck.RoomOf(cam.transform.position) == Rooms.Mess;
        }

        /// <summary>
        /// Returns a value from a up to just below b.
        /// </summary>
        float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        // ------------------------------------------------------------------ net

        MessStateMsg State()
        {
            // The snapshot lists every actor with mess-frame coordinates, so each client places it
            // with its own mess transform.
            var now = Time.time;
            var s = new MessStateMsg();
            foreach (var a in actors.Values)
                s.a.Add(new MessActorMsg
                {
                    id = a.id, name = a.crew.name, rank = a.crew.rank, sp = (int)a.crew.species,
                    seed = a.crew.modelSeed, div = (int)CrewInfo.DivisionOf(a.crew.station), cook = a.cook,
                    x = a.pos.x, y = a.pos.y, z = a.pos.z, yaw = a.yaw, sit = a.sit,
                    talk = now < a.talkUntil, stink = now < a.stinkUntil,
                    hold = a.hold, hq = a.hold.Length > 0 ? a.portions : -1
                });
            return s;
        }

        void OnState(int from, string json)
        {
            var ns = NetSession.Instance;
            // Only a client takes the hall from the host.
            if (ns == null || !ns.IsClient || from != 0 || mess == null) return;
            MessStateMsg s = null;
            // An unparsable message is ignored and leaves the current bodies as they are.
            try { s = JsonUtility.FromJson<MessStateMsg>(json); } catch (Exception) { }
            if (s == null || s.a == null) return;
            // Each message is a full snapshot, so local bodies missing from it are removed below.
            var seen = new HashSet<string>();
            foreach (var m in s.a)
            {
                if (m == null || string.IsNullOrEmpty(m.id)) continue;
                seen.Add(m.id);
                if (!actors.TryGetValue(m.id, out var a))
                {
                    // The cook reuses the shared CookCrew, which also registers it in Extras on
                    // the client.
                    var c = m.cook ? CookCrew()
                        : new CrewMember { id = m.id, name = m.name ?? "", rank = m.rank ?? "", species = (CrewSpecies)m.sp, modelSeed = m.seed };
                    a = Add(m.id, c, m.cook, true, (CrewDivision)m.div);
                }
                // Clients move the view directly; the actor's own pos and step stay untouched.
                a.view.Set(mess.TransformPoint(new Vector3(m.x, m.y, m.z)), mess.eulerAngles.y + m.yaw, m.sit, m.hold,
                           m.talk, m.hq, m.stink);
            }
            foreach (var a in new List<Actor>(actors.Values)) if (!seen.Contains(a.id)) Remove(a);
        }

        // ------------------------------------------------------------------ for FoodFx and CrewAvatars

        public Transform ViewOf(string id)
        {
            return id != null && actors.TryGetValue(id, out var a) && a.view != null ? a.view.transform : null;
        }

        public bool IsHere(string id) { return ViewOf(id) != null; }

        public bool TryGetPosition(string id, out Vector3 pos)
        {
            var t = ViewOf(id);
            pos = t != null ? t.position : Vector3.zero;
            return t != null;
        }

        /// <summary>
        /// Appends to into without clearing it, and compares squared distances against radius
        /// squared.
        /// </summary>
        public void NpcsNear(Vector3 pos, float radius, List<string> into)
        {
            foreach (var a in actors.Values)
                if (a.view != null && (a.view.transform.position - pos).sqrMagnitude <= radius * radius) into.Add(a.id);
        }

        /// <summary>The actor says the line in crew chat and talks while it lasts; false if not here.</summary>
        public bool SayAs(string id, string line)
        {
            if (string.IsNullOrEmpty(line) || id == null || !actors.TryGetValue(id, out var a) || a.crew == null) return false;
            // Talking lasts 1.5 s plus 0.05 s a character; for example, 30 characters gives 3 s.
            a.talkUntil = Time.time + 1.5f + line.Length * 0.05f;
            if (CrewChat.Instance != null) CrewChat.Instance.Say(a.crew, line, ChatKind.Banter, false);
            return true;
        }

        /// <summary>Gets up and backs off from a spot for a few seconds, then goes back.</summary>
        public void StepAway(string id, Vector3 from)
        {
            if (id == null || !actors.TryGetValue(id, out var a)) return;
            // Only bodies that are eating, cooking or fetching can be shooed.
            if (a.step != Step.Eat && a.step != Step.Cook && a.step != Step.Fetch) return;
            var here = Flat(a.pos);
            var away = here - Flat(mess.InverseTransformPoint(from));
            // When the source is within 0.1 m, the body backs off opposite its facing instead.
            if (away.sqrMagnitude < 0.01f) away = new Vector2(Mathf.Sin(a.yaw * Mathf.Deg2Rad), Mathf.Cos(a.yaw * Mathf.Deg2Rad)) * -1f;
            // Aims 1.6 m away and snaps to the nearest free floor cell.
            Route(a, nav.NearestFree(here + away.normalized * 1.6f));
            a.step = Step.Away;
            a.until = Time.time + R(4f, 7f);
        }

        public void StinkOn(string id, float seconds)
        {
            // Extends the smell time and never shortens it.
            if (id != null && actors.TryGetValue(id, out var a)) a.stinkUntil = Mathf.Max(a.stinkUntil, Time.time + seconds);
        }

        /// <summary>Debug: the seated diner nearest the spot gets a plate of gagh and starts on it.</summary>
        public string DebugEatGagh(Vector3 near)
        {
            var ns = NetSession.Instance;
            // The host's world is the one that counts, so clients only get a message back.
            if (ns != null && ns.IsClient) return "The host runs the mess hall";
            var d = Replicables.Find("gagh");
            if (d == null) return "No gagh on the menu";
            Actor best = null;
            var bd = float.MaxValue;
            foreach (var a in actors.Values)
            {
                if (a.step != Step.Eat) continue;
                var dd = (a.view.transform.position - near).sqrMagnitude;
                if (dd < bd) { bd = dd; best = a; }
            }
            if (best == null) return "Nobody is sitting in the mess hall";
            best.hold = d.id;
            best.portions = Consumables.Portions(d);
            best.nextBite = Time.time + 0.5f;
            // Keeps the diner at least 90 more seconds so the new plate can be eaten.
            best.leaveAt = Mathf.Max(best.leaveAt, Time.time + 90f);
            return CrewChat.ShortName(best.crew) + " is served gagh";
        }
    }
}
