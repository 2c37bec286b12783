/*
 * Init picks the game to play, either the preset the dispatcher hands over or a generated one. It
 * sets the global number set and notation from that game, builds both fields from the settings,
 * then creates GameLogic and applies any received state or solution. Each frame, ProcessEvent
 * turns a tap into a play-field selection or a keypad press, and a mapped key into a press.
 * TickPlayFieldGestures zooms and pans the play field, and its gesture state suppresses taps while
 * it lasts. Both fields are placed by ScreenRect from settings percentages through the main
 * camera, and CellAt maps a tap back to a cell in the same space.
 */
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.DataModels;
using Assets.Scripts.GameObjects;
using Assets.Scripts.Scenes.ArCon.Levels;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using Assets.Scripts.Util.HexagonUtil;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Plays a game: starts the game the dispatcher hands over or generates one, builds the play field and the
    /// keypad (choice field) with FieldScript, and turns taps and keys into moves. The fields are world objects seen
    /// by the main camera; a tap finds its cell through the camera and the grid's geometry.
    /// </summary>
    public class GameControllerScript : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the play field's scale; the lower bound is 1, the unzoomed size.
        /// </summary>
        private const float MaxZoom = 3f;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// One event object reused on every ProcessEvent and reset by its Init call.
        /// </summary>
        private readonly UserEvent userEvent = new UserEvent();
        /// <summary>
        /// Copy of the settings entry chosen in BuildChoiceField; its KeysAndTexts decides which
        /// keys are accepted and where their labels go.
        /// </summary>
        private ChoiceFieldStruct choiceFieldSettings;
        private FieldScript choiceField;
        /// <summary>
        /// Holds the gesture of the last TickPlayFieldGestures; any value other than None makes
        /// ProcessEvent ignore clicks.
        /// </summary>
        private PlayFieldGestureKind gesture;

        public GameSettings gamset;

        public DispatcherScript Disp { get; private set; }
        public GameLogic MyGameLogic { get; private set; }
        public FieldSessionMode CurrentFieldSessionMode { get; private set; }
        public FieldScript PlayField { get; private set; }

        public void Init(DispatcherScript disp)
        {
            Disp = disp;
            gamset = disp.MyUserConf.MyGameSettings;
            // A game that starts ends the last one's effect and overlay, however it was started (menu, panel, link).
            MyGameLogic?.StopEndOfGameSequence();
            EndOfGameOverlayController.HideHostedUnder(disp.transform);
            // Existing children are reused, so calling Init again for each new game doesn't
            // duplicate the fields.
            PlayField = EnsureField("PlayField");
            choiceField = EnsureField("ChoiceField");
            // The effect object is created once, hidden, at the keypad icons' sorting order.
            if (HierarchyUtil.FindByNameInHierarchy(gameObject, "EndOfGamePositivEffect") == null)
            {
                var effect = new GameObject("EndOfGamePositivEffect");
                effect.transform.SetParent(transform, false);
                effect.AddComponent<SpriteRenderer>().sortingOrder = ChoiceFieldIcons.SortingOrder;
                effect.SetActive(false);
            }
            EnsureEndOfGameOverlay();

            // The tutorial runs over a generated game of the first level.
            Game game = disp.GameMode == GameModeType.Tutorial ? null : disp.PendingPresetGame;
            ReceivedBoardAction action = ReceivedBoardAction.None;
            // The tutorial always uses the lowest level; other modes use the level in the
            // settings.
            int level = disp.GameMode == GameModeType.Tutorial ? GameSettings.MinGameLevel : gamset.CurrentGameLevel;
            if (game != null)
            {
                // Hexcreator edits; otherwise an active competition session plays as a
                // competition, and anything else is own play.
                CurrentFieldSessionMode = disp.GameMode == GameModeType.Hexcreator ? FieldSessionMode.Edit
                    : disp.CompetitionSessionSCR != null && disp.CompetitionSessionSCR.IsActive ? FieldSessionMode.CompetitionPlay
                    : FieldSessionMode.OwnPlay;
                action = MenuControllerScript.ResolveReceivedBoardAction(disp.GameMode, game, true, disp.PendingEnterShowSolutionMode);
                if (CurrentFieldSessionMode == FieldSessionMode.Edit && game.s.Length == 0 && game.t.Length == 0)
                {
                    // A blank creator game takes the number set and notation of the settings.
                    game.n = gamset.LicensedNumberSetCode;
                    game.r = gamset.LicensedNumberRepresentationCode;
                }
                // These globals must be set before the fields are built, because BuildChoiceField
                // picks the hex keypad from NumberRepresentation.Active.
                AllowedNumbers.ActiveCode = game.AllowedNumbersCode;
                NumberRepresentation.Active = game.Representation;
            }
            else
            {
                CurrentFieldSessionMode = FieldSessionMode.GeneratedPlay;
                string setCode = gamset.NumberSetCodeForLogic(GameApp.Current);
                AllowedNumbers.ActiveCode = setCode;
                // A finite number set always uses notation "10"; otherwise the licensed notation
                // applies.
                NumberRepresentation.Active = NumberRepresentation.Get(NumberSet.Active.IsFinite ? "10" : gamset.LicensedNumberRepresentationCode);
                game = GameLogic.Generate(level, gamset.EffectiveMinSourceValue(), gamset.EffectiveMaxSourceValue(),
                    gamset.EffectiveMinTargetValue(), gamset.EffectiveMaxTargetValue(), setCode,
                    NumberRepresentation.Active.Code, gamset.LicensedTargetingMode, random);
            }

            // The fields are built before GameLogic exists for this game. The keypad labelling
            // inside BuildChoiceField therefore still sees the previous MyGameLogic, or null,
            // which leaves the target key enabled.
            BuildPlayField();
            BuildChoiceField();
            MyGameLogic = new GameLogic(this, game, CurrentFieldSessionMode, level);
            if (action == ReceivedBoardAction.ApplyState || action == ReceivedBoardAction.ApplySolutionEditable)
            {
                // ApplyState restores game.st; ApplySolutionEditable loads game.sol as editable
                // cells.
                MyGameLogic.ApplyCells(action == ReceivedBoardAction.ApplyState ? game.st : game.sol);
            }
            if (action == ReceivedBoardAction.ShowSolutionReadOnly)
            {
                MyGameLogic.EnterShowSolutionMode();
            }
            MyGameLogic.Render();
        }

        public void ProcessEvent()
        {
            InputState input = Disp.GetInputState();
            userEvent.Init();
            // Play-field cells are tested first; if none is hit, the keypad is searched, and the
            // event type says keypad even when no keypad cell is hit either.
            if (input.derClick0 && gesture == PlayFieldGestureKind.None)
            {
                HexaScript cell = CellAt(PlayField, Input.mousePosition);
                userEvent.EventType = cell != null ? UserEventType.PLAY_FIELD_CLICKED : UserEventType.CHOICE_FIELD_CLICKED;
                userEvent.ClickedCell = cell ?? CellAt(choiceField, Input.mousePosition);
            }
            if (userEvent.ClickedPfCell != null)
            {
                MyGameLogic.SelectCell(userEvent.ClickedPfCell.MyPoint.Column, userEvent.ClickedPfCell.MyPoint.Row);
            }
            else if (userEvent.ClickedCfCell != null && userEvent.ClickedCfCell.State != HexaState.Disabled)
            {
                MyGameLogic.PressKey(userEvent.ClickedCfCell.Key);
            }
            // A keyboard key counts only when the current keypad maps it, and it is handled
            // independently of any tap in the same frame.
            if (input.keyDown != KeyCode.None && choiceFieldSettings.KeysAndTexts.ContainsKey(input.keyDown))
            {
                MyGameLogic.PressKey(input.keyDown);
            }
        }

        /// <summary>Two fingers zoom the play field (up to MaxZoom), one finger pans it while zoomed.</summary>
        public void TickPlayFieldGestures()
        {
            Transform field = PlayField.transform;
            // Two touches pinch; one touch pans only while the field is zoomed above scale 1;
            // otherwise there is no gesture.
            gesture = Input.touchCount == 2 ? PlayFieldGestureKind.Pinch
                : Input.touchCount == 1 && field.localScale.x > 1f ? PlayFieldGestureKind.Pan
                : PlayFieldGestureKind.None;
            if (gesture == PlayFieldGestureKind.Pinch)
            {
                Touch a = Input.GetTouch(0);
                Touch b = Input.GetTouch(1);
                // The finger distance one frame earlier is rebuilt by subtracting each touch's
                // delta.
                float before = Vector2.Distance(a.position - a.deltaPosition, b.position - b.deltaPosition);
                // The scale is multiplied by the ratio of the current distance to the earlier one.
                // For example, at scale 1 with 100 px growing to 150 px, the new scale is 1.5. The
                // divisor is at least 1 to avoid dividing by zero, and the result is clamped to
                // 1..MaxZoom.
                float zoom = Mathf.Clamp(field.localScale.x * Vector2.Distance(a.position, b.position) / Mathf.Max(1f, before), 1f, MaxZoom);
                field.localScale = new Vector3(zoom, zoom, 1f);
            }
            else if (gesture == PlayFieldGestureKind.Pan)
            {
                Touch touch = Input.GetTouch(0);
                // Moves the field by the finger's movement converted to world units, so the
                // content follows the finger.
                field.position += Camera.main.ScreenToWorldPoint(touch.position)
                    - Camera.main.ScreenToWorldPoint(touch.position - touch.deltaPosition);
            }
            // At scale 1 the field snaps back to the origin, which undoes any pan left over from
            // zooming.
            if (field.localScale.x <= 1f)
            {
                field.position = Vector3.zero;
            }
        }

        public void TickChangingAutoConfirm()
        {
            MyGameLogic.TickAutoConfirm();
        }

        /// <summary>Labels the keypad's keys: "@choice.*" tokens are looked up (or shown as their icon).</summary>
        public void RefreshChoiceFieldLabels()
        {
            // Every cell is hidden first and only mapped keys are shown again, so keys removed
            // from the settings disappear.
            ICellGrid<HexaScript> grid = choiceField.HpArr;
            for (int column = 0; column < grid.GetColumnCount(); column++)
            {
                for (int row = 0; row < grid.GetRowCount(column); row++)
                {
                    grid.GetObj(column, row).gameObject.SetActive(false);
                }
            }
            bool targetDisabled = MyGameLogic != null
                && CreatorTargeting.ShouldDisableTargetButton(MyGameLogic.CurrentGame.TargetingModeResolved);
            foreach (KeyValuePair<KeyCode, (int Row, int Column, string DisplayText)> key in choiceFieldSettings.KeysAndTexts)
            {
                HexaScript cell = grid.GetObj(key.Value.Row, key.Value.Column);
                string token = key.Value.DisplayText ?? "";
                // A token starting with "@" names a localization key and an icon key (without the
                // "@"); if no icon is found, icon stays null. Other tokens are shown as written.
                bool localized = token.StartsWith("@");
                Sprite icon = null;
                if (localized)
                {
                    ChoiceFieldIcons.TryGetSprite(token.Substring(1), out icon);
                }
                cell.gameObject.SetActive(true);
                // The T key is shown disabled when the game's targeting mode disables the target
                // button.
                cell.Show(key.Key == KeyCode.T && targetDisabled ? HexaState.Disabled : HexaState.Choice, "");
                cell.SetKey(key.Key, localized ? HexLocalization.Get(token.Substring(1)) : token, icon);
            }
        }

        public void RefreshChoiceFieldFromSettings()
        {
            // Reads the settings again before rebuilding, so changes made since Init are picked
            // up.
            gamset = Disp.MyUserConf.MyGameSettings;
            BuildChoiceField();
        }

        public void RefreshPlayFieldFromSettings()
        {
            gamset = Disp.MyUserConf.MyGameSettings;
            BuildPlayField();
            // Rebuilding the grid needs a new render to put the game's cells back on it.
            MyGameLogic.Render();
        }

        /// <summary>The target-info and message bars follow the game.</summary>
        public void RefreshBars()
        {
            RefreshChoiceFieldLabels();
            TargetInfoBarController.EnsureOn(Disp)?.RefreshMode();
            GameMessageBarController.EnsureOn(Disp)?.RefreshFromGame();
        }

        public void ShowEndOfGameOverlay()
        {
            // Relies on the overlay that EnsureEndOfGameOverlay created during Init.
            Disp.transform.Find("EndOfGameOverlay").GetComponent<EndOfGameOverlayController>().Show();
        }

        private void EnsureEndOfGameOverlay()
        {
            // Created once under the dispatcher; its callback starts a new game through the menu
            // controller when one exists.
            if (Disp.transform.Find("EndOfGameOverlay") != null)
            {
                return;
            }
            var overlay = new GameObject("EndOfGameOverlay");
            overlay.transform.SetParent(Disp.transform, false);
            overlay.AddComponent<EndOfGameOverlayController>().Init(() => Disp.MenuControllerSCR?.NewGame());
        }

        private FieldScript EnsureField(string name)
        {
            Transform found = transform.Find(name);
            if (found != null)
            {
                return found.GetComponent<FieldScript>();
            }
            var fieldObject = new GameObject(name);
            fieldObject.transform.SetParent(transform, false);
            fieldObject.transform.position = Vector3.zero;
            FieldScript field = fieldObject.AddComponent<FieldScript>();
            field.BackgroundGO = new GameObject("Background");
            field.BackgroundGO.transform.SetParent(fieldObject.transform, false);
            // A new field gets a child background sprite; setRectangles and Init size and colour
            // it later.
            field.BackgroundGO.AddComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("Prefabs/Square");
            return field;
        }

        private void BuildPlayField()
        {
            PlayField.setRectangles(
                ScreenRect(gamset.PlayFieldBackgroundFromXPercent, gamset.PlayFieldBackgroundToXPercent,
                    gamset.PlayFieldBackgroundFromYPercent, gamset.PlayFieldBackgroundToYPercent),
                ScreenRect(gamset.PlayFieldFromXPercent, gamset.PlayFieldToXPercent,
                    gamset.PlayFieldFromYPercent, gamset.PlayFieldToYPercent));
            PlayField.MyFieldType = FieldType.PlayField;
            PlayField.Init(this, gamset.PlayFieldBackgroundColor, gamset.PlayFieldColumnCount, gamset.PlayFieldHalfRowCount);
        }

        private void BuildChoiceField()
        {
            string representation = NumberRepresentation.ToStandardRadixCode(NumberRepresentation.Active?.Code);
            // The keypad entry is chosen by whether the mode is play-like and whether the active
            // notation is base 16.
            choiceFieldSettings = gamset.ChoiceFields[GameApp.ChoiceFieldKey(Disp.IsPlayLikeMode, representation == "16")];
            ChoiceFieldStruct cf = choiceFieldSettings;
            choiceField.setRectangles(
                ScreenRect(cf.BackgroundFromXPercent, cf.BackgroundToXPercent, cf.BackgroundFromYPercent, cf.BackgroundToYPercent),
                ScreenRect(cf.FromXPercent, cf.ToXPercent, cf.FromYPercent, cf.ToYPercent));
            choiceField.MyFieldType = FieldType.ChooseField;
            choiceField.Init(this, cf.BackgroundColor, cf.ColumnCount, cf.HalfRowCount);
            RefreshChoiceFieldLabels();
        }

        /// <summary>A rectangle of the virtual screen (percent of its width and, from the bottom, of its height) in
        /// world units, as the main camera sees it.</summary>
        private HexagonUtil.Rectangle ScreenRect(float fromXPercent, float toXPercent, float fromYPercent, float toYPercent)
        {
            Camera camera = Camera.main;
            // The camera's visible height is twice its orthographic size. The width scales that by
            // the virtual screen width over the pixel height. Example: size 5 gives height 10, and
            // a virtual width of 1080 over 1920 px gives width 5.625. A fromX of 10% then lies
            // 0.5625 units right of the left edge.
            float height = camera.orthographicSize * 2f;
            float width = height * DialogLayoutMetrics.Compute(gamset.MinimalYXRatioPercent).VirtualScreenWidth
                / Mathf.Max(1f, Screen.height);
            float left = camera.transform.position.x - width / 2f;
            float bottom = camera.transform.position.y - height / 2f;
            return new HexagonUtil.Rectangle(left + width * fromXPercent / 100f, bottom + height * fromYPercent / 100f,
                left + width * toXPercent / 100f, bottom + height * toYPercent / 100f);
        }

        /// <summary>The active cell of the field under a screen position, or null.</summary>
        private HexaScript CellAt(FieldScript field, Vector2 screenPosition)
        {
            ICellGrid<HexaScript> grid = field.HpArr;
            Vector3 world = Camera.main.ScreenToWorldPoint(screenPosition);
            Vector3 scale = field.transform.lossyScale;
            // The field's position and zoom are undone, so the tap is compared with cell points in
            // the field's unscaled coordinates.
            float x = (world.x - field.transform.position.x) / scale.x;
            float y = (world.y - field.transform.position.y) / scale.y;
            (float xMult, float yMult) = gamset.GetCellScaleMults(GameApp.IsSquare);
            for (int column = 0; column < grid.GetColumnCount(); column++)
            {
                for (int row = 0; row < grid.GetRowCount(column); row++)
                {
                    global::Prefabs.HexaPoint point = grid.GetPoint(column, row);
                    HexaScript cell = grid.GetObj(column, row);
                    // Each active cell is hit-tested as a box of xMult·CommonMult by
                    // yMult·CommonMult centred on its point; hidden cells are skipped and the
                    // first match is returned.
                    if (cell.gameObject.activeSelf
                        && Mathf.Abs(point.WorldX - x) <= xMult * grid.CommonMult / 2f
                        && Mathf.Abs(point.WorldY - y) <= yMult * grid.CommonMult / 2f)
                    {
                        return cell;
                    }
                }
            }
            return null;
        }
    }
}
