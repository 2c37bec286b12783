/*
 * Drives the game's dialogs through the MainScene commands (clicks on named objects or links, key
 * presses) and checks the text Dump writes out. A feature-locked prompt is wired to FeatureGate:
 * while the tier is too low the gated action does not run and the prompt shows, and after an
 * upgrade the action runs with no prompt. The device agreement presenter runs as a coroutine that
 * ends after one resolution, so it is restarted before each action; each action calls one of its
 * callbacks. Other tests stack a list dialog above a tutorial to check that keys reach only the
 * top one, and check that labels follow the language and that Tab scrolls focus into view.
 */
using System.Linq;
using ArCoTet.Player;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static ArCoTet.Tests.MainScene;

namespace ArCoTet.Tests
{
    /// <summary>The game's dialogs driven like a user: clicks, keys and the dump.</summary>
    public class DialogTests
    {
        /// <summary>
        /// The English agreement link, used both as the link clicked in the body and as the
        /// fallback for an unknown language.
        /// </summary>
        private const string EulaEn = "https://games.ixretro.com/arcotet/legal/eula_en.html";

        [Fact]
        public void TheFeatureLockedPromptNamesFeatureAndTiersAndItsButtonsWork() => Sandbox.Run(static () =>
        {
            // German, so the texts checked in the dump are the German ones.
            HexLocalization.Initialize("de");
            // With the Free tier, QR codes are a locked feature.
            LicenseService.SetTestTier(LicenseTier.Free);
            // Wired as DispatcherScript.EnsureFeatureLockedOverlay wires it.
            var dispatcher = new GameObject("Dispatcher");
            var overlayObject = new GameObject("FeatureLockedOverlay");
            overlayObject.transform.SetParent(dispatcher.transform, false);
            var overlay = overlayObject.AddComponent<FeatureLockedOverlayPresenter>();
            overlay.EnsureBuilt(dispatcher.transform);
            int aboutOpened = 0;
            bool ran = false;
            overlay.OpenAbout = () => aboutOpened++;
            // Every locked use now goes to the overlay, which shows which feature was asked for.
            FeatureGate.LockedHandler = feature => overlay.Show(feature);

            // TryUse returns false and skips the action. The frame that follows lets the overlay
            // lay out before the dump.
            Assert.False(FeatureGate.TryUse(Feature.QrCode, () => ran = true));
            PlayerLoop.RunFrame();
            string dump = Dump();
            Assert.Contains("text \"Funktion gesperrt\"", dump);
            Assert.Contains("text \"QR-Codes erfordert den Tarif Premium. Dein Tarif: Gratis.\"", dump);
            Do("click FeatureLockedAbout");
            // The About button calls OpenAbout once and hides the overlay; the gated action still
            // has not run.
            Assert.Equal((1, false, false), (aboutOpened, overlay.IsVisible, ran));

            // A second refused use shows the overlay again, so that its close button can be tried.
            FeatureGate.TryUse(Feature.QrCode, () => ran = true);
            Do("click FeatureLockedClose");
            Assert.Equal((1, false, false), (aboutOpened, overlay.IsVisible, ran));

            LicenseService.SetTestTier(LicenseTier.Premium);
            // Once the tier is high enough, TryUse runs the action before it returns and the
            // overlay stays hidden.
            Assert.True(FeatureGate.TryUse(Feature.QrCode, () => ran = true));
            Assert.Equal((true, false), (ran, overlay.IsVisible));
        });

