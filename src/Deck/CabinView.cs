using Enterprise.Access;
using Enterprise.Missions;
using Enterprise.Net;
using Enterprise.Player;
using Enterprise.Ship;
using UnityEngine;
using UnityEngine.UI;

namespace Enterprise.Deck
{
    // Lets the captain work a deck's light switches, turbo lift destination buttons or station
    // order buttons by walking up and pressing E.
    public class DeckControl : MonoBehaviour
    {
        /// <summary>
        /// The fields used depend on kind. Not all of them are set for every control.
        /// </summary>
        public DoorControl kind;
        public CabinView cabin;
        public int bit;
        public Replicator replicator;
        public string arg;
    }

    // A pair of sliding doors. The leaves slide apart from the middle as the player comes
    // up, and close behind them.
    public class CabinDoor : MonoBehaviour
    {
        public Transform[] leaves;
        /// <summary>
        /// Each entry is the sign for the leaf at the same index. This array must be at least as
        /// long as leaves.
        /// </summary>
        public float[] side;
        public float halfWidth = 0.6f;
        public float centerHeight = 1.15f;

        public AccessPoint access;
        public System.Func<bool> autoFor;
        public bool hostOpen;

        private float open; // 0 shut, 1 fully open
        public const float Radius = 1.4f;

        private static PlayerController player;

        private void Update()
        {
            bool want = hostOpen || PredictedOpen();
            // A full stroke takes 0.45 s of scaled time, so doors freeze along with the game
            // clock.
            open = Mathf.MoveTowards(open, want ? 1f : 0f, Time.deltaTime / 0.45f);
            // Smoothstep eases the stroke at both ends: e = 0.5 at open = 0.5, and 0 or 1 at the
            // ends.
            float e = open * open * (3f - 2f * open);
            for (int i = 0; i < leaves.Length; i++)
            {
                if (leaves[i] == null) continue;
                // Each leaf moves from halfWidth/2 when shut to 1.5*halfWidth when open. With 0.6,
                // that is 0.3 to 0.9 from the middle.
                leaves[i].localPosition = new Vector3(side[i] * (halfWidth * 0.5f + halfWidth * e),
                    centerHeight, 0f);
            }
        }

        private bool PredictedOpen()
        {
            if (access == null || Turbolift.Travelling) return false;
            if (autoFor != null && !autoFor()) return false;
            // The cached player is shared by all doors and looked up again only while it is null.
            if (player == null) player = FindFirstObjectByType<PlayerController>();
            if (player == null) return false;
            Vector3 p = player.transform.position - transform.position;
            // Anyone more than 2.5 apart in height is on another deck and does not open the door.
            if (Mathf.Abs(p.y) > 2.5f) return false;
            p.y = 0f;
            if (p.sqrMagnitude > Radius * Radius) return false;
            // The access check runs last, after the cheaper distance tests have passed.
            return AccessCheck.Mine(access).allowed;
        }
    }

    public class CabinView : MonoBehaviour
    {
        public CabinDef def;
        public CabinDoor door;
        public AccessPoint access;
        public float width, depth;

        public Text plateNames;
        public int lightsOff;
        public CabinCull cull;
        public Transform insideSpot;
        private AudioSource chime;

        // On when the switch for that group is up; 255 asks about the whole group.
        public bool LightsOn(int bit)
        {
            // A group counts as on unless every bit in groupMask is off. A single bit is on when
            // its bit is clear.
            return bit == CabinPanels.AllLights ? (lightsOff & groupMask) != groupMask : (lightsOff & (1 << bit)) == 0;
        }

        public void ApplyLights(int mask)
        {
            lightsOff = mask;
            // Off bits also drive culling, so the mask passed in replaces every switch at once.
            if (cull != null) cull.SetOffMask(mask);
        }

        public int groupMask = 1;

        public bool Inside(Vector3 world)
        {
            Vector3 l = transform.InverseTransformPoint(world);
            if (def != null && def.type == CabinType.Captain)
            {
                // The quarters widen towards the back.
                float half = 5.15f + 4.45f * Mathf.Clamp01(l.z / 9f);
                // The cabin runs from z 0.1 to depth. Its height band goes from -0.5 to 3.7 in
                // local units.
                return Mathf.Abs(l.x) < half && l.z > 0.1f && l.z < depth && l.y > -0.5f && l.y < 3.7f;
            }
            return Mathf.Abs(l.x) < width * 0.5f && l.z > 0.1f && l.z < depth && l.y > -0.5f && l.y < 3.7f;
        }

        // The cabin's own doorway stands on its front edge, so this is the door even for
        // a captain's quarters whose front is the full width. Height is dropped: the load
        // is measured against where people stand.
        public Vector3 DoorWorld
        {
            get
            {
                Vector3 p = door != null ? door.transform.position : transform.position;
                return new Vector3(p.x, 0, p.z);
            }
        }

        private string shownNames;

        public void SetNames(string richText)
        {
            // Text is only set when it changes, so the same names can be passed every frame
            // without touching the UI.
            if (plateNames != null && shownNames != richText) { shownNames = richText; plateNames.text = richText; }
        }

        // A note going up when someone steps inside a cabin.
        public void Chime()
        {
            if (chime == null)
            {
                GameObject g = new GameObject("Chime");
                // The 3D source sits at the inside spot when one is given, so the sound comes from
                // inside the room.
                g.transform.SetParent(insideSpot != null ? insideSpot : transform, false);
                chime = g.AddComponent<AudioSource>();
                chime.playOnAwake = false;
                chime.spatialBlend = 1f;
                chime.minDistance = 1.5f;
                chime.maxDistance = 16f;
                chime.volume = 0.8f;
            }
            if (chimeClip == null) chimeClip = MakeChime();
            chime.PlayOneShot(chimeClip);
        }

        private static AudioClip chimeClip;

        private static AudioClip MakeChime()
        {
            int rate = 44100;
            float[] tone = { 659.3f, 987.8f }; // E5 then B5
            // Each note is 14112 samples (0.32 s at 44100), so the clip is 28224 samples long.
            int n = (int)(rate * 0.32f);
            float[] s = new float[n * tone.Length];
            for (int k = 0; k < tone.Length; k++)
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)rate;
                    // An 80-sample fade-in (about 1.8 ms) avoids a click, then the note decays by
                    // e^-7 per second.
                    float env = Mathf.Exp(-t * 7f) * Mathf.Min(1f, i / 80f);
                    s[k * n + i] = Mathf.Sin(2 * Mathf.PI * tone[k] * t) * env * 0.35f;
                }
            AudioClip c = AudioClip.Create("DoorChime", s.Length, 1, rate, false);
            c.SetData(s, 0);
            return c;
        }
    }
}
