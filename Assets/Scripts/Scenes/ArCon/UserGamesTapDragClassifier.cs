/*
 * Decides what a press in the storage browser means: a scroll, an armed drag after a hold, or a
 * tap on release. It also decides when pointer-end callbacks should count. ClassifyWhileHeld is
 * checked while the pointer is down, IsTapOnRelease runs on release, and CanArmDrag gates which
 * sources may start a drag. The overloads without limits use the default hold time, slop and tap
 * distance.
 */
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public static class UserGamesTapDragClassifier
    {
        /// <summary>Hold time before a press arms a drag.</summary>
        public static float DefaultHoldSeconds => 0.45f;

        /// <summary>Movement tolerance while waiting for hold.</summary>
        public static float DefaultHoldSlopPixels => 10f;

        public static float DefaultTapMaxPixels => GameSettings.CLICK_DEFINITION_MAX_PIXELS_DIFF_FOR_CLICK;

        public static bool HasMoved(Vector2 downPos, Vector2 currentPos, float maxPixels)
        {
            // Uses the sum of the x and y offsets, not straight-line distance, with a strict
            // comparison. For example, dx 6 and dy 5 give 11, which counts as moved against a
            // limit of 10.
            return Mathf.Abs(downPos.x - currentPos.x) + Mathf.Abs(downPos.y - currentPos.y) > maxPixels;
        }

        public static UserGamesPointerIntent ClassifyWhileHeld(
            Vector2 downPos,
            Vector2 currentPos,
            float elapsedSeconds,
            float holdSeconds,
            float slopPixels)
        {
            // Movement is tested before time, so a press that moves past the slop becomes a scroll
            // even after the hold time has passed.
            if (HasMoved(downPos, currentPos, slopPixels))
            {
                return UserGamesPointerIntent.Scroll;
            }

            if (elapsedSeconds >= holdSeconds)
            {
                return UserGamesPointerIntent.ArmDrag;
            }

            return UserGamesPointerIntent.Pending;
        }

        public static UserGamesPointerIntent ClassifyWhileHeld(
            Vector2 downPos,
            Vector2 currentPos,
            float elapsedSeconds)
        {
            return ClassifyWhileHeld(downPos, currentPos, elapsedSeconds, DefaultHoldSeconds, DefaultHoldSlopPixels);
        }

        public static bool IsTapOnRelease(Vector2 downPos, Vector2 upPos, float maxPixels)
        {
            return !HasMoved(downPos, upPos, maxPixels);
        }

        public static bool IsTapOnRelease(Vector2 downPos, Vector2 upPos)
        {
            return IsTapOnRelease(downPos, upPos, DefaultTapMaxPixels);
        }

        /// <summary>Which in-screen drag sources may arm after a qualifying hold.</summary>
        public static bool CanArmDrag(
            UserGamesTransferSourceKind source,
            bool isFolder,
            bool canArmZone,
            bool isProtectedRoot = false)
        {
            switch (source)
            {
                case UserGamesTransferSourceKind.StorageFile:
                    // Files can arm a drag, but the protected root flag is ignored for them.
                    return !isFolder;
                case UserGamesTransferSourceKind.StorageFolder:
                    // The protected root folder can never be dragged.
                    return isFolder && !isProtectedRoot;
                case UserGamesTransferSourceKind.FieldContent:
                    return canArmZone;
                case UserGamesTransferSourceKind.SharingClipboard:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Ignore pointer-up callbacks while a button is still held or a touch is still down.</summary>
        public static bool ShouldHonorPointerEnd(bool mouseButtonHeld, int touchCount)
        {
            // Any active touch blocks the end, whatever its phase.
            return !mouseButtonHeld && !(touchCount > 0);
        }

        public static bool ShouldRestartHoldAfterGesture(bool pointerStillHeld, bool gestureWasActive)
        {
            return gestureWasActive && pointerStillHeld;
        }

        /// <summary>
        /// Reads live input. It rejects the end while the left mouse button is down, or while the
        /// first touch is in any phase other than Ended or Canceled. Touches after the first are
        /// not inspected.
        /// </summary>
        public static bool ShouldHonorPointerEnd()
        {
            if (Input.GetMouseButton(0))
            {
                return false;
            }

            if (Input.touchCount > 0)
            {
                var phase = Input.GetTouch(0).phase;
                if (phase != TouchPhase.Ended && phase != TouchPhase.Canceled)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