        [Fact]
        public void TheDeviceAgreementOpensItsLinksAndResolvesByAgreeCancelEscapeOrLogin() => Sandbox.Run(static () =>
        {
            HexLocalization.Initialize("en");
            int agreed = 0, cancelled = 0, login = 0;
            // Built as StartupFlowController builds it, on the start-up overlay canvas.
            RectTransform overlayRoot = OverlayCanvas("StartupOverlay");
            // The three callbacks are agree, cancel and login, in that order; each counts its
            // calls.
            var presenter = new DeviceAgreementOverlayPresenter(overlayRoot, () => HexLocalization.CurrentLanguageCode,
                () => agreed++, () => cancelled++, () => login++);
            presenter.EnsureBuilt();
            // The CanvasScaler serves only as a MonoBehaviour to host the coroutine.
            MonoBehaviour host = overlayRoot.GetComponent<CanvasScaler>();

            host.StartCoroutine(presenter.RunUntilResolved());
            PlayerLoop.RunFrame();
            // The "#" form clicks a link inside the Body text. Application.OpenedUrls records
            // opened URLs, and Single shows that the click opened exactly one.
            Do("click Body#" + EulaEn);
            Assert.Equal(EulaEn, Assert.Single(Application.OpenedUrls));
            // Escape counts as cancel and leaves the agreement still to be accepted.
            Do("key Escape");
            Assert.Equal((0, 1, 0), (agreed, cancelled, login));
            Assert.True(DeviceAgreementService.NeedsAcceptance());

            // Each run ends after one resolution, so a new one is started before the cancel button
            // and again before the login button.
            host.StartCoroutine(presenter.RunUntilResolved());
            Do("click agreement_cancel");
            host.StartCoroutine(presenter.RunUntilResolved());
            Do("click auth_login");
            // The counts are cumulative: the Escape and the cancel button make two cancels, and
            // login also sets WasLoginRequested.
            Assert.Equal((0, 2, 1, true), (agreed, cancelled, login, presenter.WasLoginRequested));

            host.StartCoroutine(presenter.RunUntilResolved());
            Do("click device_agreement_agree");
            Assert.Equal((1, true), (agreed, presenter.WasAccepted));
            // Agreeing stores the agreement version in PlayerPrefs, which is what NeedsAcceptance
            // then reads as done.
            Assert.Equal("2.0", PlayerPrefs.GetString("DEVICE_AGREEMENT_VERSION"));
            Assert.False(DeviceAgreementService.NeedsAcceptance());
            // After agreeing, the panel no longer appears in the dump.
            Assert.DoesNotContain("DeviceAgreementPanel", Dump());
        });

        [Fact]
        public void DialogKeysActOnTheTopDialogOnly() => Sandbox.Run(static () =>
        {
            HexLocalization.Initialize("en");
            var tutorial = new TutorialOverlayPresenter(OverlayCanvas("TutorialCanvas"));
            tutorial.Show();
            // Twelve rows, each twice the button height, so the list overflows its viewport and
            // can scroll.
            int[] clicks = new int[12];
            (GameObject list, ScrollRect scroll) = ListDialog(clicks);
            // Two frames pass before the first row holds the selection.
            PlayerLoop.RunFrames(2);
            Assert.Equal("Row0", Selected());

            Do("key DownArrow");
            // A normalized position of 1 is the top, so the Down arrow has scrolled the list; the
            // Up arrow brings it back to the top within three decimals.
            Assert.True(scroll.verticalNormalizedPosition < 1f);
            Do("key UpArrow");
            Assert.Equal(1f, scroll.verticalNormalizedPosition, 3);
            Do("key Tab");
            Assert.Equal("Row1", Selected());
            // Return clicks the focused row, so only Row1's counter rises.
            Do("key Return");
            Assert.Equal((0, 1), (clicks[0], clicks[1]));

            // The list canvas sorts above the tutorial, so the first Escape closes only the list,
            // while the tutorial stays and still shows its title.
            Do("key Escape");
            Assert.False(list.activeSelf);
            Assert.True(tutorial.IsVisible);
            Assert.Contains("text \"How to play\"", Dump());
            Do("key Escape");
            Assert.False(tutorial.IsVisible);
        });

        [Fact]
        public void LabelsFollowTheLanguageAndAnUnknownCodeFallsBackToEnglish() => Sandbox.Run(static () =>
        {
            HexLocalization.Initialize("en");
            var presenter = new DeviceAgreementOverlayPresenter(OverlayCanvas("StartupOverlay"),
                () => HexLocalization.CurrentLanguageCode, null, null);
            presenter.EnsureBuilt();
            // The labels are read after an explicit refresh that follows each change of language.
            presenter.RefreshLocalizedLabels();
            Assert.Contains("Terms of use", Label(presenter, "Title"));

            HexLocalization.Initialize("fr");
            presenter.RefreshLocalizedLabels();
            Assert.Contains("Conditions d'utilisation", Label(presenter, "Title"));
            // The French body names the French agreement link and the French tap instruction.
            Assert.Contains("links: https://games.ixretro.com/arcotet/legal/eula_fr.html", Label(presenter, "Body"));
            Assert.Contains("Touchez J'accepte", Label(presenter, "Body"));

            // An unknown code gives the English title and the English link.
            HexLocalization.Initialize("xx");
            presenter.RefreshLocalizedLabels();
            Assert.Contains("Terms of use", Label(presenter, "Title"));
            Assert.Contains("links: " + EulaEn, Label(presenter, "Body"));
        });

