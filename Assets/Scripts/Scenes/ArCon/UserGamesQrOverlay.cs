/*
 * Shows a QR code texture full screen on a white overlay that closes on any click, with a one-line
 * caption under the code. UserGamesQrOverlay builds its objects lazily on the first Show. From
 * then on, Show and Hide toggle the same objects, and the overlay owns each texture it is given.
 * UserGamesQrOverlayLayout computes every size and offset from the current screen size. Because
 * Show recomputes them on each call, a screen size change between shows is picked up.
 */
using System;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Fullscreen overlay: QR image centered, caption below it.
    /// </summary>
    public sealed class UserGamesQrOverlay
    {
        private readonly Transform parent;
        private GameObject rootGo;
        private RawImage qrImage;
        private TextMeshProUGUI urlLabel;
        /// <summary>
        /// The texture last passed to Show. This class destroys it on Hide or when a different
        /// texture replaces it.
        /// </summary>
        private Texture2D ownedTexture;
        /// <summary>
        /// Set before any object is created, so EnsureBuilt builds at most once per instance.
        /// </summary>
        private bool built;

        public UserGamesQrOverlay(Transform parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Reads activeSelf, so it ignores whether the parent is active.
        /// </summary>
        public bool IsVisible =>
            rootGo != null && rootGo.activeSelf;

        public void Show(Texture2D texture, string url = null)
        {
            EnsureBuilt();
            // A repeat Show with the same texture keeps it alive. A different texture destroys the
            // old one first.
            if (ownedTexture != null && ownedTexture != texture)
            {
                UnityEngine.Object.Destroy(ownedTexture);
                ownedTexture = null;
            }

            // Ownership moves to the overlay even when the texture is null.
            ownedTexture = texture;
            if (qrImage != null)
            {
                qrImage.texture = texture;
                // The QR square is 0.78 of the display size and is lifted by QrVerticalOffset so
                // the caption block below it fits.
                var displaySize = UserGamesQrOverlayLayout.QrDisplaySize(Screen.width, Screen.height);
                var qrSize = displaySize * UserGamesQrOverlayLayout.QrImageFractionOfDisplay;
                var qrRect = qrImage.rectTransform;
                qrRect.sizeDelta = new Vector2(qrSize, qrSize);
                qrRect.anchoredPosition = new Vector2(0f, UserGamesQrOverlayLayout.QrVerticalOffset(displaySize));
            }

            if (urlLabel != null)
            {
                QrCaptionImageBuilder.ConfigureSingleLineCaption(
                    urlLabel,
                    url,
                    UserGamesQrOverlayLayout.CaptionFontSize,
                    UserGamesQrOverlayLayout.CaptionMinFontSize);
                var displaySize = UserGamesQrOverlayLayout.QrDisplaySize(Screen.width, Screen.height);
                var labelRect = urlLabel.rectTransform;
                // The caption is widened to 1.5 times the display size here, wider than the
                // initial width set in EnsureBuilt, so long single-line text has more room.
                labelRect.sizeDelta = new Vector2(
                    displaySize * UserGamesQrOverlayLayout.CaptionWidthFactor,
                    UserGamesQrOverlayLayout.CaptionHeight(displaySize));
                labelRect.anchoredPosition = new Vector2(
                    0f,
                    UserGamesQrOverlayLayout.CaptionVerticalOffset(displaySize));
            }

            // Activated last, after the texture and layout are applied.
            rootGo.SetActive(true);
        }

        /// <summary>
        /// Callable before any Show. Each step checks for null, and the owned texture is destroyed,
        /// so the caller must not reuse a texture after hiding.
        /// </summary>
        public void Hide()
        {
            if (rootGo != null)
            {
                rootGo.SetActive(false);
            }

            if (ownedTexture != null)
            {
                UnityEngine.Object.Destroy(ownedTexture);
                ownedTexture = null;
            }

            if (qrImage != null)
            {
                qrImage.texture = null;
            }

            if (urlLabel != null)
            {
                urlLabel.text = "";
            }
        }

        /// <summary>
        /// Creates the root stretched over the parent, with its own canvas, scaler, raycaster and
        /// white background. It then adds a centered QR image and a caption anchored by its top
        /// edge. It leaves everything inactive until Show.
        /// </summary>
        private void EnsureBuilt()
        {
            if (built)
            {
                return;
            }

            built = true;
            rootGo = new GameObject("UserGamesQrOverlay", typeof(RectTransform));
            rootGo.transform.SetParent(parent, false);
            var rootRect = rootGo.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            var canvas = rootGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Override sorting with order 400 draws this canvas above canvases with lower sorting
            // orders.
            canvas.overrideSorting = true;
            canvas.sortingOrder = UserGamesQrOverlayLayout.OverlaySortingOrder;

            var scaler = rootGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(DialogLayoutMetrics.ReferenceWidth, DialogLayoutMetrics.ReferenceHeight);
            // A match of 0.5 blends width and height scaling, which QrDisplaySize reproduces in
            // order to size in canvas units.
            scaler.matchWidthOrHeight = 0.5f;

            rootGo.AddComponent<GraphicRaycaster>();

            var bg = rootGo.AddComponent<Image>();
            bg.color = Color.white;
            // The background takes every click, so a tap anywhere on the overlay reaches the click
            // bridge and hides it.
            bg.raycastTarget = true;

            rootGo.AddComponent<QrOverlayClickBridge>().Owner = this;

            var qrGo = new GameObject("QrImage", typeof(RectTransform));
            qrGo.transform.SetParent(rootGo.transform, false);
            var qrRect = qrGo.GetComponent<RectTransform>();
            qrRect.anchorMin = new Vector2(0.5f, 0.5f);
            qrRect.anchorMax = new Vector2(0.5f, 0.5f);
            qrRect.pivot = new Vector2(0.5f, 0.5f);
            var initialDisplaySize = UserGamesQrOverlayLayout.QrDisplaySize(Screen.width, Screen.height);
            var initialQrSize = initialDisplaySize * UserGamesQrOverlayLayout.QrImageFractionOfDisplay;
            qrRect.sizeDelta = new Vector2(initialQrSize, initialQrSize);
            qrRect.anchoredPosition = new Vector2(
                0f,
                UserGamesQrOverlayLayout.QrVerticalOffset(initialDisplaySize));

            qrImage = qrGo.AddComponent<RawImage>();
            // The QR image ignores raycasts, so clicks on the code fall through to the background
            // and still close the overlay.
            qrImage.raycastTarget = false;
            qrImage.color = Color.white;

            var labelGo = new GameObject("UrlLabel", typeof(RectTransform));
            labelGo.transform.SetParent(rootGo.transform, false);
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = new Vector2(0.5f, 0.5f);
            labelRect.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot on the top edge, the anchored Y position sets where the caption's top
            // sits.
            labelRect.pivot = new Vector2(0.5f, 1f);
            labelRect.sizeDelta = new Vector2(
                initialDisplaySize,
                UserGamesQrOverlayLayout.CaptionHeight(initialDisplaySize));
            labelRect.anchoredPosition = new Vector2(
                0f,
                UserGamesQrOverlayLayout.CaptionVerticalOffset(initialDisplaySize));

            urlLabel = labelGo.AddComponent<TextMeshProUGUI>();
            QrCaptionImageBuilder.ConfigureSingleLineCaption(
                urlLabel,
                "",
                UserGamesQrOverlayLayout.CaptionFontSize,
                UserGamesQrOverlayLayout.CaptionMinFontSize);

            // Built hidden. Show turns it on.
            rootGo.SetActive(false);
        }

        /// <summary>
        /// Sends a click on the overlay root to Hide on the owning overlay.
        /// </summary>
        private sealed class QrOverlayClickBridge : MonoBehaviour, IPointerClickHandler
        {
            public UserGamesQrOverlay Owner;

            public void OnPointerClick(PointerEventData eventData)
            {
                Owner?.Hide();
            }
        }
    }

    /// <summary>
    /// Pure layout math for the overlay, in canvas units, so it can be computed without building
    /// the overlay.
    /// </summary>
    public static class UserGamesQrOverlayLayout
    {
        public const int OverlaySortingOrder = 400;
        public const float MarginFraction = 0.02f;
        public const float QrImageFractionOfDisplay = 0.78f;
        public const float CaptionFontSize = 32f;
        public const float CaptionMinFontSize = 14f;
        public const float CaptionWidthFactor = 1.5f;

        /// <summary>The QR's square in canvas units: the overlay's scaler (1080 x 1920, match 0.5) scales the canvas by
        /// the geometric mean of the screen's width and height ratios.</summary>
        public static float QrDisplaySize(float screenWidth, float screenHeight)
        {
            // On a screen equal to the reference size the scale is 1. The result is then the
            // shorter screen side minus a 2% margin on each side, that is, times 0.96.
            var canvasScale = Mathf.Sqrt(screenWidth / DialogLayoutMetrics.ReferenceWidth * (screenHeight / DialogLayoutMetrics.ReferenceHeight));
            var minDimension = Mathf.Min(screenWidth, screenHeight) / canvasScale * (1f - MarginFraction * 2f);
            // Clamped to at least 1 so later sizes never become zero or negative.
            return Mathf.Max(1f, minDimension);
        }

        /// <summary>Reserved block below the QR.</summary>
        public static float CaptionHeight(float displaySize)
        {
            // The part of the display not used by the QR, 0.22 of it. For a display size of 1000,
            // that is 220.
            return displaySize * (1f - QrImageFractionOfDisplay);
        }

        public static float QrVerticalOffset(float displaySize)
        {
            // For a display size of 1000: 220 × 0.35 = 77 units above center.
            return CaptionHeight(displaySize) * 0.35f;
        }

        /// <summary>Caption top edge: a small gap below the QR's bottom edge.</summary>
        public static float CaptionVerticalOffset(float displaySize)
        {
            var qrSize = displaySize * QrImageFractionOfDisplay;
            // For a display size of 1000: 77 − 390 − 8 = −321. The QR's bottom edge is at −313, so
            // the caption's top sits 8 units below it.
            return QrVerticalOffset(displaySize) - qrSize * 0.5f - 8f;
        }
    }
}
