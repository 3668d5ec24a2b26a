using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Deck;

namespace Enterprise.Crew
{
    /// <summary>
    /// The medbay's inpatients: every injured crew member gets a figure,
    /// lying on a bed while one is free and waiting in the corridor
    /// otherwise. Beds are kept for as long as someone is injured, and a
    /// figure walks off when its crew member has recovered.
    /// </summary>
    public class SickbayPatients : MonoBehaviour
    {
        public static SickbayPatients Instance { get; private set; }

        /// <summary>
        /// Waiting in the corridor, where the lift opens, when there is no
        /// free bed.
        /// </summary>
        private static readonly Vector3[] WaitSpots = new Vector3[]
        {
            new Vector3(-0.3f, 0f, 4f), new Vector3(0.9f, 0f, 4f), new Vector3(1.9f, 0f, 4f),
            new Vector3(-0.3f, 0f, 6.9f), new Vector3(0.9f, 0f, 6.9f), new Vector3(1.9f, 0f, 6.9f),
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Published rather than referenced, so the view does not have to
            // know CrewManager exists: without one the answers are nobody.
            SickbayHooks.Patients = Rows;
            // OnDuty returns null when the player holds the post, so a player is never listed as
            // the doctor or nurse.
            SickbayHooks.Doctor = () => OnDuty(CrewStation.Medical);
            SickbayHooks.Nurse = () => OnDuty(CrewStation.Nurse);
            SickbayHooks.RecoveryBoost = () =>
                CrewManager.Instance != null ? CrewManager.Instance.RecoveryBoost : 1f;
            // This only changes people; the periodic sync puts the figures
            // in the room.
            SickbayHooks.InjureRandom = (n) =>
            {
                if (CrewManager.Instance != null) CrewManager.Instance.InjureRandom(n);
            };
        }

        /// <summary>
        /// After scene load, and only in a scene with a turbolift door.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance != null) return;
            // Scenes without a turbolift door get no ward at all.
            if (GameObject.Find("TurboliftDoor") == null) return;
            new GameObject("SickbayPatients").AddComponent<SickbayPatients>();
        }

        private readonly Dictionary<string, PatientFigure> figures =
            new Dictionary<string, PatientFigure>();

