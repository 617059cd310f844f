// Stand-in for the Unity engine's renderers (Renderer, SpriteRenderer, LineRenderer,
// ParticleSystemRenderer) and sorting layers. Not the engine: nothing is drawn; each renderer keeps
// what it would draw and describes it in one line of text for the textual screen (see Screen.cs).
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Each of these enums holds only its first value here, while Unity's versions also have others
    /// (Sliced and Tiled draw modes, Adaptive tiling, and the visible-inside and visible-outside
    /// mask interactions, for example).
    /// </summary>
    public enum SpriteDrawMode { Simple }
    public enum SpriteTileMode { Continuous }
    public enum SpriteMaskInteraction { None }
    public enum SpriteSortPoint { Center }
    public enum LineTextureMode { Stretch }

    /// <summary>The project's sorting layers, in drawing order; "Default" (id 0) is always there.</summary>
    public struct SortingLayer
    {
        /// <summary>
        /// Only Default is listed and nothing in this stub adds to it, so NameToID gives 0 for any
        /// other name. In Unity, the list comes from the project's tag and layer settings.
        /// </summary>
        private static readonly List<(string name, int id)> defined = new List<(string, int)> { ("Default", 0) };

        public int id { get; private set; }

        public static SortingLayer[] layers => defined.Select(l => new SortingLayer { id = l.id }).ToArray();

        public static int NameToID(string name)
        {
            foreach ((string n, int i) in defined)
            {
                if (n == name) return i;
            }
            return 0;
        }

        public static int GetLayerValueFromID(int id)
        {
            int index = defined.FindIndex(l => l.id == id);
            return index < 0 ? 0 : index - defined.FindIndex(l => l.id == 0);
        }

        internal static string IDToName(int id)
        {
            foreach ((string n, int i) in defined)
            {
                if (i == id) return n;
            }
            return string.Empty;
        }
    }

    public class Renderer : Component
    {
        private Material rendererMaterial;
        private PropertyStore blockValues = new PropertyStore();

        internal Renderer()
        {
        }

        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => rendererMaterial;
            set => rendererMaterial = value;
        }

        /// <summary>
        /// Reading material in Unity makes and assigns this renderer's own copy of the shared
        /// material. This stub gets and sets the same object as sharedMaterial, so a change made
        /// through it reaches every renderer sharing that material.
        /// </summary>
        public Material material
        {
            get => rendererMaterial;
            set => rendererMaterial = value;
        }

        /// <summary>The world box this renderer covers; a point at its position unless the renderer knows its size.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.properties.CopyFrom(blockValues);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => blockValues.CopyFrom(properties?.properties);

        /// <summary>Drawn now: enabled, on an active object and not destroyed.</summary>
        internal bool Shown => enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal string LayerText => sortingLayerID == 0 ? string.Empty : " layer " + SortingLayer.IDToName(sortingLayerID);
    }

    public class SpriteRenderer : Renderer, IScreenItem
    {
        private static Material defaultMaterial;
        private Sprite currentSprite;
        private Vector2 drawSize;

        /// <summary>A new sprite renderer draws with the project's default sprite material, shared by all.</summary>
        public SpriteRenderer()
        {
            if (defaultMaterial is null) defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default")) { name = "Sprite-Lit-Default" };
            sharedMaterial = defaultMaterial;
        }

        public Sprite sprite
        {
            get => currentSprite;
            set
            {
                currentSprite = value;
                if (value != null) drawSize = value.bounds.size;
            }
        }

        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public float adaptiveModeThreshold { get; set; } = 0.5f;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }

        /// <summary>The drawn size in local units: the sprite's own size (Simple mode).</summary>
        public Vector2 size
        {
            get => drawSize;
            set => drawSize = value;
        }

        /// <summary>The world box of the sprite: its size and pivot, flipped as drawn, through the transform.</summary>
        public override Bounds bounds
        {
            get
            {
                if (currentSprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = currentSprite.bounds;
                Vector3 c = local.center;
                Vector3 e = local.extents;
                if (flipX) c.x = -c.x;
                if (flipY) c.y = -c.y;
                Bounds world = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                world.Encapsulate(transform.TransformPoint(new Vector3(c.x + e.x, c.y - e.y, c.z)));
                world.Encapsulate(transform.TransformPoint(new Vector3(c.x - e.x, c.y + e.y, c.z)));
                world.Encapsulate(transform.TransformPoint(c + e));
                return world;
            }
        }

        int IScreenItem.Order => sortingOrder;

        string IScreenItem.Describe()
        {
            if (!Shown || currentSprite == null || color.a <= 0f) return null;
            var sb = new StringBuilder();
            string spriteName = currentSprite.name.Length > 0 ? currentSprite.name : currentSprite.texture.name;
            sb.Append("sprite '").Append(spriteName).Append('\'');
            // A sprite made at run time over part of a texture (a cut piece, say) names that part in pixels.
            Rect part = currentSprite.rect;
            Texture2D texture = currentSprite.texture;
            if (currentSprite.name.Length == 0 && (part.x > 0f || part.y > 0f || part.width < texture.width || part.height < texture.height))
            {
                sb.Append(" part (").Append(ScreenText.F(part.x)).Append(", ").Append(ScreenText.F(part.y)).Append(", ")
                    .Append(ScreenText.F(part.width)).Append(", ").Append(ScreenText.F(part.height)).Append(')');
            }
            sb.Append(" at ").Append(ScreenText.F((Vector2)transform.position));
            if (color != Color.white) sb.Append(' ').Append(ScreenText.F(color));
            if (flipX) sb.Append(" flipX");
            if (flipY) sb.Append(" flipY");
            Vector3 scale = transform.lossyScale;
            if (!Mathf.Approximately(scale.x, 1f) || !Mathf.Approximately(scale.y, 1f)) sb.Append(" scale ").Append(ScreenText.F((Vector2)scale));
            float angle = Mathf.DeltaAngle(0f, transform.eulerAngles.z);
            if (Mathf.Abs(angle) >= 0.005f) sb.Append(" rotated ").Append(ScreenText.F(angle));
            sb.Append(LayerText);
            // A project shader (its file is not read) draws the sprite as the host says it does.
            System.Func<SpriteRenderer, string, string> look = sharedMaterial?.shader?.spriteLook;
            return look == null ? sb.ToString() : look(this, sb.ToString());
        }
    }

    public class LineRenderer : Renderer, IScreenItem
    {
        private Vector3[] points = new Vector3[2];

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, Mathf.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length)
            {
                Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds!");
                return;
            }
            points[index] = position;
        }

        private Vector2 WorldPoint(int index) => useWorldSpace ? (Vector2)points[index] : (Vector2)transform.TransformPoint(points[index]);

        int IScreenItem.Order => sortingOrder;

        string IScreenItem.Describe()
        {
            if (!Shown || points.Length == 0 || (startColor.a <= 0f && endColor.a <= 0f)) return null;
            var sb = new StringBuilder();
            sb.Append("line ").Append(points.Length).Append(" points ").Append(ScreenText.F(WorldPoint(0)));
            if (points.Length > 1) sb.Append(" .. ").Append(ScreenText.F(WorldPoint(points.Length - 1)));
            if (loop) sb.Append(" loop");
            sb.Append(' ').Append(ScreenText.F(startColor));
            if (endColor != startColor) sb.Append(" to ").Append(ScreenText.F(endColor));
            sb.Append(LayerText);
            return sb.ToString();
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public float sortingFudge { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist here; Unity also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}
