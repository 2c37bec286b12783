using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Pure layout math for the upper menu portrait-mode buttons and dropdown.
    /// </summary>
    public static class UpperMenuPortraitLayout
    {
        /// <summary>Height multiplier for portrait action buttons, relative to bar height.</summary>
        public const float SizeScale = 2f;

        /// <summary>Number of buttons in the portrait dropdown panel.</summary>
        public const int DropdownButtonCount = 5;

        /// <summary>Fraction of bar width used by a portrait action button.</summary>
        public static float PortraitActionWidthFraction => 0.12f;

        /// <summary>Token/back toggles: height to width (1:1).</summary>
        public const float ToggleWidthToHeight = 1f;

        /// <summary>Portrait action button size: width = `PortraitActionWidthFraction`*barWidth,
        /// height = `SizeScale`*barHeight.</summary>
        public static Vector2 ButtonSize(float barWidth, float barHeight)
        {
            return new Vector2(PortraitActionWidthFraction * barWidth, SizeScale * barHeight);
        }

        /// <summary>Portrait Token/Back square: 1:1, height barHeight*`ToggleWidthToHeight`.</summary>
        public static Vector2 ToggleButtonSize(float barHeight)
        {
            float h = Mathf.Max(1f, barHeight);
            return new Vector2(h * ToggleWidthToHeight, h);
        }

        /// <summary>Portrait dropdown panel height = `DropdownButtonCount` * buttonHeight.</summary>
        public static float DropdownHeight(float buttonHeight)
        {
            return buttonHeight * DropdownButtonCount;
        }

        /// <summary>Portrait screens on phones (or coarse-pointer devices) use the portrait dropdown; everything else stays horizontal.</summary>
        public static bool ShouldUsePortraitDropdown(int width, int height, bool nativeMobile, bool coarsePointer)
        {
            if (height <= width)
            {
                return false;
            }
            return nativeMobile || coarsePointer;
        }

        public static bool ShouldUsePortraitDropdownNow()
        {
            int w = Screen.width;
            int h = Screen.height;
#if UNITY_ANDROID || UNITY_IOS || UNITY_TIZEN
            bool mobile = true;
#else
            bool mobile = false;
#endif
            bool coarse = false;
#if UNITY_WEBGL && !UNITY_EDITOR
            coarse = ArconMobileHelper.IsCoarsePointerDevice();
#endif
            return ShouldUsePortraitDropdown(w, h, mobile, coarse);
        }
    }
}