        // The first sync snaps rather than walking - you have just arrived, so
        // the ward is where it is.
        private bool first = true;
        private float timer;
        private CrewManager cm;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            foreach (PatientFigure f in figures.Values)
                if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            figures.Clear();
        }

        // ---- Reads ----

        /// <summary>The crew member holding a post on the living ship, if there is one here.</summary>
        private static string OnDuty(CrewStation st)
        {
            CrewManager m = CrewManager.Instance;
            // Null when there is no manager, the player holds the post, or it is empty.
            CrewMember c = m != null && !m.PlayerHolds(st) ? m.GetOccupant(st) : null;
            return c == null ? null : c.DisplayName;
        }

        private static List<CrewMember> Injured()
        {
            List<CrewMember> list = new List<CrewMember>();
            CrewManager m = CrewManager.Instance;
            if (m == null || m.Data == null) return list;
            for (int i = 0; i < m.Data.roster.Count; i++)
            {
                CrewMember c = m.Data.roster[i];
                if (c.status == CrewStatus.Injured && !c.retired) list.Add(c);
            }
            // Oldest injury first, with id as tie-break, so bed order and waiting order stay the
            // same from one sync to the next.
            list.Sort((a, b) =>
            {
                int t = a.injuredFrom.CompareTo(b.injuredFrom);
                return t != 0 ? t : string.CompareOrdinal(a.id, b.id);
            });
            return list;
        }

        private static float Recovery(CrewMember c)
        {
            CrewManager m = CrewManager.Instance;
            // Assumes a manager with Data; only reached through Injured, which returns empty
            // without one.
            double now = m.Data.shipSeconds;
            double from = c.injuredFrom;
            // A missing or inverted start is replaced by one day before the end, e.g. injuredUntil
            // 500000 with DaySeconds 86400 gives from 413600.
            if (from <= 0 || from >= c.injuredUntil) from = c.injuredUntil - m.DaySeconds;
            // The divisor is at least 1 second, so an injury ending when it began cannot divide by
            // zero; the result is held in 0..1.
            return Mathf.Clamp01((float)((now - from) / Math.Max(1.0, c.injuredUntil - from)));
        }

        private static string StatusText(float rec, bool onBed)
        {
            if (!onBed) return "Waiting for a bed";
            if (rec < 0.2f) return "Serious";
            if (rec < 0.5f) return "Stable";
            if (rec < 0.85f) return "Recovering";
            return "Nearly fit";
        }

        private static List<PatientRow> Rows()
        {
            List<PatientRow> rows = new List<PatientRow>();
            foreach (CrewMember c in Injured())
            {
                float rec = Recovery(c);
                rows.Add(new PatientRow
                {
                    bed = c.bedPlus1, name = c.DisplayName, recovery = rec,
                    status = StatusText(rec, c.bedPlus1 > 0), crewId = c.id,
                });
            }
            return rows;
        }

        // ---- Figures ----

        private void AssignBeds()
        {
            List<CrewMember> injured = Injured();
            int beds = Sickbay.Beds.Count;
            // With no beds nobody is assigned and existing beds are left as they are.
            if (beds == 0) return;
            bool[] taken = new bool[beds];
            bool changed = false;

            // Anyone who is no longer injured is not in a bed.
            for (int i = 0; i < cm.Data.roster.Count; i++)
            {
                CrewMember c = cm.Data.roster[i];
                if (c.status != CrewStatus.Injured && c.bedPlus1 != 0) { c.bedPlus1 = 0; changed = true; }
            }
            // Keep the beds people already have - moving them would be
            // someone getting out of bed to make room.
            foreach (CrewMember c in injured)
            {
                if (c.bedPlus1 <= 0) continue;
                int b = c.bedPlus1 - 1;
                // A bed is given up if it no longer exists, is already claimed by an earlier
                // patient, or has the player on it.
                if (b >= beds || taken[b] || Sickbay.BedHasPlayer(b)) { c.bedPlus1 = 0; changed = true; }
                else taken[b] = true;
            }
            // Everyone else in the first free one, skipping a bed the player
            // is lying on.
            foreach (CrewMember c in injured)
            {
                if (c.bedPlus1 > 0) continue;
                for (int b = 0; b < beds; b++)
                {
                    if (taken[b] || Sickbay.BedHasPlayer(b)) continue;
                    taken[b] = true;
                    c.bedPlus1 = b + 1;
                    changed = true;
                    break;
                }
            }
            // Touch is only called when a bed really changed, not every half second.
            if (changed) cm.Touch();
        }

        private void Update()
        {
            if (cm == null) cm = CrewManager.Instance;
            if (cm == null || cm.Data == null || Sickbay.Instance == null) return;
            timer -= Time.deltaTime;
            // Syncs run every half second, not every frame.
            if (timer > 0f) return;
            timer = 0.5f;

            // A remote copy only shows the beds it is given; assignment runs on the side that owns
            // the data.
            if (!cm.isRemote) AssignBeds();
            SyncFigures();
            // Cleared after the first sync so later moves walk instead of snapping.
            first = false;
        }

        private void SyncFigures()
        {
            List<CrewMember> injured = Injured();
            HashSet<string> want = new HashSet<string>();
            int wait = 0;

            foreach (CrewMember c in injured)
            {
                want.Add(c.id);
                PatientFigure f;
                // A new figure is put in its place at once, like everyone on the first sync.
                bool snap = first;
                if (!figures.TryGetValue(c.id, out f) || f == null)
                {
                    f = PatientFigure.Create(c, transform);
                    figures[c.id] = f;
                    snap = true;
                }
                f.crew = c;
                if (c.bedPlus1 > 0) f.LieOn(c.bedPlus1 - 1, snap);
                else f.Wait(Sickbay.ToWorld(WaitSpots[Mathf.Min(wait++, WaitSpots.Length - 1)]), snap);
            }

            // Anyone who is no longer here is fit again, or gone, or dead.
            // The recovered walk off; the rest, and everyone on the first
            // sync, simply disappear.
            List<string> gone = null;
            foreach (KeyValuePair<string, PatientFigure> kv in figures)
            {
                // Figures destroyed elsewhere are dropped from the map.
                if (kv.Value == null) { (gone = gone ?? new List<string>()).Add(kv.Key); continue; }
                if (want.Contains(kv.Key)) continue;
                CrewMember c = cm.ById(kv.Key);
                if (c == null || c.status == CrewStatus.Dead || c.status == CrewStatus.Dismissed || first)
                    kv.Value.Remove();
                else
                    kv.Value.Recovered();
                (gone = gone ?? new List<string>()).Add(kv.Key);
            }
            if (gone != null) for (int i = 0; i < gone.Count; i++) figures.Remove(gone[i]);
        }
    }
}
