// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems, Canvas). Nothing is drawn:
// graphics build their meshes into a VertexHelper when built or dirtied, buttons run their onClick
// listeners when clicked, and every other value is held.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Holds canvas, group, selectable and text settings, and runs button onClick listeners in
    /// order through UnityEvent. A graphic rebuilds its mesh into a VertexHelper as soon as it is
    /// enabled or dirtied, and it records the vertex and triangle counts of that mesh. A click here
    /// ignores which pointer button was pressed, unlike Unity, whose Button responds only to the
    /// left button. Mesh effects, layout rebuilds and raycasting do nothing.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component { public Color color { get; set; } = Color.white; public void SetColor(Color c) => color = c; }

    public struct UIVertex
    {
        public Vector3 position; public Vector3 normal; public Color32 color; public Vector4 uv0;
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Ignores the camera and the canvas and always returns true here, unlike Unity, which
            // casts a ray onto the rectangle's plane and returns false when it misses.
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        internal int Count => _listeners.Count;
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
    }
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToList()) l(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    /// <summary>Collects the vertices and triangles a graphic builds in OnPopulateMesh.</summary>
    public sealed class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();
        public int currentVertCount => _verts.Count;
        public int currentIndexCount => _indices.Count;
        public void Clear() { _verts.Clear(); _indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, (Vector4)uv0);
        public void AddVert(UIVertex v) => _verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            if (idx0 < 0 || idx1 < 0 || idx2 < 0 || idx0 >= _verts.Count || idx1 >= _verts.Count || idx2 >= _verts.Count) throw new ArgumentOutOfRangeException(nameof(idx0), "Triangle index out of range.");
            _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2);
        }
        public void Dispose() { }
    }

    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        /// <summary>The mesh last built (vertex and triangle counts), for whoever reads what is shown.</summary>
        public int BuiltVertexCount { get; private set; }
        public int BuiltTriangleCount { get; private set; }

        protected virtual void OnEnable() => Rebuild();
        protected virtual void OnDisable() { }
        /// <summary>
        /// Rebuilds at once here, unlike Unity, which marks the graphic dirty and rebuilds it
        /// during the next canvas update.
        /// </summary>
        public virtual void SetVerticesDirty() { if (isActiveAndEnabled) Rebuild(); }
        public void Rebuild()
        {
            if (gameObject == null) return;
            using var vh = new VertexHelper();
            OnPopulateMesh(vh);
            BuiltVertexCount = vh.currentVertCount; BuiltTriangleCount = vh.currentIndexCount / 3;
        }
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one); vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.right);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }


    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        private Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; SetVerticesDirty(); } }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => _sprite?.texture ?? base.mainTexture;
    }


    public class Text : MaskableGraphic
    {
        private string _text = "";
        public string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Adds four vertices at the origin for each non-whitespace character, with no font
            // layout, unlike Unity, which positions one glyph quad per character. Rich-text tag
            // characters are counted too, so "<b>a</b>" builds 8 quads here.
            foreach (char c in _text) { if (char.IsWhiteSpace(c)) continue; int s = vh.currentVertCount; for (int i = 0; i < 4; i++) vh.AddVert(Vector3.zero, color, Vector2.zero); vh.AddTriangle(s, s + 1, s + 2); vh.AddTriangle(s + 2, s + 3, s); }
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        private bool _interactable = true;
        public bool interactable { get => _interactable; set => _interactable = value; }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool IsInteractable() => _interactable && GetComponentsInParent().All(g => g.interactable);
        private IEnumerable<CanvasGroup> GetComponentsInParent() { for (var t = transform; t != null; t = t.parent) { var g = t.gameObject.GetComponent<CanvasGroup>(); if (g != null) { yield return g; if (g.ignoreParentGroups) yield break; } } }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void Select() { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>A click: the listeners run when the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }


    public abstract class BaseMeshEffect : UIBehaviour { public abstract void ModifyMesh(VertexHelper vh); }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        /// <summary>
        /// Empty here, unlike Unity's Shadow, which adds offset copies of the vertices in
        /// effectColor.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }
    public class Outline : Shadow { }

    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }

    public abstract class LayoutGroup : UIBehaviour { }
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which queues the layout under this rect for
        /// recalculation.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace UnityEngine
{
}
