using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>World objects on the virtual screen (see <see cref="VirtualScreenUiLayout"/>), seen by the main camera.</summary>
    public static class VirtualScreenWorldLayout
    {
        /// <summary>Centres the sprite on the camera and scales it to cover the virtual screen.</summary>
        public static void FitSpriteToVirtualScreen(Transform target, float minimalYXRatioPercent)
        {
            Camera camera = Camera.main;
            SpriteRenderer renderer = target != null ? target.GetComponent<SpriteRenderer>() : null;
            if (camera == null || renderer == null || renderer.sprite == null || renderer.sprite.rect.width <= 0f
                || renderer.sprite.rect.height <= 0f)
                return;
            // orthographicSize is half the visible height in world units.
            float worldHeight = camera.orthographicSize * 2f;
            // Scaled by pixel ratio: size 5 gives height 10, and a virtual width of 540 on a
            // 1920-pixel-high screen gives width 10 * 540 / 1920 = 2.8125.
            float worldWidth = worldHeight * DialogLayoutMetrics.Compute(minimalYXRatioPercent).VirtualScreenWidth
                / Mathf.Max(1f, Screen.height);
            Vector2 spriteSize = renderer.sprite.rect.size / renderer.sprite.pixelsPerUnit;
            // Axes are scaled separately, so the sprite is stretched to fit exactly, without
            // keeping its aspect.
            target.localScale = new Vector3(worldWidth / spriteSize.x, worldHeight / spriteSize.y, 1f);
            Vector3 center = camera.transform.position;
            // Only x and y follow the camera; z stays as it was.
            target.position = new Vector3(center.x, center.y, target.position.z);
        }
    }
}
