using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Pure layout math for the upper menu game-logo (app variant icon) at the bar's left.</summary>
    public static class UpperMenuGameLogoLayout
    {
        /// <summary>Horizontal anchor slot [min, max] along the bar: the first logo slot (left-aligned).</summary>
        public static Vector2 Slot(float barWidth, float barHeight)
        {
            // Negative bar height clamps to 0 so the slot never runs backwards.
            float h = Mathf.Max(0f, barHeight);
            // Width clamps to at least 1 to avoid dividing by zero on a collapsed bar.
            float w = Mathf.Max(1f, barWidth);
            // The slot's anchor width equals the bar height, so the logo is square. For example,
            // an 800x40 bar gives 40/800 = 0.05, so the slot is [0, 0.05].
            float icon = h / w;
            return new Vector2(0f, icon);
        }

        /// <summary>Sets anchors/offsets/pivot so the child fills `xSlot` vertically.</summary>
        public static void Apply(RectTransform rt, Vector2 xSlot)
        {
            // A null transform is ignored without error.
            if (rt == null)
            {
                return;
            }

            rt.anchorMin = new Vector2(xSlot.x, 0f);
            rt.anchorMax = new Vector2(xSlot.y, 1f);
            // Zero offsets and size make the rect match its anchors exactly, filling the slot and
            // the full bar height.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            // A left-middle pivot keeps the logo's left edge on the slot start.
            rt.pivot = new Vector2(0f, 0.5f);
        }

        /// <summary>Picks the per-app logo sprite by app code (falls back to arcohex).</summary>
        public static Sprite SelectSprite(string appCode, Sprite arcohex, Sprite arcotet, Sprite arcoring, Sprite arcogram)
        {
            switch (appCode)
            {
                case "arcogram": return arcogram;
                case "arcoring": return arcoring;
                case "arcotet":  return arcotet;
                // Unknown codes, including null, get arcohex.
                default:         return arcohex;
            }
        }

        /// <summary>Picks the upper-menu logo sprite for the selected game mode.</summary>
        public static Sprite SelectModeSprite(
            Assets.Scripts.App.GameLogicKind kind,
            Sprite arcohex,
            Sprite arcotet,
            Sprite arcoring)
        {
            switch (kind)
            {
                case Assets.Scripts.App.GameLogicKind.Ring: return arcoring;
                case Assets.Scripts.App.GameLogicKind.Tet:  return arcotet;
                // Any kind other than Ring or Tet shows arcohex.
                default:                                    return arcohex;
            }
        }
    }
}
