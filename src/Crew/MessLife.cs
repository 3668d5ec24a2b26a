/*
 * Defines the network message for mess actors and the scene object that shows one of them. A view
 * is built with a figure and a floating coloured name label, and it is driven by repeated Set
 * calls. Those calls either place it at once or, for mirrored views, set a target that Update
 * eases toward each frame. Update also derives walk speed, sit blend and talking state for the
 * figure, and rebuilds the carried tray whenever the held item or its portion count changes.
 * LateUpdate shows the label only near the camera and turns it to face the viewer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Enterprise.Carry;
using Enterprise.Padd;
using Enterprise.Player;

namespace Enterprise.Crew
{
    // One mess actor as sent over the network.
    [Serializable]
    public class MessActorMsg
    {
        public string id;
        public string name;
        public string rank;
        public int sp;
        public int seed;
        public int div;
        public bool cook;
        public float x;
        public float y;
        public float z;
        public float yaw;
        public bool sit;
        public bool talk;
        public bool stink;
        /// <summary>
        /// Defaults to empty so a message without this field reads as carrying nothing.
        /// </summary>
        public string hold = "";
        public int hq = -1;
    }

    [Serializable]
    class MessStateMsg
    {
        public List<MessActorMsg> a = new List<MessActorMsg>();
    }

    // The body of one mess actor: a figure, a name label and, when carrying,
    // a tray with the held item on it.
    public class MessActorView : MonoBehaviour
    {
        public string id;
        /// <summary>
        /// True for views that copy state from elsewhere and should glide toward each update
        /// instead of jumping.
        /// </summary>
        public bool mirror;
        HumanFigure fig;
        TextMesh label;
        Transform prop;
        Vector3 target;
        float targetYaw;
        bool targetSit;
        bool carrying;
        float speed;
        float sit;
        float talkUntil;
        Vector3 lastPos;
        string propId = "";
        /// <summary>
        /// The first Set always places the view directly, even when mirrored, so a new actor does
        /// not slide in from the origin.
        /// </summary>
        bool first = true;
        string hold = "";
        int holdQ = -1;
        int propQ = -1;
        /// <summary>
        /// The built-in font is cached statically and shared by every label.
        /// </summary>
        static Font font;

        public static MessActorView Create(Transform parent, string id, string shortName,
                                           Color uniform, Color skin, Color hair, bool mirror)
        {
            var go = new GameObject("Mess_" + id);
            go.transform.SetParent(parent, false);
            var v = go.AddComponent<MessActorView>();
            v.id = id;
            v.mirror = mirror;
            v.fig = HumanFigure.Build(go.transform, uniform, skin, hair);
            // The label sits 2.05 m above the actor's origin and takes the uniform colour.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var lg = new GameObject("Label");
            lg.transform.SetParent(go.transform, false);
            lg.transform.localPosition = new Vector3(0f, 2.05f, 0f);
            v.label = lg.AddComponent<TextMesh>();
            v.label.text = shortName;
            v.label.characterSize = 0.022f;
            v.label.fontSize = 64;
            v.label.anchor = TextAnchor.MiddleCenter;
            v.label.alignment = TextAlignment.Center;
            v.label.color = uniform;
            if (font != null)
            {
                v.label.font = font;
                // The label renders with the font's own material.
                lg.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            }
            return v;
        }

        public void Set(Vector3 pos, float yaw, bool sitting, string holdId, bool talking,
                        int holdPortions = -1, bool stink = false)
        {
            target = pos;
            targetYaw = yaw;
            targetSit = sitting;
            // A null item id is stored as empty, meaning empty hands; the portion count is passed
            // on as given.
            hold = holdId ?? "";
            holdQ = holdPortions;
            // Each Set that carries the stink flag adds a 1.5 second puff, so stink lasts only as
            // long as updates keep flagging it.
            if (stink) SoftPuffs.Stink(transform, 1.5f);
            // Talking lasts 0.4 s after each flagged Set, so continued speech needs repeated
            // updates.
            if (talking) talkUntil = Time.time + 0.4f;
            if (first || !mirror)
            {
                transform.position = pos;
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                if (first) lastPos = pos;
                first = false;
            }
        }

        void Update()
        {
            if (mirror)
            {
                // Frame-rate independent easing: at 60 fps k is about 0.14, so the view covers
                // about 14% of the remaining gap each frame. A gap over 4 m is jumped instead.
                var k = 1f - Mathf.Exp(-9f * Time.deltaTime);
                transform.position = (target - transform.position).sqrMagnitude > 16f
                    ? target : Vector3.Lerp(transform.position, target, k);
                transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(transform.eulerAngles.y, targetYaw, k), 0f);
            }
            var moved = transform.position - lastPos;
            moved.y = 0f;
            // Speed comes from horizontal movement since the last frame, capped at 4 and smoothed,
            // so it works whether the position was eased here or set by Set.
            var v = Time.deltaTime > 0f ? moved.magnitude / Time.deltaTime : 0f;
            speed = Mathf.Lerp(speed, Mathf.Min(v, 4f), 1f - Mathf.Exp(-10f * Time.deltaTime));
            lastPos = transform.position;
            // The sit blend moves at 2.5 per second, taking 0.4 s to go fully between standing and
            // sitting; above half-seated, walk speed is passed as zero.
            sit = Mathf.MoveTowards(sit, targetSit ? 1f : 0f, Time.deltaTime * 2.5f);
            var holding = hold.Length > 0;
            fig.Animate(sit > 0.5f ? 0f : speed, sit, Time.time < talkUntil, holding, false, holding, false, holding, 0f);
            // Changes are compared with what the tray was last built for, so the prop is only
            // rebuilt when the held id or portion count actually changes.
            if (hold != propId || holdQ != propQ) RebuildProp();
        }

        void RebuildProp()
        {
            // The old tray is destroyed before the new one is built, so there is never more than
            // one.
            if (prop != null) Destroy(prop.gameObject);
            prop = null;
            propId = hold;
            propQ = holdQ;
            carrying = propId.Length > 0;
            if (!carrying) return;
            var tray = new GameObject("Tray");
            // The tray hangs from the pelvis when the figure has one, otherwise from the body
            // root, held 0.42 m forward and tilted slightly.
            tray.transform.SetParent(fig.pelvis != null ? fig.pelvis : fig.bodyRoot, false);
            tray.transform.localPosition = new Vector3(0f, 0.04f, 0.42f);
            tray.transform.localRotation = Quaternion.Euler(-8f, 0f, 0f);
            var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The plate's collider is removed, so the carried tray is only visual.
            Destroy(plate.GetComponent<Collider>());
            plate.transform.SetParent(tray.transform, false);
            plate.transform.localScale = new Vector3(0.36f, 0.018f, 0.24f);
            plate.GetComponent<Renderer>().sharedMaterial = PaddModel.Mat(new Color(0.22f, 0.24f, 0.28f));
            var it = Replicables.Build(propId);
            if (it != null)
            {
                it.transform.SetParent(tray.transform, false);
                it.transform.localPosition = new Vector3(0f, 0.009f, 0f);
                it.transform.localScale = Vector3.one * 0.85f;
                var cv = it.GetComponent<ConsumeVisual>();
                // A negative portion count leaves the item's visual as built.
                if (cv != null && propQ >= 0) cv.Apply(propQ, false);
            }
            prop = tray.transform;
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null || label == null) return;
            // The label is hidden beyond 7 m from the camera. When shown, its forward axis points
            // away from the camera so the text reads the right way round.
            var near = Vector3.Distance(cam.transform.position, transform.position) < 7f;
            label.gameObject.SetActive(near);
            if (near)
                label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position);
        }
    }
}