        /// <summary>Tab scrolls the list so that the newly focused row shows, down and (wrapping) back up.</summary>
        [Fact]
        public void TabScrollsTheFocusedRowIntoView() => Sandbox.Run(static () =>
        {
            (GameObject _, ScrollRect scroll) = ListDialog(new int[12]);
            PlayerLoop.RunFrames(2);
            // Each Tab from Row1 to Row11 must leave the newly focused row inside the viewport.
            for (int row = 1; row < 12; row++)
            {
                Do("key Tab");
                Assert.True(Shows(scroll, "Row" + row), "Row" + row + " at " + scroll.verticalNormalizedPosition);
            }
            // The twelfth Tab wraps to Row0 and must scroll the list back so that Row0 shows.
            Do("key Tab");
            Assert.True(Shows(scroll, "Row0"), "Row0 at " + scroll.verticalNormalizedPosition);
        });

        private static RectTransform OverlayCanvas(string name)
        {
            // The cast holds because RectTransform is among the components the object is created
            // with.
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            return (RectTransform)go.transform;
        }

        /// <summary>A full-screen list of tall buttons on its own canvas, above the rest, built as the game's
        /// panels build theirs; Escape closes it.</summary>
        private static (GameObject, ScrollRect) ListDialog(int[] clicks)
        {
            RectTransform canvas = OverlayCanvas("ListDialog");
            // Order 500 puts this canvas in front of a canvas left at the default order 0, such as
            // the tutorial's, so it is the top dialog.
            canvas.GetComponent<Canvas>().sortingOrder = 500;
            // Metrics are computed from 100f; the rows take their height from its ButtonHeight.
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(100f);
            RectTransform panel = ArConUgUiDialogScaffold.CreatePanelRoot(canvas, "ListPanel");
            ArConDialogInputScope scope = ArConUgUiDialogScaffold.EnsureInputScope(panel);
            // Escape in this scope hides the panel instead of destroying it, so activeSelf can be
            // checked afterwards.
            scope.SetCancelAction(() => panel.gameObject.SetActive(false));
            ArConUgUiDialogScaffold.ScrollAreaResult scroll =
                ArConUgUiDialogScaffold.CreateScrollArea(panel, metrics, "ListScroll", true, scope);
            for (int n = 0; n < clicks.Length; n++)
            {
                // The copy gives each click lambda its own index; capturing n directly would make
                // every lambda see the loop's final value.
                int row = n;
                Button button = ArConUgUiDialogScaffold.CreateActionButton(scroll.Content, "Row" + n, "Row " + n,
                    () => clicks[row]++, metrics, scope);
                button.GetComponent<LayoutElement>().preferredHeight = metrics.ButtonHeight * 2f;
            }
            // The scope is activated only after all rows are registered with it.
            scope.Activate();
            return (panel.gameObject, scroll.ScrollRect);
        }

        private static bool Shows(ScrollRect scroll, string row)
        {
            // Forces a layout pass, so the world rects reflect the latest scroll position.
            Canvas.ForceUpdateCanvases();
            Rect item = ((RectTransform)Commands.Find(row).transform).worldRect;
            Rect view = scroll.viewport.worldRect;
            // The row must be the selected one and lie within the viewport, with 0.5 world units
            // of slack at the top and the bottom.
            return Selected() == row && item.yMin >= view.yMin - 0.5f && item.yMax <= view.yMax + 0.5f;
        }

        /// <summary>
        /// Gives null when nothing is selected.
        /// </summary>
        private static string Selected() => EventSystem.current.currentSelectedGameObject?.name;

        /// <summary>What a text of the agreement panel shows (the panel may be hidden).</summary>
        private static string Label(DeviceAgreementOverlayPresenter presenter, string name) =>
            presenter.AgreeButton.transform.parent.parent.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name).Describe();
    }
}
