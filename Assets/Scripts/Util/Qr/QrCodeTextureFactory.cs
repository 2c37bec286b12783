using UnityEngine;

namespace Assets.Scripts.Util.Qr
{
    /// <summary>Turns a QR module matrix into a black-on-white texture, each module a square of pixels.</summary>
    public static class QrCodeTextureFactory
    {
        public static Texture2D Create(bool[,] modules, int pixelsPerModule)
        {
            // The matrix must be square and pixelsPerModule positive. For example, 25 modules at 8
            // pixels give a 200-pixel texture.
            int count = modules.GetLength(0);
            int scale = pixelsPerModule;
            int size = count * scale;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Point filtering keeps module edges hard when the texture is scaled.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                // Texture rows run bottom-up; matrix row 0 is the top.
                int row = count - 1 - y / scale;
                for (int x = 0; x < size; x++)
                {
                    // With count 25 and scale 8, y 0 to 7 read row 24 and x 8 to 15 read column 1.
                    pixels[y * size + x] = modules[row, x / scale] ? Color.black : Color.white;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }
}
