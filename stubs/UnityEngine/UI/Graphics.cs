// Stand-in for Unity (UnityEngine.UI): Graphic, MaskableGraphic, Image, RawImage, Shadow, Outline, RectMask2D.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;

        protected Graphic() { }

        /// <summary>
        /// Setting color only stores it in this stub, while Unity's Graphic also marks its vertices
        /// for rebuild when the colour changes.
        /// </summary>
        public virtual Color color { get => m_Color; set => m_Color = value; }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only Simple and Sliced exist in this stub, while Unity's Image.Type also has Tiled and
        /// Filled.
        /// </summary>
        public enum Type { Simple = 0, Sliced = 1 }

        protected Image() { }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;
    }

    public class RawImage : MaskableGraphic
    {
        protected RawImage() { }

        public Texture texture { get; set; }
    }

    public abstract class BaseMeshEffect : EventSystems.UIBehaviour
    {
        protected BaseMeshEffect() { }
    }

    public class Shadow : BaseMeshEffect
    {
        const float kMaxEffectDistance = 600f;
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);

        protected Shadow() { }

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }

        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set
            {
                value.x = Mathf.Clamp(value.x, -kMaxEffectDistance, kMaxEffectDistance);
                value.y = Mathf.Clamp(value.y, -kMaxEffectDistance, kMaxEffectDistance);
                m_EffectDistance = value;
            }
        }
    }

    public class Outline : Shadow
    {
        protected Outline() { }
    }

    // Clips the graphics below it to its rect (ScreenReport leaves out text outside it).
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : EventSystems.UIBehaviour
    {
        protected RectMask2D() { }
    }
}
