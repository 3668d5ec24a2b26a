using UnityEngine;

namespace Enterprise.Ship
{
    /// <summary>
    /// Warp streaks on the viewscreen: a particle stream in front of the space
    /// camera, flying past like points of light. Invisible at impulse, thin
    /// streaks at warp, dense streaks at high warp, so it grades on speed rather
    /// than switching on. It changes no game time or coordinates; the ship's
    /// physics does that.
    ///
    /// It also widens the lens as warp comes up, with a brief kick when warp
    /// starts or stops.
    /// </summary>
    public class WarpEffect : MonoBehaviour
    {
        /// <summary>
        /// Added to SpaceView.baseFov, so at full warp the 24-degree lens opens to 40, plus any
        /// kick.
        /// </summary>
        public float maxFovBoost = 16f;     // extra FOV at full warp
        public float maxStreakRate = 260f;  // streaks per second, at full warp
        public Color streakColor = new Color(0.7f, 0.85f, 1f, 0.9f);

        ParticleSystem ps;
        float intensity;          // 0 at impulse, 1 at high warp
        float fovPunch;           // brief FOV kick on entering or leaving warp, which eases back
        int lastWarp;
        bool built;
        string problem = "";

        void Update()
        {
            var sv = SpaceView.Instance;
            var mgr = ShipManager.Instance;
            if (sv == null || sv.Cam == null || mgr == null) return;

            // Build runs once, even if it throws, so a broken setup does not retry every frame.
            if (!built)
            {
                try { Build(sv.Cam); }
                catch (System.Exception e)
                {
                    problem = "Setup error: " + e.Message;
                    Debug.LogException(e);
                }
                built = true;
            }

            var s = mgr.State;
            var ctrl = ShipController.Instance;

            // how much warp is on, from the REAL speed, not from a switch: so the
            // streaks fade in as you speed up and stay off around impulse
            float full = ctrl != null ? ctrl.fullImpulse : 100f;
            float unit = ctrl != null ? ctrl.warpUnit : 600f;
            float dt   = Time.deltaTime;
            // Worked example with the defaults: intensity is 0 at 150 m/s or below and reaches 1
            // at 2,400 m/s, so half way, 1,275 m/s, gives 0.5.
            float target = Mathf.InverseLerp(full * 1.5f, unit * 4f, s.speed);
            // it EASES toward the target rather than snapping
            intensity = Mathf.MoveTowards(intensity, target, dt * 1.5f);

            // a kick of the lens when warp starts (wider) or stops (narrower),
            // easing back to zero
            if (s.warpFactor != lastWarp)
            {
                // Only moves between impulse and warp give a kick; a change from one warp factor
                // to another only updates lastWarp.
                if (s.warpFactor > 0 && lastWarp == 0) fovPunch = 10f;
                else if (s.warpFactor == 0 && lastWarp > 0) fovPunch = -4f;
                lastWarp = s.warpFactor;
            }
            // At 25 per second, a +10 kick fades in 0.4 s and a -4 kick in 0.16 s.
            fovPunch = Mathf.MoveTowards(fovPunch, 0f, dt * 25f);
            sv.fovBoost = intensity * maxFovBoost + fovPunch;

            if (ps != null)
            {
                var em = ps.emission;
                em.rateOverTime = intensity * maxStreakRate;  // off at impulse, thicker faster
            }
        }

        /// <summary>
        /// The star streams: particles born on a ring ahead of the camera and
        /// flying back past it, drawn stretched along their motion. The system
        /// hangs off the camera, so it turns with the ship.
        /// </summary>
        void Build(Camera cam)
        {
            var item = new GameObject("WarpStreaks");
            item.transform.SetParent(cam.transform, false);
            ps = item.AddComponent<ParticleSystem>();
            // Cleared before setup, because a new system may already be playing with its default
            // settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 5f;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 0.55f;
            // All motion comes from velocity over lifetime, not start speed, so every streak flies
            // straight back along the camera axis.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            main.startColor = streakColor;
            // Local space keeps the streaks fixed to the camera, so they turn with the ship
            // instead of trailing behind.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 800;

            var em = ps.emission;
            em.enabled = true;
            // Emission starts at zero, so no streaks show until Update sets a rate.
            em.rateOverTime = 0f;                        // Update sets it each frame

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 18f;                          // the ring the streaks start on
            shape.radiusThickness = 0.8f;
            // At 190 units per second over 0.55 s, a streak travels about 104 units, starting 110
            // out, so it fades just before reaching the camera.
            shape.position = new Vector3(0f, 0f, 110f);  // out ahead of the camera
            shape.rotation = Vector3.zero;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(-190f);  // toward the camera, and past it

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var r = item.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 4f;          // streaks drawn long along their motion
            r.velocityScale = 0.05f;
            r.cameraVelocityScale = 0f;  // no stretch from the camera's own movement
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader != null)
                r.sharedMaterial = new Material(shader);
            else
            {
                // streaks are cosmetic: without a particle shader there are
                // none to see, but the view still widens at warp
                problem = "No particle shader found, so there are no warp streaks "
                          + "(the view still widens).";
            }
            ps.Play();
        }

        void OnGUI()
        {
            if (string.IsNullOrEmpty(problem)) return;
            var style = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
            style.normal.textColor = new Color(1f, 0.35f, 0.3f);
            GUI.Label(new Rect(12f, 260f, Screen.width * 0.6f, 100f),
                      "WarpEffect: " + problem, style);
        }
    }
}
