// Stand-in for the Unity engine's textures (Texture, Texture2D, RenderTexture, Graphics.Blit) and
// Color32. Not the engine: nothing is drawn; a texture is a readable grid of colours, because the
// game's slicing and baking code reads and writes pixels.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0 }

    /// <summary>Thrown by engine calls that can't be done, such as reading a texture that is not readable.</summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Texture : Object
    {
        internal int texWidth;
        internal int texHeight;

        public virtual int width => texWidth;
        public virtual int height => texHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>The pixels, row by row from the bottom left, as the engine lays them out.</summary>
        internal Color[] pixels = Array.Empty<Color>();
    }

    public class Texture2D : Texture
    {
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            texWidth = Math.Max(0, width);
            texHeight = Math.Max(0, height);
            pixels = new Color[texWidth * texHeight];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= texWidth || y >= texHeight) return;
            pixels[y * texWidth + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color[] GetPixels() => GetPixels(0, 0, texWidth, texHeight);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (!readable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > texWidth || y + blockHeight > texHeight)
            {
                throw new ArgumentException($"Texture rectangle is out of bounds ({x} + {blockWidth} > {texWidth} or {y} + {blockHeight} > {texHeight})");
            }
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(pixels, (y + row) * texWidth + x, block, row * blockWidth, blockWidth);
            }
            return block;
        }

        /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture, Unity reads from the screen, while this stub throws.
            if (from == null) throw new ArgumentException("ReadPixels needs an active render texture.");
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    SetPixel(destX + x, destY + y, from.pixels[fy * from.width + fx]);
                }
            }
        }

        public void Apply() => Apply(true, false);

        /// <summary>
        /// In Unity this uploads the changed pixels to the GPU. Here it only records
        /// makeNoLongerReadable, and Blit reads pixels directly, so changes show even without
        /// Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
        {
            texWidth = width;
            texHeight = height;
            pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(Math.Max(0, width), Math.Max(0, height));

        /// <summary>
        /// Empty here, while Unity returns the texture to its pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // In Unity, a null destination draws to the screen; here nothing happens.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    // Takes the nearest pixel whatever the source's filterMode, while Unity
                    // samples through a material and blends a Bilinear source.
                    int sx = source.width == 0 ? 0 : x * source.width / dest.width;
                    int sy = source.height == 0 ? 0 : y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source.width == 0 || source.height == 0 ? default : source.pixels[sy * source.width + sx];
                }
            }
        }
    }
}
