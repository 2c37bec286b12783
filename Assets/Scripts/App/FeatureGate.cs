using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.App
{
    // Tier gating façade over LicenseService.
    // Locked features stay visible, shown dimmed instead of hidden.
    public static class FeatureGate
    {
        public const float LockedAlpha = 0.45f;

        // Shows an upgrade prompt for a locked feature. When unset, the lock is only logged.
        public static System.Action<Feature> LockedHandler;

        // Last feature that was gated-and-locked.
        public static Feature? LastLockedFeature { get; private set; }

        /// <summary>
        /// Delegates to LicenseService, so the answer follows the cached server state or the
        /// compiled fallback.
        /// </summary>
        public static bool IsEnabled(Feature feature)
        {
            return LicenseService.IsEnabled(feature);
        }

        // Runs onAllowed when the feature is enabled; otherwise shows the locked prompt.
        // Returns whether the action ran.
        public static bool TryUse(Feature feature, System.Action onAllowed = null)
        {
            if (IsEnabled(feature))
            {
                if (onAllowed != null)
                {
                    onAllowed();
                }

                return true;
            }

            // On the locked path onAllowed is never invoked; the feature is recorded and the
            // prompt shown.
            ShowLocked(feature);
            return false;
        }

        public static void ShowLocked(Feature feature)
        {
            // Recorded even when a handler is set, before the handler runs.
            LastLockedFeature = feature;

            if (LockedHandler != null)
            {
                LockedHandler(feature);
                return;
            }

            Debug.Log("[FeatureGate] locked: " + FeatureCodes.ToCode(feature));
        }

        // Standard locked look: the target is dimmed via CanvasGroup.alpha.
        public static void ApplyLockedLook(Component target, Feature feature)
        {
            ApplyLockedLook(target, !IsEnabled(feature));
        }

        public static void ApplyLockedLook(Component target, bool locked)
        {
            if (target == null)
            {
                return;
            }

            var group = target.GetComponent<CanvasGroup>();

            // An unlocked target without a CanvasGroup is already fully opaque, so no component is
            // added just to set alpha 1.
            if (group == null && !locked)
            {
                return;
            }

            if (group == null)
            {
                group = target.gameObject.AddComponent<CanvasGroup>();
            }

            // Unlocking restores alpha 1, so a previously dimmed target returns to normal.
            group.alpha = locked ? LockedAlpha : 1f;
        }

        // Test helper.
        public static void ResetForTests()
        {
            LastLockedFeature = null;
            LockedHandler = null;
        }
    }
}
