/*
 * Stand-in for Unity's UI package (namespace UnityEngine.UI), so the plugin can build and run
 * without the game. Not the real UI: no canvas and no renderer. A graphic whose vertices are dirty
 * is rebuilt by Frame.Step through its OnPopulateMesh, and the host reads the result back from
 * Graphic.Mesh.
 */
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    /// <summary>Host side: Vertices and Indices read back what was added.</summary>
    public class VertexHelper
    {
        public readonly List<UIVertex> Vertices = new List<UIVertex>();
        public readonly List<int> Indices = new List<int>();

        public int currentVertCount => Vertices.Count;

        public void Clear()
        {
            Vertices.Clear();
            Indices.Clear();
        }

        public void AddVert(UIVertex v) => Vertices.Add(v);

        public void AddTriangle(int a, int b, int c) => Indices.AddRange(new[] { a, b, c });
    }

    public class Graphic : MonoBehaviour
    {
        private bool _verticesDirty = true;
        private Color _color = Color.white;

        /// <summary>Host side: what the last rebuild produced.</summary>
        public VertexHelper Mesh { get; private set; } = new VertexHelper();

        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;
        public virtual Texture mainTexture => s_WhiteTexture;

        public Color color
        {
            get => _color;
            set
            {
                _color = value;
                SetVerticesDirty();
            }
        }

        public void SetVerticesDirty() => _verticesDirty = true;

        public void SetMaterialDirty()
        {
        }

        internal void Rebuild()
        {
            if (!_verticesDirty)
                return;
            _verticesDirty = false;
            VertexHelper vh = new VertexHelper();
            OnPopulateMesh(vh);
            Mesh = vh;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        protected virtual void OnDestroy()
        {
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
}
