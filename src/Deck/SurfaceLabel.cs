using UnityEngine;

namespace Enterprise.Deck
{
    // A TextMesh is drawn from both sides, so from behind a wall it shows the
    // label mirrored and the text looks wrong. One of these is on every TextMesh
    // made with DeckKit.Label and decides each tenth of a second whether
    // there is a wall between the player and this sign.
    public class SurfaceLabel : MonoBehaviour
    {
        public float maxDistance = 6f;
        MeshRenderer rend;
        float timer;
        /// <summary>
        /// Shared by every label, so Camera.main is looked up only when the cached camera is gone.
        /// </summary>
        static Camera cam;

        void Awake()
        {
            rend = GetComponent<MeshRenderer>();
            // Hidden from the start, so no mirrored frame shows before the first check.
            if (rend) rend.enabled = false;
            // A random start in 0 to 0.1 s spreads the checks of many labels across frames.
            timer = Random.value * 0.1f;
        }

        // Ten wall checks a second are enough for a sign, and the camera is
        // cached once for all labels.
        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f || rend == null) return;
            timer = 0.1f;
            if (!cam) cam = Camera.main;
            rend.enabled = cam && Visible(cam);
        }

        bool Visible(Camera c)
        {
            Vector3 to = c.transform.position - transform.position;
            float d = to.magnitude;
            // Too far away, or so close that the direction is unreliable.
            if (d > maxDistance || d < 0.01f) return false;
            Vector3 dir = to / d;
            // The camera must be on the sign's -forward side, at most about 87 degrees off its
            // facing.
            if (Vector3.Dot(dir, -transform.forward) < 0.05f) return false;
            // Starts 1 cm off the sign so a surface right behind the text is not hit at the
            // origin; RaycastAll is unordered, so any blocking hit hides the sign.
            RaycastHit[] hits = Physics.RaycastAll(
                transform.position + dir * 0.01f, dir, d - 0.01f, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider h = hits[i].collider;
                // The player's own body, the camera rig and lift buttons do not count as walls.
                if (h.GetComponentInParent<CharacterController>()) continue;
                if (h.transform.IsChildOf(c.transform)) continue;
                if (h.GetComponent<LiftButton>()) continue;
                return false;
            }
            return true;
        }
    }
}
