/*
 * Builds a white sprite whose alpha is a gear silhouette computed per pixel by Coverage, then
 * caches it. Later calls return that sprite whatever size they pass.
 */
namespace Assets.Scripts.Scenes.ArCon.Ui
{
    using UnityEngine;

    /// <summary>
    /// Open-face gear icon: 8 trapezoid teeth around the rim, white ring, transparent center and background.
    /// </summary>
    public static class ArConGearIcon
    {
        public const int TeethCount = 8;

        private static Sprite cached;

        public static Sprite GetSprite(int size = 96)
        {
            if (cached != null) return cached;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            float r = size * 0.5f;
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    // Maps pixel centres to -1..1 around the middle; 1/r is one pixel in those
                    // units and sets the edge softening.
                    float dx = (px + 0.5f - r) / r;
                    float dy = (py + 0.5f - r) / r;
                    float a = Coverage(dx, dy, 1f / r);
                    tex.SetPixel(px, py, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            cached = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            cached.hideFlags = HideFlags.HideAndDontSave;
            return cached;
        }

        public static float Coverage(float dx, float dy, float pixel)
        {
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            float ang = Mathf.Atan2(dy, dx);
            float sector = Mathf.PI * 0.25f;
            float perSector = Mathf.Repeat(ang, sector) / sector;
            // Splits the angle into 45° sectors. toothT is 1 where |perSector−0.5| ≤ 0.15, 0 where
            // it is ≥ 0.4, and ramps in between.
            float toothT = Mathf.Clamp01(1f - Mathf.Abs(perSector - 0.5f) * 4f + (0.6f));
            float rOutIn  = Mathf.Lerp(0.68f, 0.95f, Mathf.Clamp01(toothT));
            // Each edge gives 0.5 exactly on its radius and fades over one pixel. The inner edge
            // at 0.30 cuts out the centre through the minimum.
            float rOut = Mathf.Clamp01((rOutIn - dist) / pixel + 0.5f);
            float rIn  = Mathf.Clamp01((dist - 0.30f) / pixel + 0.5f);
            return Mathf.Min(rOut, rIn);
        }
    }
}
