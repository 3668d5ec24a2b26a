// Stand-in for Unity (UnityEngine): Camera with real view and projection math (draws nothing), and Skybox.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        float fov = 60f, near = 0.3f, far = 1000f, orthoSize = 5f, aspectSet = -1f;
        bool customProjection;
        Matrix4x4 projection;
        bool customWorldToCamera;
        Matrix4x4 worldToCamera;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get => fov; set => fov = Mathf.Clamp(value, 1e-05f, 179f); }
        public float nearClipPlane { get => near; set => near = value; }
        public float farClipPlane { get => far; set => far = value; }
        public bool orthographic { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;

        public Rect rect
        {
            get => viewport;
            set
            {
                float x0 = Mathf.Clamp01(value.xMin), y0 = Mathf.Clamp01(value.yMin);
                float x1 = Mathf.Clamp01(value.xMax), y1 = Mathf.Clamp01(value.yMax);
                viewport = Rect.MinMaxRect(x0, y0, Mathf.Max(x0, x1), Mathf.Max(y0, y1));
            }
        }

        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get => new Rect(viewport.x * TargetWidth, viewport.y * TargetHeight, viewport.width * TargetWidth, viewport.height * TargetHeight);
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => (int)Math.Round(viewport.width * TargetWidth);
        public int pixelHeight => (int)Math.Round(viewport.height * TargetHeight);

        // Width over height of the viewport unless set by script (ResetAspect goes back to that).
        public float aspect
        {
            get => aspectSet > 0f ? aspectSet : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectSet = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection) return projection;
                if (orthographic)
                {
                    // The orthographic half-height is fixed at 5 here. In Unity it is the camera's
                    // orthographicSize, which defaults to 5 and can be changed.
                    float hw = orthoSize * aspect;
                    return Matrix4x4.Ortho(-hw, hw, -orthoSize, orthoSize, near, far);
                }
                return Matrix4x4.Perspective(fov, aspect, near, far);
            }
            set { projection = value; customProjection = true; }
        }

        // Camera space is OpenGL's: the camera looks down its -Z axis, so Unity flips Z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (customWorldToCamera) return worldToCamera;
                var t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
            set { worldToCamera = value; customWorldToCamera = true; }
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        // ---- conversions: viewport (0..1), screen (pixels from bottom-left), world; z is depth in world units

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cp = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(cp.x, cp.y, cp.z, 1f);
            float w = clip.w;
            if (Mathf.Abs(w) < 1e-20f) w = w < 0f ? -1e-20f : 1e-20f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -cp.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return ViewportToScreenPoint(v);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3(pr.width != 0f ? (position.x - pr.x) / pr.width : 0f,
                               pr.height != 0f ? (position.y - pr.y) / pr.height : 0f, position.z);
        }

        // The camera-space points where the view ray through a viewport point meets the near and far planes.
        void ViewRay(Vector3 viewport, out Vector3 nearPt, out Vector3 farPt)
        {
            var inv = projectionMatrix.inverse;
            float nx = viewport.x * 2f - 1f, ny = viewport.y * 2f - 1f;
            Vector4 a = inv * new Vector4(nx, ny, -1f, 1f), b = inv * new Vector4(nx, ny, 1f, 1f);
            nearPt = new Vector3(a.x, a.y, a.z) / a.w;
            farPt = new Vector3(b.x, b.y, b.z) / b.w;
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            ViewRay(pos, out var a, out var b);
            var c2w = cameraToWorldMatrix;
            Vector3 wa = c2w.MultiplyPoint3x4(a), wb = c2w.MultiplyPoint3x4(b);
            return new Ray(wa, wb - wa);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        // Drawing is not stood in for: these do the bookkeeping only.
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask)
        {
            // faceMask is not read here. In Unity its bits choose which of the six cube faces get
            // rendered.
            if (cubemap == null || cubemap.dimension != Rendering.TextureDimension.Cube) return false;
            if (!cubemap.IsCreated()) cubemap.Create();
            return true;
        }

        static bool Usable(Camera c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        // The first enabled camera on an active GameObject tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in LiveComponents<Camera>())
                    if (Usable(c) && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }
}
