/*
 * Checks the distance to Camera.main every 0.2 s of unscaled time and caches the result. While the
 * camera is 10 m or more away, Update stops there, leaving the last material and scale in place.
 * When near, it writes the material only when it differs from the last one set, and writes the
 * scale only when it differs.
 */
using System;
using UnityEngine;
using Enterprise.Player;

namespace Enterprise.Deck
{
    // Button highlight: swaps to the alternate material while useAlt holds
    // and grows while aimed at.  Only updates when the camera is close.
    public class LookButton : MonoBehaviour
    {
        public Renderer rend;
        public Material idle, alt;
        public Func<bool> useAlt;
        public float baseScale = 1f;
        float timer;
        Material shown;
        bool near = true;

        void Update()
        {
            timer -= Time.unscaledDeltaTime;
            if (timer <= 0f) {
                timer = 0.2f;
                var cam = Camera.main;
                near = cam != null &&
                    (cam.transform.position - transform.position).sqrMagnitude < 10f * 10f;
            }
            if (!near || rend == null) return;
            bool aimed = DeckPanel.AimedDoor == gameObject;
            var wantAlt = useAlt != null && useAlt();
            var m = wantAlt ? alt : idle;
            if (m != shown) { shown = m; rend.sharedMaterial = m; }
            float want = baseScale * (aimed ? 1.35f : 1f);
            // Scale is always written uniformly, so checking x alone is enough.
            if (!Mathf.Approximately(transform.localScale.x, want))
                transform.localScale = new Vector3(want, want, want);
        }
    }
}
