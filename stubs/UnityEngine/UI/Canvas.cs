// Stand-in for Unity (UnityEngine, UnityEngine.UI): Canvas, RenderMode, CanvasGroup, CanvasScaler, UIBehaviour.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    // A screen-space root canvas drives its RectTransform, as Unity does at canvas update time: the rect is
    // the screen size / scaleFactor with the pivot at its centre, placed at the screen centre with
    // scale = scaleFactor, so world positions under it are screen pixels. The drive is applied lazily,
    // whenever layout under the canvas is read or written, so a canvas switched to WorldSpace right after
    // AddComponent keeps the pose it was given.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        float m_ScaleFactor = 1f;
        static bool s_Driving;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set => m_RenderMode = value;
        }

        public int sortingOrder { get; set; }

        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set { if (value > 0f) m_ScaleFactor = value; }
        }

        /// <summary>No Canvas on any GameObject above this one.</summary>
        internal bool IsRootInternal
        {
            get
            {
                for (Transform t = transform.m_Parent; (object)t != null; t = t.m_Parent)
                    if ((object)t.m_GameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        /// <summary>The topmost Canvas at or above the given transform, or null.</summary>
        internal static Canvas RootCanvasOf(Transform t)
        {
            Canvas found = null;
            for (; (object)t != null; t = t.m_Parent)
            {
                var c = t.m_GameObject.GetComponent<Canvas>();
                if ((object)c != null && !c.m_Destroyed) found = c;
            }
            return found;
        }

        internal static void DriveRootOf(Transform t)
        {
            if (s_Driving) return;
            Canvas root = RootCanvasOf(t);
            if ((object)root != null) root.Drive();
        }

        void Drive()
        {
            if (m_RenderMode == RenderMode.WorldSpace || !(transform is RectTransform rt)) return;
            s_Driving = true;
            try
            {
                float w = Screen.width, h = Screen.height, s = m_ScaleFactor;
                Vector2 size = new Vector2(w / s, h / s);
                Vector2 half = new Vector2(0.5f, 0.5f);
                if (!Exact(rt.m_AnchorMin, Vector2.zero) || !Exact(rt.m_AnchorMax, Vector2.zero) || !Exact(rt.m_Pivot, half) || !Exact(rt.m_SizeDelta, size))
                    rt.ChangeRect(() =>
                    {
                        rt.m_AnchorMin = Vector2.zero; rt.m_AnchorMax = Vector2.zero;
                        rt.m_Pivot = half; rt.m_SizeDelta = size;
                    });

                Vector3 centre = new Vector3(w * 0.5f, h * 0.5f, 0f);
                Transform p = rt.m_Parent;
                if ((object)p == null)
                {
                    rt.m_LocalRotation = Quaternion.identity;
                    rt.m_LocalScale = new Vector3(s, s, s);
                    rt.m_LocalPosition = centre;
                }
                else
                {
                    Quaternion q = rt.rotation;
                    if (q.x != 0f || q.y != 0f || q.z != 0f || q.w != 1f) rt.rotation = Quaternion.identity;
                    Vector3 ps = p.lossyScale;
                    Vector3 ls = new Vector3(ps.x != 0f ? s / ps.x : s, ps.y != 0f ? s / ps.y : s, ps.z != 0f ? s / ps.z : s);
                    if ((rt.m_LocalScale - ls).sqrMagnitude > 1e-12f) rt.m_LocalScale = ls;
                    if ((rt.position - centre).sqrMagnitude > 1e-8f) rt.position = centre;
                }
                rt.SyncSelf();
            }
            finally { s_Driving = false; }
        }

        static bool Exact(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }
    }
}

namespace UnityEngine.UI
{
    // Sets the root canvas's scaleFactor in OnEnable and every Update, as Unity's CanvasScaler does.
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        const float kLogBase = 2f;
        const float kFallbackScreenDPI = 96f, kPointsDPI = 72f;

        ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        float m_MatchWidthOrHeight;
        float m_DynamicPixelsPerUnit = 1f;
        float m_ScaleFactor = 1f;

        protected CanvasScaler() { }

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }

        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set
            {
                m_ReferenceResolution = value;
                const float k_MinimumResolution = 0.00001f;
                if (m_ReferenceResolution.x > -k_MinimumResolution && m_ReferenceResolution.x < k_MinimumResolution)
                    m_ReferenceResolution.x = k_MinimumResolution * Mathf.Sign(m_ReferenceResolution.x);
                if (m_ReferenceResolution.y > -k_MinimumResolution && m_ReferenceResolution.y < k_MinimumResolution)
                    m_ReferenceResolution.y = k_MinimumResolution * Mathf.Sign(m_ReferenceResolution.y);
            }
        }

        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }

        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set => m_DynamicPixelsPerUnit = value; }

        protected virtual void OnEnable() => Handle();

        protected virtual void OnDisable()
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null) c.scaleFactor = 1f;
        }

        protected virtual void Update() => Handle();

        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.IsRootInternal) return;
            if (canvas.renderMode == RenderMode.WorldSpace)
            {
                canvas.scaleFactor = m_DynamicPixelsPerUnit;
                return;
            }
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize:
                    canvas.scaleFactor = m_ScaleFactor;
                    break;
                case ScaleMode.ScaleWithScreenSize:
                {
                    // Match width or height: a weighted average of the width and height ratios in log space.
                    float logWidth = Mathf.Log(Screen.width / m_ReferenceResolution.x, kLogBase);
                    float logHeight = Mathf.Log(Screen.height / m_ReferenceResolution.y, kLogBase);
                    float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                    canvas.scaleFactor = Mathf.Pow(kLogBase, logWeightedAverage);
                    break;
                }
                case ScaleMode.ConstantPhysicalSize:
                    // No display reports a DPI here, so Unity's fallback DPI applies; the unit is points.
                    canvas.scaleFactor = kFallbackScreenDPI / kPointsDPI;
                    break;
            }
        }
    }
}
