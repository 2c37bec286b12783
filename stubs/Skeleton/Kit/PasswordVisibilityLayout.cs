// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Anchors of the password field's caption and of its show/hide button.</summary>
    public static class PasswordVisibilityLayout
    {
        public static void ApplyLabelRect(RectTransform label)
        {
        }

        public static void ApplyButtonRect(RectTransform button)
        {
        }
    }
}
