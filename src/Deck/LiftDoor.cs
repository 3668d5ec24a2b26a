using System.Collections.Generic;
using UnityEngine;
using Enterprise.Crew;
using Enterprise.Net;
using Enterprise.Player;
using Enterprise.Ship;

namespace Enterprise.Deck
{
    // A sliding lift door: the two leaves slide apart while anyone (the
    // player, a remote avatar, an extra tracked transform or a crew member)
    // is within Radius of the door, and close again once they leave.
    public class LiftDoor : MonoBehaviour
    {
        public const float Radius = 2.4f;
        public const float LeafWidth = 0.7f;    // travel per leaf

        const float OpenTime = 0.55f;
        public Transform[] leaves;              // the two slabs
        /// <summary>
        /// Indexed in parallel with leaves; it must be at least as long as leaves.
        /// </summary>
        public float[] side;                    // +1 / -1
        public float centerHeight = 1.2f;
        float open;                             // 0 closed → 1 open
        float npcTimer;
        bool npcNear;
        static PlayerController player;

        void Update()
        {
            // Held shut while the cabin travels.
            bool someone = !Turbolift.Travelling && SomeoneClose();
            open = Mathf.MoveTowards(open, someone ? 1f : 0f, Time.deltaTime / OpenTime);
            // Smoothstep easing of open, so the leaves start and stop gently.
            float e = open * open * (3f - 2f * open);
            for (int i = 0; i < leaves.Length; i++)
                if (leaves[i] != null)
                    leaves[i].localPosition = new Vector3(side[i] * (0.35f + LeafWidth * e),
                                                          centerHeight, 0);
        }

        bool SomeoneClose()
        {
            if (player == null) player = FindFirstObjectByType<PlayerController>();
            if (player != null && Close(player.transform.position)) return true;
            var na = NetAvatars.Instance;
            if (na != null)
                foreach (var r in na.All)
                    if (r != null && Close(r.transform.position)) return true;
            // Walked backwards so destroyed entries can be removed mid-loop without skipping one.
            for (int i = Extra.Count - 1; i >= 0; i--) {
                if (Extra[i] == null) { Extra.RemoveAt(i); continue; }
                if (Close(Extra[i].position)) return true;
            }
            // Crew avatars are searched only four times a second.
            npcTimer -= Time.deltaTime;
            // Between searches the last npcNear result is returned, so a door can react up to
            // about 0.25 s late to crew.
            if (npcTimer <= 0f) {
                npcTimer = 0.25f;
                npcNear = false;
                var crew = Object.FindObjectsByType<CrewAvatar>(FindObjectsSortMode.None);
                for (int i = 0; i < crew.Length && !npcNear; i++)
                    if (crew[i] != null && Close(crew[i].transform.position))
                        npcNear = true;
            }
            return npcNear;
        }

        // Within Radius horizontally and 2.5 m vertically.
        bool Close(Vector3 p)
        {
            Vector3 dv = p - transform.position;
            // Vertical difference is tested apart from horizontal distance, so a door does not
            // open for someone on another deck.
            if (Mathf.Abs(dv.y) > 2.5f) return false;
            dv.y = 0;
            return dv.sqrMagnitude < Radius * Radius;
        }

        /// <summary>
        /// Callers add and remove transforms here; entries that have been destroyed are pruned
        /// during the check.
        /// </summary>
        public static readonly List<Transform> Extra = new List<Transform>();
    }
}
