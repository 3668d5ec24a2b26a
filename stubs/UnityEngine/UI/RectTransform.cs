// Stand-in for Unity (UnityEngine): RectTransform layout (anchors, pivot, sizeDelta, anchoredPosition) and RectTransformUtility.
using System.Collections.Generic;

namespace UnityEngine
{
    // The rect, anchors and pivot are kept here; localPosition.xy (the Transform's field) is kept equal to
    // the anchor reference point in the parent's rect plus anchoredPosition, as Unity's layout does.
    // Writes that bypass this class (localPosition, position, SetParent) are noticed on the next sync:
    // a changed localPosition moves anchoredPosition, a new parent with an unchanged localPosition keeps it.
    public sealed class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SyncLocal;

        RectTransform() { }

        internal override void OnAttachedInternal()
        {
            base.OnAttachedInternal();
            m_SyncLocal = new Vector2(m_LocalPosition.x, m_LocalPosition.y);
            m_AnchoredPosition = m_SyncLocal - AnchorReference();
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { if (!Same(value, m_AnchorMin)) ChangeRect(() => m_AnchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { if (!Same(value, m_AnchorMax)) ChangeRect(() => m_AnchorMax = value); }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set { if (!Same(value, m_Pivot)) ChangeRect(() => m_Pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { if (!Same(value, m_SizeDelta)) ChangeRect(() => m_SizeDelta = value); }
        }

        public Vector2 anchoredPosition
        {
            get { SyncUp(); return m_AnchoredPosition; }
            set
            {
                SyncUp();
                m_AnchoredPosition = value;
                Place();
            }
        }

        public Vector2 offsetMin
        {
            get { SyncUp(); return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                SyncUp();
                Vector2 offset = value - (m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot));
                Vector2 size = m_SizeDelta - offset;
                Vector2 pos = m_AnchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
                ChangeRect(() => m_SizeDelta = size);
                anchoredPosition = pos;
            }
        }

        public Vector2 offsetMax
        {
            get { SyncUp(); return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                SyncUp();
                Vector2 offset = value - (m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot));
                Vector2 size = m_SizeDelta + offset;
                Vector2 pos = m_AnchoredPosition + Vector2.Scale(offset, m_Pivot);
                ChangeRect(() => m_SizeDelta = size);
                anchoredPosition = pos;
            }
        }

        // ---- layout ----

        static bool Same(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;

        /// <summary>The rect in local space: size from the parent's rect, anchors and sizeDelta; origin at the pivot.</summary>
        internal Rect RectInternal
        {
            get { Canvas.DriveRootOf(this); return RawRect(); }
        }

        Rect RawRect()
        {
            Vector2 size = m_SizeDelta;
            if (m_Parent is RectTransform p) size += Vector2.Scale(p.RawRect().size, m_AnchorMax - m_AnchorMin);
            return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
        }

        // The point of the parent's rect that anchoredPosition is measured from: the anchors, interpolated by the pivot.
        Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform p)) return Vector2.zero;
            Rect r = p.RawRect();
            return new Vector2(
                r.xMin + r.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                r.yMin + r.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        // Writes localPosition.xy from the anchored position.
        void Place()
        {
            Vector2 want = AnchorReference() + m_AnchoredPosition;
            m_LocalPosition = new Vector3(want.x, want.y, m_LocalPosition.z);
            m_SyncLocal = want;
        }

        // Takes in any write made around this class, then places this rect in its parent.
        internal void SyncSelf()
        {
            Vector2 lp = new Vector2(m_LocalPosition.x, m_LocalPosition.y);
            if (!Same(lp, m_SyncLocal))
                m_AnchoredPosition = lp - AnchorReference();
            Place();
        }

        /// <summary>Brings this rect and every RectTransform above it up to date, top first.</summary>
        internal void SyncUp()
        {
            Canvas.DriveRootOf(this);
            SyncChain(this);
        }

        static void SyncChain(RectTransform rt)
        {
            if (rt.m_Parent is RectTransform p) SyncChain(p);
            rt.SyncSelf();
        }

        /// <summary>Changes what the rect's size or pivot depend on; the subtree keeps its anchored positions.</summary>
        internal void ChangeRect(System.Action change)
        {
            SyncUp();
            var nodes = new List<RectTransform>();
            Collect(this, nodes);
            for (int i = 0; i < nodes.Count; i++) nodes[i].SyncSelf();
            change();
            for (int i = 0; i < nodes.Count; i++) nodes[i].Place();
        }

        internal static void Collect(RectTransform rt, List<RectTransform> into)
        {
            into.Add(rt);
            var ch = rt.m_Children;
            for (int i = 0; i < ch.Count; i++)
                if (ch[i] is RectTransform c && !c.m_Destroyed) Collect(c, into);
        }

        /// <summary>Unity's GetWorldCorners: bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        internal void WorldCornersInternal(Vector3[] corners)
        {
            SyncUp();
            Rect r = RawRect();
            Matrix4x4 m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        /// <summary>Axis-aligned bounds of the world corners projected to screen pixels (bottom-left origin).</summary>
        internal Rect ScreenRectInternal(Camera cam)
        {
            var c = new Vector3[4];
            WorldCornersInternal(c);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 s = cam != null ? cam.WorldToScreenPoint(c[i]) : c[i];
                x0 = Mathf.Min(x0, s.x); y0 = Mathf.Min(y0, s.y);
                x1 = Mathf.Max(x1, s.x); y1 = Mathf.Max(y1, s.y);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
    }

    public static class RectTransformUtility
    {
        // With no camera (a screen-space overlay canvas) the ray runs straight into the screen along +z.
        static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            rect.SyncUp();
            Ray ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter)) return false;
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(enter));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return rect.RectInternal.Contains(local);
        }
    }
}
