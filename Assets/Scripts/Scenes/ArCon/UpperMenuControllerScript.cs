/*
 * Builds the upper bar in code when Init runs: a strip across the top 5% of the screen on an
 * overlay canvas at sort order 50. Init must run first, because Update calls ApplyLayout whenever
 * the screen size changes, and ApplyLayout uses the parts that Build creates. The public Refresh
 * methods read the session, settings, connectivity and mailbox state when they are called and
 * rewrite the labels; nothing updates on its own. A button click closes the dropdown, then either
 * switches the full-screen screen through ShowScreen or hands off to the dispatcher or menu
 * controller.
 */
using System;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The upper bar over the game: the game logo, the online indicator, the player's name with the level, and the
    /// Menu, GameManager, Settings, Login and Mailbox buttons, which open the main menu, the saved-games panel, the
    /// settings screen, the account screen and the competition mailbox. On portrait phones the five buttons fold
    /// into a dropdown. Its canvas also hosts the dispatcher's UiOverlayRoot.
    /// </summary>
    public class UpperMenuControllerScript : MonoBehaviour
    {
        /// <summary>Bar height as a fraction of the screen height.</summary>
        private const float BarHeightFraction = 0.05f;

        /// <summary>Under the full-screen menus (100), which cover the bar while they are open.</summary>
        private const int SortingOrder = 50;

        /// <summary>
        /// These three arrays run in parallel with the actions array in Build and must keep the
        /// same order. Index 4 is the mailbox button, which carries the badge.
        /// </summary>
        private static readonly string[] ActionNames =
            { "MenuButton", "GameManagerButton", "SettingsButton", "LoginButton", "MailboxButton" };
        private static readonly string[] ActionLabelKeys =
            { "menu.title", "panel.manage_games", "settings.title", "auth.title", "messages.title" };
        /// <summary>
        /// Each slot's x is the button's left anchor and y its right anchor, as fractions of the
        /// bar width.
        /// </summary>
        private static readonly Vector2[] ActionSlots =
        {
            UpperMenuActionLayout.MenuSlot, UpperMenuActionLayout.GameManagerSlot, UpperMenuActionLayout.SettingsSlot,
            UpperMenuActionLayout.LoginSlot, UpperMenuActionLayout.MailboxSlot
        };

        /// <summary>
        /// These two colours are fixed and do not follow the theme palette.
        /// </summary>
        private static readonly Color OnlineColor = new Color(0.2f, 0.75f, 0.3f);
        private static readonly Color OfflineColor = new Color(0.55f, 0.55f, 0.55f);

        private DispatcherScript disp;
        private RectTransform bar;
        private RectTransform logo;
        private RectTransform onlineIcon;
        private RectTransform userArea;
        private Image onlineImage;
        private TextMeshProUGUI onlineLabel;
        private TextMeshProUGUI userLabel;
        private TextMeshProUGUI levelLabel;
        private Button[] actionButtons;
        private GameObject mailboxBadge;
        private Button dropdownToggle;
        private RectTransform dropdownPanel;
        /// <summary>
        /// This records the screen size that ApplyLayout last ran for. It is 0 until Init, so the
        /// first frame after Init only lays out again if the size has changed.
        /// </summary>
        private int lastScreenWidth;
        private int lastScreenHeight;

        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
            // Build must come first, because the layout and refresh steps use the rects and labels
            // it creates.
            Build();
            ApplyLayout();
            RefreshLevelInfo();
            RefreshMailboxIcon();
        }

        private void Update()
        {
            // The screen size is polled every frame, since nothing else here reacts to a resize or
            // a rotation.
            if (Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
            {
                ApplyLayout();
            }
        }

        /// <summary>The player's name, the level and the labels, in the current language.</summary>
        public void RefreshLevelInfo()
        {
            AuthSession session = AuthSession.Instance;
            // Resolve chooses the displayed name and its font style from the login state, the
            // username and the anonymous names, returning both through out parameters.
            UpperMenuUserDisplay.Resolve(
                session != null && session.IsLoggedIn,
                session?.CurrentUser?.username,
                AnonymousUserService.IsAnonymousActive(),
                AnonymousUserService.LongName,
                AnonymousUserService.ShortName,
                out string userText,
                out FontStyles userStyle);
            userLabel.text = userText;
            userLabel.fontStyle = userStyle;
            // The current level fills the "level" placeholder of the localized template.
            levelLabel.text = HexLocalization.Format("upper_menu.level",
                "level", disp.MyUserConf.MyGameSettings.CurrentGameLevel);
            // Each button gets its label from the key at the same index, so a language change
            // relabels all five.
            for (int i = 0; i < actionButtons.Length; i++)
            {
                ArConUgUiDialogScaffold.SetButtonLabel(actionButtons[i], HexLocalization.Get(ActionLabelKeys[i]));
            }
            // The online label is localized too, so a language refresh must rewrite it as well.
            RefreshOnlineStatusIcon();
        }

        public void RefreshOnlineStatusIcon()
        {
            // Connectivity is read only here; the icon keeps its last state until something calls
            // this method again.
            bool online = GServerConnectivityService.IsOnline;
            onlineImage.color = online ? OnlineColor : OfflineColor;
            onlineLabel.text = HexLocalization.Get(online ? "upper_menu.online" : "upper_menu.offline");
        }

        /// <summary>The mailbox button's badge shows while competitions wait unread.</summary>
        public void RefreshMailboxIcon()
        {
            mailboxBadge.SetActive(CompetitionMailboxService.HasUnreadMailboxItems);
        }

        private void Build()
        {
            // The overlay canvas is set up before any child is created under this transform.
            ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, SortingOrder);
            // The metrics are computed once, for the screen size at Init; ApplyLayout later moves
            // the buttons but does not recompute these metrics.
            DialogLayoutMetrics metrics = DialogLayoutMetrics.Compute(disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);
            bar = NewRect(transform, "Bar");
            // This anchors the bar from 95% to 100% of the screen height, across the full width.
            SetAnchors(bar, 0f, 1f - BarHeightFraction, 1f, 1f);
            ArConUgUiStyles.ApplyPanelBackground(bar.gameObject.AddComponent<Image>());

            logo = NewRect(bar, "Logo");
            // The logo gets an Image with no sprite set in this method.
            logo.gameObject.AddComponent<Image>();
            onlineIcon = NewRect(bar, "OnlineStatus");
            onlineImage = onlineIcon.gameObject.AddComponent<Image>();
            onlineLabel = NewLabel(onlineIcon, "Label", 0f, 1f);

            userArea = NewRect(bar, "Text");
            // The user name takes the top 60% of the text area and the level the bottom 40%.
            userLabel = NewLabel(userArea, "User", 0.4f, 1f);
            levelLabel = NewLabel(userArea, "Level", 0f, 0.4f);

            Action[] actions = { OpenMenu, OpenGameManager, OpenSettings, OpenAccount, OpenMailbox };
            actionButtons = new Button[actions.Length];
            for (int i = 0; i < actions.Length; i++)
            {
                // Copying into a local gives each lambda its own action. Capturing i instead would
                // see actions.Length at click time and index out of range.
                Action action = actions[i];
                actionButtons[i] = ArConUgUiDialogScaffold.CreateActionButton(bar, ActionNames[i], () =>
                {
                    // The dropdown closes before the action runs, so a pick from it always folds
                    // it away; in landscape it is already hidden.
                    dropdownPanel.gameObject.SetActive(false);
                    action();
                }, metrics, null);
            }
            // The badge is a dot over the top 40% of the mailbox button, drawn in the top-right
            // corner.
            TextMeshProUGUI badge = NewLabel((RectTransform)actionButtons[4].transform, "Badge", 0.6f, 1f);
            badge.text = "\u25CF";
            badge.alignment = TextAlignmentOptions.TopRight;
            mailboxBadge = badge.gameObject;

            // The toggle only flips the panel's visibility; ApplyLayout decides whether the toggle
            // is shown at all.
            dropdownToggle = ArConUgUiDialogScaffold.CreateActionButton(bar, "DropdownToggle", "\u2261",
                () => dropdownPanel.gameObject.SetActive(!dropdownPanel.gameObject.activeSelf), metrics, null);
            dropdownPanel = NewRect(bar, "Dropdown");
            ArConUgUiStyles.ApplyPanelBackground(dropdownPanel.gameObject.AddComponent<Image>());
            // The panel starts hidden until the toggle opens it.
            dropdownPanel.gameObject.SetActive(false);
        }

        /// <summary>Places the parts with the UpperMenu*Layout helpers; in portrait the buttons go into the dropdown.</summary>
        private void ApplyLayout()
        {
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
            bool portrait = UpperMenuPortraitLayout.ShouldUsePortraitDropdownNow();
            float width = bar.rect.width;
            float height = bar.rect.height;

            UpperMenuGameLogoLayout.Apply(logo, UpperMenuGameLogoLayout.Slot(width, height));
            UpperMenuGameLogoLayout.Apply(onlineIcon, UpperMenuLevelLayout.OnlineSlot(width, height));
            // This centres the icon vertically. For example, a height fraction of 0.6 gives an
            // inset of 0.2, so the y anchors become 0.2 to 0.8, overriding whatever Apply set.
            float iconInset = (1f - UpperMenuLevelLayout.ConnectionIconHeightFraction) / 2f;
            onlineIcon.anchorMin = new Vector2(onlineIcon.anchorMin.x, iconInset);
            onlineIcon.anchorMax = new Vector2(onlineIcon.anchorMax.x, 1f - iconInset);
            Vector2 userSlot = UpperMenuLevelLayout.UserSlot(width, height, portrait);
            float userInset = UpperMenuLevelLayout.UserLabelVerticalInset;
            SetAnchors(userArea, userSlot.x, userInset, userSlot.y, 1f - userInset);
            // In portrait the name's largest font size depends on the bar height; in landscape the
            // shared info-label maximum applies.
            userLabel.fontSizeMax = portrait
                ? UpperMenuLevelLayout.PortraitUserFontSizeMax(height)
                : UpperMenuLevelLayout.InfoLabelFontSizeMax;

            // The toggle appears only in portrait; in landscape the buttons sit on the bar itself.
            dropdownToggle.gameObject.SetActive(portrait);
            Vector2 toggleSize = UpperMenuPortraitLayout.ToggleButtonSize(height);
            PinTopRight((RectTransform)dropdownToggle.transform, new Vector2(1f, 1f), toggleSize);
            Vector2 buttonSize = UpperMenuPortraitLayout.ButtonSize(width, height);
            // The panel is anchored at the bar's bottom-right corner with a top-right pivot, so it
            // hangs down below the bar, one button wide and tall enough for the rows
            // DropdownHeight allows.
            PinTopRight(dropdownPanel, new Vector2(1f, 0f),
                new Vector2(buttonSize.x, UpperMenuPortraitLayout.DropdownHeight(buttonSize.y)));
            // When leaving portrait, an open panel is hidden because its buttons move back onto
            // the bar.
            if (!portrait)
            {
                dropdownPanel.gameObject.SetActive(false);
            }
            for (int i = 0; i < actionButtons.Length; i++)
            {
                RectTransform rt = (RectTransform)actionButtons[i].transform;
                // Passing false keeps the local layout, so the anchors set next are relative to
                // the new parent.
                rt.SetParent(portrait ? dropdownPanel : bar, false);
                // The rows run top to bottom. With five buttons, index 2 has rowTop = 1 - 2/5 =
                // 0.6 and fills 0.4 to 0.6 of the panel height.
                float rowTop = 1f - (float)i / actionButtons.Length;
                if (portrait)
                {
                    SetAnchors(rt, 0f, rowTop - 1f / actionButtons.Length, 1f, rowTop);
                }
                else
                {
                    // In landscape each button spans the bar's full height between its slot's
                    // horizontal anchors.
                    SetAnchors(rt, ActionSlots[i].x, 0f, ActionSlots[i].y, 1f);
                }
            }
        }

        private void OpenMenu()
        {
            ShowScreen(disp.MenuControllerGO);
        }

        private void OpenGameManager()
        {
            // Unlike the other actions, this leaves the game object and the full-screen screens as
            // they are.
            disp.MenuControllerSCR.ManageGames();
        }

        private void OpenSettings()
        {
            ShowScreen(disp.SettingsControllerGO);
        }

        private void OpenAccount()
        {
            ShowScreen(disp.LoginProfileControllerGO);
        }

        private void OpenMailbox()
        {
            disp.OpenCompetitionMailbox();
        }

        /// <summary>Shows one full-screen screen in place of the game; its Back/Escape shows the game again.</summary>
        private void ShowScreen(GameObject screen)
        {
            // Any open saved-games panel is closed first, so it does not stay over the screen
            // being shown.
            disp.MenuControllerSCR.userGamesPanel?.ClosePanel();
            disp.GameControllerGO.SetActive(false);
            // Only these three screens are switched. If the given screen is not one of them, all
            // three are hidden and the passed object is still activated.
            foreach (GameObject other in new[] { disp.MenuControllerGO, disp.SettingsControllerGO, disp.LoginProfileControllerGO })
            {
                if (other != screen)
                {
                    other.SetActive(false);
                }
            }
            screen.SetActive(true);
        }

        private static RectTransform NewRect(Transform parent, string name)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            // A new rect stretches over its whole parent until the caller sets other anchors.
            SetAnchors(rt, 0f, 0f, 1f, 1f);
            return rt;
        }

        /// <summary>A label over the parent's full width, between the given heights, sized to fit.</summary>
        private static TextMeshProUGUI NewLabel(RectTransform parent, string name, float yMin, float yMax)
        {
            RectTransform rt = NewRect(parent, name);
            SetAnchors(rt, 0f, yMin, 1f, yMax);
            TextMeshProUGUI label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // With wrapping turned off, auto-sizing shrinks the text between the min and max sizes
            // to fit on one line instead of breaking it.
            label.enableAutoSizing = true;
            label.fontSizeMin = UpperMenuLevelLayout.InfoLabelFontSizeMin;
            label.fontSizeMax = UpperMenuLevelLayout.InfoLabelFontSizeMax;
            label.alignment = TextAlignmentOptions.Center;
            // Labels do not catch raycasts, so clicks on the badge and on the texts pass through
            // to the button or bar beneath them.
            label.raycastTarget = false;
            ArConUgUiStyles.SetWordWrapping(label, false);
            ArConUgUiStyles.ApplyBodyLabel(label);
            return label;
        }

        private static void SetAnchors(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
        {
            rt.anchorMin = new Vector2(xMin, yMin);
            rt.anchorMax = new Vector2(xMax, yMax);
            // Zero offsets make the rect match its anchors exactly.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>A fixed-size rect hung from the parent's right edge at the given anchor.</summary>
        private static void PinTopRight(RectTransform rt, Vector2 anchor, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            // With a top-right pivot and a zero anchored position, the rect's top-right corner
            // sits on the anchor and its size extends to the left and downward.
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
        }
    }
}
