// Stand-in for Unity: assets and what shows them (textures, sprites, audio clips, text assets, sprite renderers,
// 3D text, audio sources, the camera). Nothing is drawn or played: they keep their data and sizes.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) { Resize(width, height); }

        /// <summary>
        /// The format and mipChain arguments are ignored here; Unity uses them to choose the pixel
        /// format and whether to build mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        /// <summary>The encoded image this texture was loaded from (PNG/JPEG), if any.</summary>
        internal byte[] EncodedBytes { get; private set; }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[Math.Max(0, w * h)];
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says; Unity clamps
        /// or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Takes a PNG or JPEG: the size comes from its header, the bytes are kept.</summary>
        internal bool LoadImage(byte[] data)
        {
            (int w, int h)? size = ImageHeader.ReadSize(data);
            if (size == null)
            {
                return false;
            }
            // Only the header's size is read, and the pixels are left as default colors, unlike
            // Unity, which decodes the image into them.
            Resize(size.Value.w, size.Value.h);
            EncodedBytes = data;
            return true;
        }
    }

    internal static class ImageHeader
    {
        internal static (int, int)? ReadSize(byte[] d)
        {
            if (d == null || d.Length < 24)
            {
                return null;
            }
            if (d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                return (BigEndian(d, 16), BigEndian(d, 20));
            }
            if (d[0] == 0xFF && d[1] == 0xD8)
            {
                // JPEG: walk the segments to a start-of-frame marker.
                int i = 2;
                while (i + 9 < d.Length && d[i] == 0xFF)
                {
                    byte marker = d[i + 1];
                    int length = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        return ((d[i + 7] << 8) | d[i + 8], (d[i + 5] << 8) | d[i + 6]);
                    }
                    i += 2 + length;
                }
            }
            return null;
        }

        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class AudioClip : Object
    {
        /// <summary>Seconds; a placeholder clip is silent and empty.</summary>
        public float length => 0f;
    }

    /// <summary>Plays nothing: keeps its clip, volume and whether it would be playing.</summary>
    public sealed class AudioSource : Behaviour, IDescribable
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;

        public string Describe() => "audio " + (clip != null ? clip.name : "none") + " volume " + volume.ToString("0.00",
            System.Globalization.CultureInfo.InvariantCulture) + (isPlaying ? " playing" : "");
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    /// <summary>Draws a mesh, such as a TextMesh's text.</summary>
    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>Text in the world (not on a canvas).</summary>
    public sealed class TextMesh : Component, IDescribable
    {
        public string text { get; set; } = "";
        public Color color { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }

        public string Describe() => string.IsNullOrEmpty(text) ? null : "text \"" + text + "\"";
    }

    public sealed class TextAsset : Object
    {
        internal TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Starts false in this stub, whereas a renderer that Unity adds starts enabled.
        /// </summary>
        public bool enabled { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer, IDescribable
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        public string Describe() => "sprite " + (sprite != null ? sprite.name : "none") + " " + color;
    }

    /// <summary>A camera that only maps points: orthographic, looking along +z, sized from Screen.</summary>
    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        /// <summary>
        /// Fixed at 5 here, and orthographic is never consulted; in Unity both are settable, and a
        /// perspective camera maps points differently.
        /// </summary>
        public float orthographicSize => 5f;
        private float aspect => (float)Screen.width / Screen.height;

        /// <summary>The enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject root in SceneRoots.Snapshot())
                {
                    foreach (Camera camera in root.GetComponentsInChildren<Camera>())
                    {
                        if (camera.enabled && camera.gameObject.tag == "MainCamera")
                        {
                            return camera;
                        }
                    }
                }
                return null;
            }
        }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            float halfHeight = orthographicSize;
            float halfWidth = orthographicSize * aspect;
            return new Vector3(
                c.x + (p.x / Screen.width * 2f - 1f) * halfWidth,
                c.y + (p.y / Screen.height * 2f - 1f) * halfHeight,
                c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(
                ((p.x - c.x) / (orthographicSize * aspect) + 1f) / 2f * Screen.width,
                ((p.y - c.y) / orthographicSize + 1f) / 2f * Screen.height,
                p.z - c.z);
        }
    }
}
