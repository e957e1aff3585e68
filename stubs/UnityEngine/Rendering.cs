// Stand-in for the Unity engine: textures, render textures, Graphics.Blit, ScreenCapture and
// JPEG encoding (through StbImageWriteSharp), written for this project; not Unity's code.
// Nothing is rendered here: the screen is a blank (black) frame of Screen.width x Screen.height.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3 }

    public class Texture : Object
    {
        // Pixels bottom row first, as in Unity.
        internal Color32[] m_pixels;
        internal int m_width, m_height;
        public virtual int width => m_width;
        public virtual int height => m_height;

        internal Texture(int w, int h, Color32 fill)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException($"Texture size must be positive, got {w}x{h}.");
            m_width = w; m_height = h;
            m_pixels = new Color32[w * h];
            if (fill.r != 0 || fill.g != 0 || fill.b != 0 || fill.a != 0) Array.Fill(m_pixels, fill);
        }

        // Bilinear sample at (u, v) in 0..1, the centre of pixel (0,0) at (0.5/w, 0.5/h).
        internal Color32 Sample(float u, float v)
        {
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_height - 1);
            int x1 = Math.Min(x0 + 1, m_width - 1), y1 = Math.Min(y0 + 1, m_height - 1);
            float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
            Color32 a = m_pixels[y0 * m_width + x0], b = m_pixels[y0 * m_width + x1];
            Color32 c = m_pixels[y1 * m_width + x0], d = m_pixels[y1 * m_width + x1];
            byte Mix(byte p, byte q, byte r, byte s) =>
                (byte)Math.Round((p * (1 - tx) + q * tx) * (1 - ty) + (r * (1 - tx) + s * tx) * ty);
            return new Color32(Mix(a.r, b.r, c.r, d.r), Mix(a.g, b.g, c.g, d.g), Mix(a.b, b.b, c.b, d.b), Mix(a.a, b.a, c.a, d.a));
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : base(width, height, new Color32(0, 0, 0, 255)) { format = textureFormat; }

        // Copies a rectangle of the active render target (or, with none, the blank screen) into
        // this texture at (destX, destY); both bottom-left based. Parts outside either are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture src = (Texture)RenderTexture.active ?? ScreenCapture.Backbuffer();
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
            {
                int ry = sy + y, dy = destY + y;
                if (ry < 0 || ry >= src.m_height || dy < 0 || dy >= m_height) continue;
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, dx = destX + x;
                    if (rx < 0 || rx >= src.m_width || dx < 0 || dx >= m_width) continue;
                    Color32 c = src.m_pixels[ry * src.m_width + rx];
                    if (format == TextureFormat.RGB24) c.a = 255;
                    m_pixels[dy * m_width + dx] = c;
                }
            }
        }

        // Uploads to the GPU in Unity; here the pixels are already where they are read from.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public int depth { get; }

        public RenderTexture(int width, int height, int depth) : base(width, height, new Color32(0, 0, 0, 0)) { this.depth = depth; }

        // A released one of the same size and depth is handed out again (with its old content).
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            lock (Pool)
            {
                int i = Pool.FindIndex(r => r != null && r.m_width == width && r.m_height == height && r.depth == depthBuffer);
                if (i >= 0) { var r = Pool[i]; Pool.RemoveAt(i); return r; }
            }
            return new RenderTexture(width, height, depthBuffer);
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (Pool) { if (!Pool.Contains(temp)) Pool.Add(temp); }
        }
    }

    public static class Graphics
    {
        // Scales the source (bilinear) into the whole of dest; dest becomes the active target.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (dest == null) throw new ArgumentNullException(nameof(dest), "Blitting to the screen is not supported here.");
            for (int y = 0; y < dest.m_height; y++)
            {
                float v = (y + 0.5f) / dest.m_height;
                for (int x = 0; x < dest.m_width; x++)
                    dest.m_pixels[y * dest.m_width + x] = source.Sample((x + 0.5f) / dest.m_width, v);
            }
            RenderTexture.active = dest;
        }
    }

    public static class ScreenCapture
    {
        static Texture s_backbuffer;
        // The finished frame: nothing is drawn here, so it stays black.
        internal static Texture Backbuffer() =>
            s_backbuffer ??= new Texture(Screen.width, Screen.height, new Color32(0, 0, 0, 255));

        public static Texture2D CaptureScreenshotAsTexture()
        {
            Texture screen = Backbuffer();
            var tex = new Texture2D(screen.width, screen.height, TextureFormat.RGB24, false);
            Array.Copy(screen.m_pixels, tex.m_pixels, screen.m_pixels.Length);
            return tex;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            quality = Mathf.Clamp(quality, 1, 100);
            int w = tex.width, h = tex.height;
            // JPEG rows run top down; Unity's run bottom up.
            var rgb = new byte[w * h * 3];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w, dst = y * w * 3;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.m_pixels[src + x];
                    rgb[dst + x * 3] = c.r; rgb[dst + x * 3 + 1] = c.g; rgb[dst + x * 3 + 2] = c.b;
                }
            }
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(rgb, w, h, ColorComponents.RedGreenBlue, ms, quality);
            return ms.ToArray();
        }
    }
}
