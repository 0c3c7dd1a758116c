// Stand-in for UnityEngine textures and sprites: keeps sizes (a PNG's from its header) and set pixels, draws nothing.
using System;
using System.Buffers.Binary;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;   // made on first use
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// This stub ignores mipChain and keeps no mipmaps, whereas Unity gives the texture a full
        /// mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        private Color[] Pixels()
        {
            if (!readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            return pixels ??= new Color[width * height];
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = (x % width + width) % width; y = (y % height + height) % height; }
            return Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        }

        public void SetPixel(int x, int y, Color color) => Pixels()[Index(x, y)] = color;

        public void SetPixels32(Color32[] colors)
        {
            var p = Pixels();
            if (colors.Length != p.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) { readable = false; pixels = null; }
        }

        // Only the size is read (PNG IHDR); the picture itself is not decoded.
        internal bool Load(byte[] data, bool markNonReadable)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            format = TextureFormat.RGBA32;
            pixels = null;
            readable = !markNonReadable;
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// This stub accepts only PNG data, whereas Unity's LoadImage also decodes JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }   // in pixels, as in Unity
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }

        // Local bounds: the rect in units around the pivot.
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    }
}
