using UnityEngine;

namespace Assets.Scripts.Util
{
    public static class MyUtil
    {
        /// <summary>Black on a light background, white on a dark one (by perceived brightness).</summary>
        public static Color getOppositeBlackWhiteColor(Color background)
        {
            // Weights the raw channels 0.299, 0.587 and 0.114 and ignores alpha. Pure green gives
            // 0.587, so the result is black.
            float brightness = 0.299f * background.r + 0.587f * background.g + 0.114f * background.b;
            return brightness > 0.5f ? Color.black : Color.white;
        }
    }
}
