/*
 * Stand-in for the Unity engine's rendering: textures as real RGBA pixel buffers (rows bottom-up,
 * as Unity stores them), Graphics.Blit as a scaled copy, a camera that draws a plain picture of
 * its background and every enabled SpriteRenderer as a filled square, the screen size, and PNG
 * encoding handed on to StbImageWriteSharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32, RGB24, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;

        /// <summary>
        /// fullscreen is ignored and the size changes at once; Unity applies a new resolution when
        /// the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public class Texture : Object
    {
        private byte[] _pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        /// <summary>
        /// filterMode and wrapMode are stored but never read here; Unity samples the texture by
        /// them.
        /// </summary>
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>RGBA bytes, bottom row first; allocated on first use.</summary>
        internal byte[] Pixels => _pixels ?? (_pixels = new byte[width * height * 4]);

        internal void FreePixels() => _pixels = null;
    }

    public sealed class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>
        /// depth, format and readWrite are ignored; the buffer is always four RGBA bytes per pixel.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public int antiAliasing { get; set; }

        public bool Create() => _created = true;
        public bool IsCreated() => _created && this != null;

        public void Release()
        {
            _created = false;
            FreePixels();
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
        }

        public TextureFormat format { get; }

        /// <summary>
        /// Coordinates are not checked here, so one outside the texture lands in another pixel or
        /// throws; Unity clamps or repeats it by wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            int o = (y * width + x) * 4;
            Pixels[o] = ColorUtility.ToByte(color.r);
            Pixels[o + 1] = ColorUtility.ToByte(color.g);
            Pixels[o + 2] = ColorUtility.ToByte(color.b);
            Pixels[o + 3] = ColorUtility.ToByte(color.a);
        }

        /// <summary>
        /// Empty here because pixels live only in the managed buffer; Unity uploads changed pixels
        /// to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies a block of RenderTexture.active into this texture at destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            int sx = (int)source.x, sy = (int)source.y;
            int w = Math.Min((int)source.width, Math.Min(src.width - sx, width - destX));
            int h = Math.Min((int)source.height, Math.Min(src.height - sy, height - destY));
            for (int row = 0; row < h; row++)
            {
                Buffer.BlockCopy(src.Pixels, ((sy + row) * src.width + sx) * 4,
                    Pixels, ((destY + row) * width + destX) * 4, w * 4);
            }
        }

        /// <summary>The pixels in this texture's format, bottom row first.</summary>
        public byte[] GetRawTextureData()
        {
            int n = width * height;
            int channels = format == TextureFormat.RGB24 ? 3 : 4;
            var data = new byte[n * channels];
            for (int i = 0; i < n; i++)
            {
                for (int c = 0; c < channels; c++)
                {
                    // ARGB32 puts alpha first; the other formats keep RGBA order.
                    int from = format == TextureFormat.ARGB32 ? (c + 3) % 4 : c;
                    data[i * channels + c] = Pixels[i * 4 + from];
                }
            }
            return data;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Encodes the texture as a PNG, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            byte[] raw = tex.GetRawTextureData();
            int stride = raw.Length / tex.height;
            var flipped = new byte[raw.Length];
            for (int y = 0; y < tex.height; y++)
            {
                Buffer.BlockCopy(raw, y * stride, flipped, (tex.height - 1 - y) * stride, stride);
            }
            ColorComponents comps = tex.format == TextureFormat.RGB24 ? ColorComponents.RedGreenBlue : ColorComponents.RedGreenBlueAlpha;
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(flipped, tex.width, tex.height, comps, ms);
                return ms.ToArray();
            }
        }
    }

    public static class Graphics
    {
        /// <summary>Scales source into dest by nearest sampling; a null dest is the screen.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest returns with nothing drawn; Unity draws source to the screen.
            if (dest == null) return;
            byte[] src = source.Pixels, dst = dest.Pixels;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int s = (sy * source.width + x * source.width / dest.width) * 4, d = (y * dest.width + x) * 4;
                    dst[d] = src[s];
                    dst[d + 1] = src[s + 1];
                    dst[d + 2] = src[s + 2];
                    dst[d + 3] = src[s + 3];
                }
            }
        }
    }

    /// <summary>Draws as a filled square, two world units wide, at its transform's position.</summary>
    public sealed class SpriteRenderer : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        private RenderTexture _target;

        /// <summary>The first enabled camera, standing in for the one tagged MainCamera.</summary>
        public static Camera main => Enabled.FirstOrDefault();

        internal static IEnumerable<Camera> Enabled =>
            GameObject.All.Select(go => go.GetComponent<Camera>()).Where(c => c != null && c.isActiveAndEnabled);

        private static readonly Color Background = new Color(0.1f, 0.1f, 0.12f, 1f);
        /// <summary>Half the picture's height in world units.</summary>
        private const float OrthographicSize = 20f;

        /// <summary>Draws the scene into a screen-sized texture and hands it to OnRenderImage.</summary>
        internal void Render()
        {
            if (_target == null || _target.width != Screen.width || _target.height != Screen.height)
            {
                _target = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                _target.Create();
            }

            byte[] px = _target.Pixels;
            int w = _target.width, h = _target.height;
            Fill(px, w, 0, 0, w, h, Background);
            float pixelsPerUnit = h / (2f * OrthographicSize);
            Vector3 eye = transform.position;
            foreach (GameObject go in GameObject.All.ToArray())
            {
                SpriteRenderer sprite = go.GetComponent<SpriteRenderer>();
                if (sprite == null || !sprite.enabled) continue;
                Vector3 p = go.transform.position;
                int cx = Mathf.RoundToInt(w / 2f + (p.x - eye.x) * pixelsPerUnit);
                int cy = Mathf.RoundToInt(h / 2f + (p.y - eye.y) * pixelsPerUnit);
                int half = Mathf.RoundToInt(pixelsPerUnit);
                Fill(px, w, Math.Max(0, cx - half), Math.Max(0, cy - half), Math.Min(w, cx + half), Math.Min(h, cy + half), sprite.color);
            }

            foreach (Component c in gameObject.Components.ToArray())
            {
                EngineLoop.SendMessage(c, "OnRenderImage", _target, null);
            }
        }

        private static void Fill(byte[] px, int stride, int x0, int y0, int x1, int y1, Color color)
        {
            if (x1 <= x0 || y1 <= y0) return;
            var row = new byte[(x1 - x0) * 4];
            for (int i = 0; i < row.Length; i += 4)
            {
                row[i] = ColorUtility.ToByte(color.r);
                row[i + 1] = ColorUtility.ToByte(color.g);
                row[i + 2] = ColorUtility.ToByte(color.b);
                row[i + 3] = 255;
            }
            for (int y = y0; y < y1; y++)
            {
                Buffer.BlockCopy(row, 0, px, (y * stride + x0) * 4, row.Length);
            }
        }
    }
}
