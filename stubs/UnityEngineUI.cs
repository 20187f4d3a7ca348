// Stand-in for Unity UI: graphics that build a mesh at the end of a frame, images and a button.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        public static UIVertex simpleVert => new UIVertex { color = Color.white };
    }

    /// <summary>Collects the quads of one mesh build.</summary>
    public class VertexHelper
    {
        public readonly List<UIVertex> Vertices = new List<UIVertex>();

        public void Clear() => Vertices.Clear();
        public void AddUIVertexQuad(UIVertex[] quad) => Vertices.AddRange(quad);
    }

    public abstract class Graphic : MonoBehaviour
    {
        bool _dirty;
        public bool raycastTarget = true;
        public Color color = Color.white;

        /// <summary>The mesh of the last build, four vertices a quad.</summary>
        public List<UIVertex> Mesh { get; private set; } = new List<UIVertex>();

        public RectTransform rectTransform => (RectTransform)transform;

        public void SetVerticesDirty() => _dirty = true;

        protected virtual void Awake() { }

        /// <summary>
        /// Unity's default OnPopulateMesh fills the rect with one quad of the graphic's colour, but
        /// this stub only clears, so a graphic builds an empty mesh unless a subclass overrides
        /// this.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal void Rebuild()
        {
            if (!_dirty) return;
            _dirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            Mesh = vh.Vertices;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Image : MaskableGraphic
    {
    }

    public class Button : MonoBehaviour
    {
        public Graphic targetGraphic;
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            event Action _listeners;

            public void AddListener(Action call) => _listeners += call;
            public void Invoke() => _listeners?.Invoke();
        }
    }
}
