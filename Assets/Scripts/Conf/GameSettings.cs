/*
 * Holds the game's configuration: play-field and keypad geometry, cell-state colors, keypad key
 * tables for eight named choice fields, number limits, language, UI style and audio levels, with
 * static tables supplying every default. Unity's serializer sees only the plain fields and two
 * private lists. OnBeforeSerialize copies the ChoiceFields and HexaTypesColors dictionaries into
 * those lists, and OnAfterDeserialize rebuilds the dictionaries, folds default display texts into
 * saved keypad tables and lays saved colors over the defaults. Readers named Licensed* and
 * Effective* work out the values gameplay should use from the stored ones, the license feature
 * checks, the active number-set session and the active number representation, without rewriting
 * what is stored. The Apply*Defaults methods reset chosen groups of fields from a fresh instance
 * or from the static tables, and Standard and SetMeActive keep one shared current instance.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.App;
using Assets.Scripts.Prefabs;
using UnityEngine;
using FormerlySerializedAs = UnityEngine.Serialization.FormerlySerializedAsAttribute;

namespace Assets.Scripts.Conf {
    [Serializable]
    public class GameSettings : ISerializationCallbackReceiver {
        /// <summary>
        /// Default text attributes per cell state: three colors followed by four flags, passed to
        /// HexaTextAttr in that order. The constructor points HexaTypesColors at this shared table
        /// itself, while RebuildHexaTypesColorsFromEntries works on a copy, so saved overrides land
        /// in the copy and this table keeps its values. Every state uses the same first and third
        /// color except ChoiceAssignment, whose first color has lower components.
        /// </summary>
        private static readonly Dictionary<HexaState, HexaTextAttr> HEXA_TYPES_COLORS = new Dictionary<HexaState, HexaTextAttr> {
            { HexaState.None, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(1, 1, 1, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.SetAndGrounded, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.85f, 1, 0.85f, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.SetAndUngrounded, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(1, 0.75f, 1, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.Set, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.92f, .88f, 1.92f, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.Conflict, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.4f, 0.4f, 0.4f, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.Source, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(1, 0.8f, 0.6f, 1), new Color(0, 0, 0, 1),  true, true, false, false) },
            { HexaState.Target, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.5f, 1, 0.5f, 1), new Color(0, 0, 0, 1), true, false, false, false) },
            { HexaState.TargetMutable, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.7f, 1, 0.2f, 1), new Color(0, 0, 0, 1), true, false, false, false) },
            { HexaState.FutureTarget, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.5019608f, 0.627451f, 0.5019608f, 1), new Color(0, 0, 0, 1), true, false, false, false) },
            { HexaState.TargetAchieved, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.4f, 0.85f, 0.4f, 1), new Color(0, 0, 0, 1), true, false, false, false) },
            { HexaState.Disabled, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(.8f, .8f, .8f, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.Activ, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0, 1, 1, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.Changing, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(1, 1, 0.6f, 1), new Color(0, 0, 0, 1), false, false, false, false) },
            { HexaState.Error, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(1, 0.25f, 0.25f, 1), new Color(0, 0, 0, 1), false, true, false, true) },
            { HexaState.Choice, new HexaTextAttr(new Color(0.3f, 0.6f, 0.65f, 1), new Color(0.75f, 0.75f, 1, 1), new Color(0, 0, 0, 1), true, false, false, false) },
            { HexaState.ChoiceAssignment, new HexaTextAttr(new Color(0.2f, 0.4f, 0.45f, 1), new Color(0.95f, 0.65f, 0.9f, 1), new Color(0, 0, 0, 1), true, false, false, false) }
        };
        /// <summary>
        /// Default for EndOfGameBlinkPeriodSeconds, 0.1 seconds, copied in by the constructor and
        /// by ApplyPersistedSettingsDefaults and ApplyProgramDefaults.
        /// </summary>
        private static readonly float END_OF_GAME_BLINK_PERIOD_SECONDS = 0.1f;
        /// <summary>
        /// Default three-color cycle for the end of the game. The constructor hands this very list
        /// object to each new instance, so adding to the instance list changes the default for
        /// every instance still sharing it. ApplyColorDefaults instead gives the instance its own
        /// copy.
        /// </summary>
        private static readonly List<Color> END_OF_GAME_CHANGING_COLOR_LIST = new List<Color> {
            new Color(0.25f, 1, 1, 1),
            new Color(1, 1, 0.25f, 1),
            new Color(1, 0.25f, 1, 1)
        };
        /// <summary>
        /// Play-field rectangles as screen percentages. The background spans the full width and 28
        /// to 83 percent vertically. The field itself sits inset inside it by 0.1 to 0.2 percent: X
        /// 0.2..99.8 within 0..100 and Y 28.1..82.9 within 28..83.
        /// </summary>
        private static readonly float PLAY_FIELD_BACKGROUND_FROM_X_PERCENT = 0;
        private static readonly float PLAY_FIELD_BACKGROUND_TO_X_PERCENT = 100;
        private static readonly float PLAY_FIELD_BACKGROUND_FROM_Y_PERCENT = 28;
        private static readonly float PLAY_FIELD_BACKGROUND_TO_Y_PERCENT = 83;
        private static readonly float PLAY_FIELD_FROM_X_PERCENT = 0.2f;
        private static readonly float PLAY_FIELD_TO_X_PERCENT = 99.8f;
        private static readonly float PLAY_FIELD_FROM_Y_PERCENT = 28.1f;
        private static readonly float PLAY_FIELD_TO_Y_PERCENT = 82.9f;
        /// <summary>
        /// The three bars continue the vertical scale right after the play-field background's edge
        /// at 83, with no gaps. Each bar's To value equals the next one's From value: 83 → 87.5 →
        /// 91 → 95. Moving one boundary means changing both neighbouring constants.
        /// </summary>
        public static readonly float TargetInfoBarFromYPercent = 83f;
        public static readonly float TargetInfoBarToYPercent = 87.5f;
        public static readonly float GameMessageBarFromYPercent = 87.5f;
        public static readonly float GameMessageBarToYPercent = 91f;
        public static readonly float AwardsBarFromYPercent = 91f;
        public static readonly float AwardsBarToYPercent = 95f;
        /// <summary>
        /// Default play-field background; ApplyColorDefaults restores it.
        /// </summary>
        private static readonly Color PLAY_FIELD_BACKGROUND_COLOR = new Color(0.75f, 1, 0.75f, 1);
        /// <summary>
        /// Default PlayFieldColumnCount. The half-row count has no constant; it comes from the
        /// current game logic kind at construction and on geometry reset.
        /// </summary>
        private static readonly int PLAY_FIELD_COLUMN_COUNT = 10;
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (1, 1, "4") },
            { KeyCode.Alpha5, (1, 0, "5") },
            { KeyCode.Alpha6, (2, 0, "6") },
            { KeyCode.Alpha7, (2, 1, "7") },
            { KeyCode.Alpha8, (2, 2, "8") },
            { KeyCode.Alpha9, (3, 1, "9") },
            { KeyCode.Alpha0, (3, 0, "0") },
            { KeyCode.Minus, (4, 0, "-") },

            { KeyCode.LeftArrow, (4, 1, "@choice.left") },
            { KeyCode.Home, (4, 2, "@choice.undo") },

            { KeyCode.UpArrow, (5, 1, "@choice.up") },
            { KeyCode.DownArrow, (5, 0, "@choice.down") },
            { KeyCode.Delete, (6, 0, "Del") },

            { KeyCode.RightArrow, (6, 1, "@choice.right") },
            { KeyCode.End, (6, 2, "@choice.redo") },
            { KeyCode.Escape, (7, 1, "Esc") },
            { KeyCode.Return, (7, 0, "OK") },
        };
        /// <summary>
        /// Choice-field rectangle shared by HEXPLAYER, HEXPLAYER_BASE16, TETPLAYER and
        /// TETPLAYER_BASE16. The background runs from 3 to 28 percent vertically, so its To edge
        /// meets the play-field background's From edge at 28. The field itself is inset by 0.1 to
        /// 0.2 percent, as for the play field.
        /// </summary>
        private static readonly float CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER = 0;
        private static readonly float CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER = 100;
        private static readonly float CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER = 3;
        private static readonly float CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER = 28;
        private static readonly float CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER = 0.2f;
        private static readonly float CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER = 99.8f;
        private static readonly float CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER = 3.1f;
        private static readonly float CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER = 27.9f;
        /// <summary>
        /// Background color used by the same four player choice fields; ApplyColorDefaults writes
        /// it back into each of them.
        /// </summary>
        private static readonly Color CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER = new Color(1, 1, 0.5f, 1);
        /// <summary>
        /// Grid counts for HEXPLAYER. Every keypad variant has its own column and half-row pair,
        /// and ApplyGeometryDefaults restores them per field name.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER = 8;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER = 5;
        /// <summary>
        /// Grid counts for HEXCREATOR. This field takes the creator rectangle and color defined
        /// further down, not the player ones.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR = 8;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR = 6;
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (1, 1, "4") },
            { KeyCode.Alpha5, (1, 0, "5") },
            { KeyCode.Alpha6, (2, 0, "6") },
            { KeyCode.Alpha7, (2, 1, "7") },
            { KeyCode.Alpha8, (2, 2, "8") },

            { KeyCode.S, (3, 2, "@choice.source") },
            { KeyCode.Alpha9, (3, 1, "9") },
            { KeyCode.Alpha0, (3, 0, "0") },
            { KeyCode.Minus, (4, 0, "-") },

            { KeyCode.LeftArrow, (4, 1, "@choice.left") },
            { KeyCode.Home, (4, 2, "@choice.undo") },

            { KeyCode.T, (5, 2, "@choice.target") },
            { KeyCode.UpArrow, (5, 1, "@choice.up") },
            { KeyCode.DownArrow, (5, 0, "@choice.down") },
            { KeyCode.Delete, (6, 0,"Del") },

            { KeyCode.RightArrow, (6, 1, "@choice.right") },
            { KeyCode.End, (6, 2, "@choice.redo") },
            { KeyCode.Escape, (7, 1, "Esc") },
            { KeyCode.Return, (7, 0, "OK") },
        };

        /// <summary>
        /// Counts for HEXPLAYER_BASE16: the same 8 columns as HEXPLAYER but a half-row count of 7
        /// instead of 5.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER_BASE16 = 8;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER_BASE16 = 7;
        /// <summary>
        /// Base-16 player keypad. It adds letter keys A–F with lower-case labels and spreads over
        /// columns 0–3 in rows 0–7. Digits again alternate direction: 1–4 ascend across row 0, and
        /// 7, 6, 5 sit at columns 0, 1, 2 of row 1. Unlike HEXPLAYER, Escape sits at row 6 column
        /// 1, and Return is alone in row 7 at column 1.
        /// </summary>
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER_BASE16 = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (0, 3, "4") },
            { KeyCode.Alpha7, (1, 0, "7") },
            { KeyCode.Alpha6, (1, 1, "6") },
            { KeyCode.Alpha5, (1, 2, "5") },
            { KeyCode.Alpha8, (2, 0, "8") },
            { KeyCode.Alpha9, (2, 1, "9") },
            { KeyCode.A, (2, 2, "a") },
            { KeyCode.B, (2, 3, "b") },
            { KeyCode.E, (3, 0, "e") },
            { KeyCode.D, (3, 1, "d") },
            { KeyCode.C, (3, 2, "c") },
            { KeyCode.F, (4, 0, "f") },

            { KeyCode.Alpha0, (4, 1, "0") },
            { KeyCode.LeftArrow, (4, 2, "@choice.left") },
            { KeyCode.Home, (4, 3, "@choice.undo") },

            { KeyCode.Minus, (5, 0, "-") },
            { KeyCode.DownArrow, (5, 1, "@choice.down") },
            { KeyCode.UpArrow, (5, 2, "@choice.up") },
            { KeyCode.Delete, (6, 0, "Del") },

            { KeyCode.Escape, (6, 1, "Esc") },
            { KeyCode.RightArrow, (6, 2, "@choice.right") },
            { KeyCode.End, (6, 3, "@choice.redo") },
            { KeyCode.Return, (7, 1, "OK") }
        };
        /// <summary>
        /// Counts for HEXCREATOR_BASE16, equal to the base-16 player pair: 8 and 7.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR_BASE16 = 8;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR_BASE16 = 7;
        /// <summary>
        /// Base-16 creator keypad. Rows 0–3 match the base-16 player keypad. From row 4 on, Minus
        /// and S share row 4 with F and 0, column 0 of rows 5, 6 and 7 holds Esc, Del and OK, and T
        /// ends row 6 at column 3.
        /// </summary>
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR_BASE16 = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (0, 3, "4") },
            { KeyCode.Alpha7, (1, 0, "7") },
            { KeyCode.Alpha6, (1, 1, "6") },
            { KeyCode.Alpha5, (1, 2, "5") },
            { KeyCode.Alpha8, (2, 0, "8") },
            { KeyCode.Alpha9, (2, 1, "9") },
            { KeyCode.A, (2, 2, "a") },
            { KeyCode.B, (2, 3, "b") },
            { KeyCode.E, (3, 0, "e") },
            { KeyCode.D, (3, 1, "d") },
            { KeyCode.C, (3, 2, "c") },
            { KeyCode.F, (4, 0, "f") },

            { KeyCode.Alpha0, (4, 1, "0") },
            { KeyCode.Minus, (4, 2, "-") },
            { KeyCode.S, (4, 3, "@choice.source") },

            { KeyCode.Escape, (5, 0, "Esc") },
            { KeyCode.LeftArrow, (5, 1, "@choice.left") },
            { KeyCode.Home, (5, 2, "@choice.undo") },

            { KeyCode.Delete, (6, 0, "Del") },
            { KeyCode.DownArrow, (6, 1, "@choice.down") },
            { KeyCode.UpArrow, (6, 2, "@choice.up") },
            { KeyCode.T, (6, 3, "@choice.target") },

            { KeyCode.Return, (7, 0, "OK") },
            { KeyCode.RightArrow, (7, 1, "@choice.right") },
            { KeyCode.End, (7, 2, "@choice.redo") }
        };

        /// <summary>
        /// Creator rectangle used by the four *CREATOR fields. The background starts at 0 rather
        /// than 3 percent and ends at 28 like the player one. The field is inset to 0.1..27.9
        /// vertically and 0.2..99.8 horizontally.
        /// </summary>
        private static readonly float CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR = 0;
        private static readonly float CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR = 100;
        private static readonly float CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR = 0;
        private static readonly float CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR = 28;
        private static readonly float CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR = 0.2f;
        private static readonly float CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR = 99.8f;
        private static readonly float CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR = 0.1f;
        private static readonly float CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR = 27.9f;
        /// <summary>
        /// Background color for all four creator choice fields.
        /// </summary>
        private static readonly Color CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR = new Color(1, 0.75f, 1, 1);

        /// <summary>
        /// Counts for TETPLAYER: 6 columns and a half-row count of 4, applied together with the
        /// player rectangle.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_TETPLAYER = 6;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER = 4;
        /// <summary>
        /// TETPLAYER keypad on rows 0–5 and columns 0–3. 1–4 ascend in row 0, 8 down to 5 run
        /// across row 1, and 9, 0, Minus and Del fill row 2. Rows 3 and 4 leave column 0 empty for
        /// the arrow, undo and redo keys. Row 5 holds only OK at column 0 and Esc at column 3.
        /// </summary>
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (0, 3, "4") },

            { KeyCode.Alpha8, (1, 0, "8") },
            { KeyCode.Alpha7, (1, 1, "7") },
            { KeyCode.Alpha6, (1, 2, "6") },
            { KeyCode.Alpha5, (1, 3, "5") },

            { KeyCode.Alpha9, (2, 0, "9") },
            { KeyCode.Alpha0, (2, 1, "0") },
            { KeyCode.Minus, (2, 2, "-") },
            { KeyCode.Delete, (2, 3,"Del") },

            { KeyCode.UpArrow, (3, 1, "@choice.up") },
            { KeyCode.LeftArrow, (3, 2, "@choice.left") },
            { KeyCode.Home, (3, 3, "@choice.undo") },

            { KeyCode.DownArrow, (4, 1, "@choice.down") },
            { KeyCode.RightArrow, (4, 2, "@choice.right") },
            { KeyCode.End, (4, 3, "@choice.redo") },

            { KeyCode.Return, (5, 0, "OK") },
            { KeyCode.Escape, (5, 3, "Esc") }
        };

        /// <summary>
        /// Counts for TETCREATOR, the same as TETPLAYER but paired with the creator rectangle.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_TETCREATOR = 6;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR = 4;
        /// <summary>
        /// TETCREATOR matches TETPLAYER key for key, except that T and S fill columns 1 and 2 of
        /// row 5 between OK and Esc.
        /// </summary>
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (0, 3, "4") },

            { KeyCode.Alpha8, (1, 0, "8") },
            { KeyCode.Alpha7, (1, 1, "7") },
            { KeyCode.Alpha6, (1, 2, "6") },
            { KeyCode.Alpha5, (1, 3, "5") },

            { KeyCode.Alpha9, (2, 0, "9") },
            { KeyCode.Alpha0, (2, 1, "0") },
            { KeyCode.Minus, (2, 2, "-") },
            { KeyCode.Delete, (2, 3,"Del") },

            { KeyCode.UpArrow, (3, 1, "@choice.up") },
            { KeyCode.LeftArrow, (3, 2, "@choice.left") },
            { KeyCode.Home, (3, 3, "@choice.undo") },

            { KeyCode.DownArrow, (4, 1, "@choice.down") },
            { KeyCode.RightArrow, (4, 2, "@choice.right") },
            { KeyCode.End, (4, 3, "@choice.redo") },

            { KeyCode.Return, (5, 0, "OK") },
            { KeyCode.T, (5, 1, "@choice.target") },
            { KeyCode.S, (5, 2, "@choice.source") },
            { KeyCode.Escape, (5, 3, "Esc") }
        };

        /// <summary>
        /// Counts for TETPLAYER_BASE16: 7 columns and a half-row count of 4.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_TETPLAYER_BASE16 = 7;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER_BASE16 = 4;
        /// <summary>
        /// Base-16 Tet player keypad over rows 0–6 and columns 0–3. Rows 0–1 are as in TETPLAYER.
        /// Row 2 holds 9 and a–c, and row 3 holds 0 followed by f, e, d. The command keys move down
        /// one row, with Minus and Del now in column 0 of rows 4 and 5. Row 6 keeps OK and Esc at
        /// its two ends.
        /// </summary>
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER_BASE16 = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (0, 3, "4") },

            { KeyCode.Alpha8, (1, 0, "8") },
            { KeyCode.Alpha7, (1, 1, "7") },
            { KeyCode.Alpha6, (1, 2, "6") },
            { KeyCode.Alpha5, (1, 3, "5") },

            { KeyCode.Alpha9, (2, 0, "9") },
            { KeyCode.A, (2, 1, "a") },
            { KeyCode.B, (2, 2, "b") },
            { KeyCode.C, (2, 3, "c") },

            { KeyCode.Alpha0, (3, 0, "0") },
            { KeyCode.F, (3, 1, "f") },
            { KeyCode.E, (3, 2, "e") },
            { KeyCode.D, (3, 3, "d") },

            { KeyCode.Minus, (4, 0, "-") },
            { KeyCode.UpArrow, (4, 1, "@choice.up") },
            { KeyCode.LeftArrow, (4, 2, "@choice.left") },
            { KeyCode.Home, (4, 3, "@choice.undo") },

            { KeyCode.Delete, (5, 0, "Del") },
            { KeyCode.DownArrow, (5, 1, "@choice.down") },
            { KeyCode.RightArrow, (5, 2, "@choice.right") },
            { KeyCode.End, (5, 3, "@choice.redo") },

            { KeyCode.Return, (6, 0, "OK") },
            { KeyCode.Escape, (6, 3, "Esc") }
        };
        /// <summary>
        /// Counts for TETCREATOR_BASE16, identical to the base-16 Tet player pair.
        /// </summary>
        private static readonly int CHOICE_FIELD_COLUMN_COUNT_TETCREATOR_BASE16 = 7;
        private static readonly int CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR_BASE16 = 4;
        /// <summary>
        /// The base-16 Tet player keypad with T and S added in row 6, columns 1 and 2.
        /// </summary>
        private static readonly Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR_BASE16 = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)> {
            { KeyCode.Alpha1, (0, 0, "1") },
            { KeyCode.Alpha2, (0, 1, "2") },
            { KeyCode.Alpha3, (0, 2, "3") },
            { KeyCode.Alpha4, (0, 3, "4") },

            { KeyCode.Alpha8, (1, 0, "8") },
            { KeyCode.Alpha7, (1, 1, "7") },
            { KeyCode.Alpha6, (1, 2, "6") },
            { KeyCode.Alpha5, (1, 3, "5") },

            { KeyCode.Alpha9, (2, 0, "9") },
            { KeyCode.A, (2, 1, "a") },
            { KeyCode.B, (2, 2, "b") },
            { KeyCode.C, (2, 3, "c") },

            { KeyCode.Alpha0, (3, 0, "0") },
            { KeyCode.F, (3, 1, "f") },
            { KeyCode.E, (3, 2, "e") },
            { KeyCode.D, (3, 3, "d") },

            { KeyCode.Minus, (4, 0, "-") },
            { KeyCode.UpArrow, (4, 1, "@choice.up") },
            { KeyCode.LeftArrow, (4, 2, "@choice.left") },
            { KeyCode.Home, (4, 3, "@choice.undo") },

            { KeyCode.Delete, (5, 0, "Del") },
            { KeyCode.DownArrow, (5, 1, "@choice.down") },
            { KeyCode.RightArrow, (5, 2, "@choice.right") },
            { KeyCode.End, (5, 3, "@choice.redo") },

            { KeyCode.Return, (6, 0, "OK") },
            { KeyCode.T, (6, 1, "@choice.target") },
            { KeyCode.S, (6, 2, "@choice.source") },
            { KeyCode.Escape, (6, 3, "Esc") }
        };

        /// <summary>
        /// Default source range 0..7 and target range 0..100. The Licensed* readers also fall back
        /// to these values whenever the ValueLimits feature is off.
        /// </summary>
        private static readonly int MIN_SOURCE_VALUE = 0;
        private static readonly int MAX_SOURCE_VALUE = 7;
        private static readonly int DEFAULT_MIN_TARGET_VALUE = 0;
        private static readonly int DEFAULT_MAX_TARGET_VALUE = 100;
        /// <summary>
        /// Level bounds. New instances start at MinGameLevel, and ApplyLevelDefaults clamps
        /// CurrentGameLevel into 1..10.
        /// </summary>
        public const int MinGameLevel = 1;
        public const int MaxGameLevel = 10;
        private static readonly int DEFAULT_GAME_LEVEL = GameSettings.MinGameLevel;
        /// <summary>
        /// Languages accepted by NormalizeLanguageCode. Matching is ordinal and case-sensitive, so
        /// "DE" is not accepted and falls back to InvalidLanguageFallbackCode.
        /// </summary>
        public static readonly string[] SupportedLanguageCodes = { "en", "de", "it", "ru", "fr", "es" };
        /// <summary>
        /// The constructor's starting language. It is kept apart from the fallback below, which
        /// NormalizeLanguageCode returns for invalid input; both are "en".
        /// </summary>
        private static readonly string DEFAULT_LANGUAGE_CODE = "en";
        public static readonly string InvalidLanguageFallbackCode = "en";
        /// <summary>
        /// Defaults for MinimalYXRatioPercent and VirtualScreenMarginBrightnessPercent, set by the
        /// constructor and restored by ApplyGeometryDefaults.
        /// </summary>
        private static readonly float MINIMAL_Y_X_RATIO_PERCENT = 100;
        private static readonly float VIRTUAL_SCREEN_MARGIN_BRIGHTNESS_PERCENT = 35f;
        /// <summary>
        /// Styles accepted by NormalizeUiStyleCode, with the same exact, case-sensitive matching as
        /// the language list.
        /// </summary>
        public static readonly string[] SupportedUiStyleCodes = { "classic", "dark", "dynamic" };
        private static readonly string DEFAULT_UI_STYLE_CODE = "classic";
        public static readonly string InvalidUiStyleFallbackCode = "classic";

        /// <summary>
        /// Cell state to text attributes. Unity does not serialize this field.
        /// RebuildHexaTypesColorsFromEntries sets it to the defaults with _hexaColorEntries laid
        /// over them, and OnBeforeSerialize writes it back into that list. A fresh instance points
        /// at the static default table until the first rebuild.
        /// </summary>
        [NonSerialized] public Dictionary<HexaState, HexaTextAttr> HexaTypesColors;
        // Serializable mirror of HexaTypesColors. Unity's JsonUtility doesn't support
        // Dictionary<,>, so the dictionary is synced to this list inside
        // ISerializationCallbackReceiver hooks for the JSON save/load paths.
        [SerializeField] private List<HexaColorEntry> _hexaColorEntries = new List<HexaColorEntry>();
        /// <summary>
        /// Default 0.1 seconds, restored by both ApplyPersistedSettingsDefaults and
        /// ApplyProgramDefaults.
        /// </summary>
        public float EndOfGameBlinkPeriodSeconds;
        /// <summary>
        /// In a fresh instance this is the shared static list. ApplyColorDefaults replaces it with
        /// a private copy.
        /// </summary>
        public List<Color> EndOfGameChangingColorList;
        /// <summary>
        /// Instance copies of the play-field rectangle percentages. Only ApplyGeometryDefaults and
        /// the constructor reset them.
        /// </summary>
        public float PlayFieldBackgroundFromXPercent;
        public float PlayFieldBackgroundToXPercent;
        public float PlayFieldBackgroundFromYPercent;
        public float PlayFieldBackgroundToYPercent;
        public float PlayFieldFromXPercent;
        public float PlayFieldToXPercent;
        public float PlayFieldFromYPercent;
        public float PlayFieldToYPercent;
        /// <summary>
        /// Restored by ApplyColorDefaults, not by the geometry reset.
        /// </summary>
        public Color PlayFieldBackgroundColor;
        public int PlayFieldColumnCount;
        /// <summary>
        /// Taken from GameLogicKindInfo.HalfRowCount for GameApp.Current at construction and on
        /// geometry reset, so it depends on which game is current at that moment.
        /// </summary>
        public int PlayFieldHalfRowCount;
        /// <summary>
        /// Choice fields by name. The built-ins are HEXPLAYER, HEXCREATOR, TETPLAYER and TETCREATOR
        /// plus a _BASE16 variant of each. Not serialized directly; OnBeforeSerialize and
        /// OnAfterDeserialize move it through _choiceFieldEntries.
        /// </summary>
        [NonSerialized] public Dictionary<string, ChoiceFieldStruct> ChoiceFields;
        // Serializable mirror of ChoiceFields; synced inside the
        // ISerializationCallbackReceiver hooks (Unity's JsonUtility can't serialize
        // Dictionary<,>).
        [SerializeField] private List<ChoiceFieldEntry> _choiceFieldEntries = new List<ChoiceFieldEntry>();
        /// <summary>
        /// Default 1.1, restored by both the persisted-settings and the program reset.
        /// </summary>
        public float FocusScaleFactor;
        /// <summary>
        /// Starts at CHANGING_INPUT_AUTO_CONFIRM_MILLISECONDS (3150). ApplyProgramDefaults restores
        /// it, ApplyPersistedSettingsDefaults does not.
        /// </summary>
        public int ChangingInputAutoConfirmMilliseconds;
        /// <summary>
        /// Stored source limits. FormerlySerializedAs makes Unity also fill these from data
        /// serialized under the names MinSeedValue and MaxSeedValue. Gameplay should read them
        /// through EffectiveMinSourceValue and EffectiveMaxSourceValue, which apply the license,
        /// sign-mode and representation limits.
        /// </summary>
        [FormerlySerializedAs("MinSeedValue")] public int MinSourceValue;
        [FormerlySerializedAs("MaxSeedValue")] public int MaxSourceValue;
        /// <summary>
        /// SetNumberSetCode keeps NumberSignMode and NumberSetCode consistent. When NumberSetCode
        /// is not a recognised code, ResolvedNumberSetCode falls back to a code derived from
        /// NumberSignMode.
        /// </summary>
        public NumberSignMode NumberSignMode;
        public string NumberSetCode;
        // Game-logic multi-selection. One bit per GameLogicKind.
        public int GameLogicMask;

        /// <summary>
        /// Static, so every instance shares it; ResetGeneratedLogicCycle sets it back to null.
        /// </summary>
        private static Assets.Scripts.App.GameLogicKind? generatedLogicCursor = null;
        /// <summary>
        /// The chosen number representation. SetNumberSetCode and
        /// CoerceNumberRepresentationForSignMode may overwrite it; its string form is read through
        /// NumberRepresentationCode or LicensedNumberRepresentationCode.
        /// </summary>
        public NumberRepresentationPreference NumberRepresentation;
        public bool HighlightDisabledCells;
        public BaselessCellTreatment BaselessCellTreatment;
        public ContradictingCellTreatment ContradictingCellTreatment;
        public TargetNumberDisplay TargetNumberDisplay;
        public TargetingMode TargetingMode;
        /// <summary>
        /// Stored target limits. EffectiveMinTargetValue and EffectiveMaxTargetValue apply the
        /// license, sign mode and representation to them.
        /// </summary>
        public int MinTargetValue;
        public int MaxTargetValue;
        /// <summary>
        /// Defaults for FocusScaleFactor and FocusLensColor.
        /// </summary>
        private static readonly float FOCUS_SCALE_FACTOR = 1.1f;
        private static readonly Color FOCUS_LENS_COLOR = new Color(1, 1, 1, 1);
        private static readonly float X_HEXAGON_SCALE_MULT = 1f;
        /// <summary>
        /// √0.75 ≈ 0.866 (that is √3/2), against 1 for X. Squares use 0.95 on both axes.
        /// GetCellScaleMults hands out the pair that matches the cell shape.
        /// </summary>
        private static readonly float Y_HEXAGON_SCALE_MULT = Mathf.Sqrt(0.75f);
        private static readonly float X_SQUARE_SCALE_MULT = 0.95f;
        private static readonly float Y_SQUARE_SCALE_MULT = 0.95f;
        public Color FocusLensColor;
        public float XHexagonScaleMult;
        public float YHexagonScaleMult;
        public float XSquareScaleMult;
        public float YSquareScaleMult;
        /// <summary>
        /// Starts at MAX_CELL_DIGIT_COUNT (6). That constant is declared at the end of the class,
        /// but static initializers all run before any instance constructor, so the order does not
        /// matter here.
        /// </summary>
        public int MaxCellDigitCount;
        /// <summary>
        /// ApplyLevelDefaults clamps the level into MinGameLevel..MaxGameLevel and raises a
        /// negative TotalScore to 0.
        /// </summary>
        public int CurrentGameLevel;
        public long TotalScore;
        /// <summary>
        /// Nothing in this class checks assignments to these two fields. NormalizeLanguageCode and
        /// NormalizeUiStyleCode map any unknown value to "en" or "classic".
        /// </summary>
        public string LanguageCode;
        public string UiStyleCode;
        public GameShareFormat ShareFormat;
        /// <summary>
        /// Both volumes start at 100 percent in the constructor.
        /// </summary>
        public int BackgroundMusicVolumePercent;
        public int SoundEffectsVolumePercent;
        /// <summary>
        /// Restored with the geometry group by ApplyGeometryDefaults.
        /// </summary>
        public float MinimalYXRatioPercent;
        public float VirtualScreenMarginBrightnessPercent;
        /// <summary>
        /// Feature check behind every Licensed* reader. It is a settable static delegate, so
        /// assigning another function changes the licensing decisions of all instances at once.
        /// </summary>
        public static Func<Feature, bool> FeatureEnabled = LicenseService.IsEnabled;

        /// <summary>
        /// Creates the shared instance on the first call and afterwards returns whatever instance
        /// is current. SetMeActive can replace it at any time.
        /// </summary>
        public static GameSettings Standard() {
            if (instance == null) {
                instance = new GameSettings();
            }
            return instance;
        }

        public void OnBeforeSerialize() {
            // Both lists are cleared first, so calling this repeatedly
            // (GetHexaColorEntriesForSerialization does) rebuilds them and never duplicates
            // entries. A null dictionary yields an empty list.
            _choiceFieldEntries.Clear();
            if (ChoiceFields != null) {
                foreach (KeyValuePair<string, ChoiceFieldStruct> pair in ChoiceFields) {
                    ChoiceFieldStruct settings = pair.Value;
                    // SyncBeforeSerialize runs on the local value taken from the dictionary, and
                    // that synced value is what goes into the entry.
                    settings.SyncBeforeSerialize();
                    _choiceFieldEntries.Add(new ChoiceFieldEntry(pair.Key, settings));
                }
            }
            // Every state in the dictionary is written out, not only the ones that differ from the
            // defaults, so a saved file fixes all colors it holds.
            _hexaColorEntries.Clear();
            if (HexaTypesColors != null) {
                foreach (KeyValuePair<HexaState, HexaTextAttr> pair in HexaTypesColors) {
                    _hexaColorEntries.Add(new HexaColorEntry(pair.Key, pair.Value));
                }
            }
        }

        public void OnAfterDeserialize() {
            // An empty or missing entry list leaves ChoiceFields as it is, for instance the
            // constructor's built-ins when Unity has just created the object. With entries
            // present, the dictionary is replaced as a whole, so built-ins absent from the save
            // stay absent until EnsureMissingChoiceFieldsFromDefaults adds them. A name that
            // appears twice keeps its later entry.
            if (_choiceFieldEntries != null && _choiceFieldEntries.Count > 0) {
                ChoiceFields = new Dictionary<string, ChoiceFieldStruct>();
                foreach (ChoiceFieldEntry entry in _choiceFieldEntries) {
                    ChoiceFieldStruct settings = entry.Settings;
                    settings.SyncAfterDeserialize();
                    ChoiceFields[entry.Name] = settings;
                }
            }
            // Fold in any token mappings that shipped after the save was written.
            MergeChoiceFieldTokensFromDefaults();
            // Runs last, so HexaTypesColors becomes a fresh copy of the defaults with each saved
            // entry laid over it. A state saved twice takes the later entry.
            RebuildHexaTypesColorsFromEntries();
        }

        public static void ResetGeneratedLogicCycle() {
            // Clears the static cursor for every instance, not just this one.
            generatedLogicCursor = null;
        }

        public int ResolvedGameLogicMask => Assets.Scripts.App.GameLogicKindInfo.BitOf(App.GameLogicKind.Tet);

        public bool RingIsOnlyEnabledLogic => false;

        public bool TrySetGameLogicMask(int mask) {
            return false;
        }

        public bool TrySetGameLogicEnabled(Assets.Scripts.App.GameLogicKind kind, bool enabled) {
            int current = App.GameLogicKindInfo.NormalizeMask(GameLogicMask);
            int bit = App.GameLogicKindInfo.BitOf(kind);
            // Bit arithmetic on the normalized mask. For example, with current 0b01 and bit 0b10,
            // enabling gives 0b11, and disabling gives 0b01 & ~0b10 = 0b01. The result is passed
            // to TrySetGameLogicMask, whose return value is returned unchanged.
            int next = enabled ? current | bit : current & ~bit;
            return TrySetGameLogicMask(next);
        }

        public Assets.Scripts.App.GameLogicKind PickGeneratedLogic() {
            return App.GameLogicKind.Tet;
        }

        /// <summary>
        /// The number-set code the generator really draws from when `logic`'s game is
        /// generated, derived from the licensed number-set code.
        /// </summary>
        public string NumberSetCodeForLogic(Assets.Scripts.App.GameLogicKind logic) {
            // Starts from LicensedNumberSetCode, so an extended code that is not licensed has
            // already become "Z" before SanitizeCodeForLogic sees it.
            return NumberSet.SanitizeCodeForLogic(LicensedNumberSetCode, logic);
        }

        public void CoerceNumberSetIfRingOnly() {
            // When Ring is the only enabled logic, a number set whose parsed kind is Permutation
            // is switched to "Z" through SetNumberSetCode, which also updates the sign mode and
            // representation. Other sets and codes that fail to parse are left alone.
            if (RingIsOnlyEnabledLogic) {
                NumberSetSpec spec;
                if (NumberSet.TryParse(ResolvedNumberSetCode, out spec) &&
                        spec.Kind == NumberSetKind.Permutation) {
                    SetNumberSetCode("Z");
                }
            }
        }

        public (float xMult, float yMult) GetCellScaleMults(bool isSquare) {
            // Returns the instance fields, not the constants, so edited multipliers take effect.
            // Defaults are (1, ≈0.866) for hexagons and (0.95, 0.95) for squares.
            return !isSquare
                ? (XHexagonScaleMult, YHexagonScaleMult)
                : (XSquareScaleMult, YSquareScaleMult);
        }

        public static string NormalizeLanguageCode(string languageCode) {
            // Null, empty or whitespace-only input gives the fallback, and so does any code not in
            // the list. For example, "fr" returns "fr", while "FR" and "xx" both return "en". The
            // loop returns the list's own string for a match.
            if (string.IsNullOrWhiteSpace(languageCode)) {
                return InvalidLanguageFallbackCode;
            }
            foreach (string code in SupportedLanguageCodes) {
                if (code == languageCode) {
                    return code;
                }
            }
            return InvalidLanguageFallbackCode;
        }

        public static string NormalizeUiStyleCode(string styleCode) {
            // Same rule as for languages: "dark" returns "dark", while "Dark", "" or null return
            // "classic".
            if (string.IsNullOrWhiteSpace(styleCode)) {
                return InvalidUiStyleFallbackCode;
            }
            foreach (string code in SupportedUiStyleCodes) {
                if (code == styleCode) {
                    return code;
                }
            }
            return InvalidUiStyleFallbackCode;
        }

        public void EnsureChoiceFieldsSynced() {
            // Public contract: ChoiceFields is dictionary-backed; merge entries into the
            // dictionary (preserving token edits), then add any missing built-ins.
            OnAfterDeserialize();
            // Must run after OnAfterDeserialize, because that call may replace ChoiceFields with
            // only the saved fields, and this one then adds back every built-in the save lacks.
            // OnAfterDeserialize also replaces HexaTypesColors with a rebuilt copy, so afterwards
            // even a fresh instance no longer points at the static color table.
            EnsureMissingChoiceFieldsFromDefaults();
        }

        /// <summary>
        /// Adds each of the eight built-in choice fields that ChoiceFields lacks. Each gets a key
        /// table cloned from the static defaults, so later edits to the field cannot reach the
        /// shared tables. Fields already present are left entirely alone, including their
        /// rectangles, colors and counts.
        /// </summary>
        private void EnsureMissingChoiceFieldsFromDefaults() {
            void Ensure(string name, ChoiceFieldStruct template) {
                if (ChoiceFields.ContainsKey(name)) {
                    return;
                }
                ChoiceFields[name] = template;
            }

            // Created here because the local Ensure function assumes a non-null dictionary.
            if (ChoiceFields == null) {
                ChoiceFields = new Dictionary<string, ChoiceFieldStruct>();
            }
            Ensure("HEXPLAYER", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER
            });
            Ensure("HEXCREATOR", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR
            });
            // The _BASE16 and TET templates reuse the HEXPLAYER or HEXCREATOR rectangle and color.
            // They differ from those only in key table and grid counts.
            Ensure("HEXPLAYER_BASE16", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER_BASE16),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER_BASE16,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER_BASE16
            });
            Ensure("HEXCREATOR_BASE16", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR_BASE16),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR_BASE16,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR_BASE16
            });
            Ensure("TETPLAYER", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETPLAYER,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER
            });
            Ensure("TETCREATOR", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETCREATOR,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR
            });
            Ensure("TETPLAYER_BASE16", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER_BASE16),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETPLAYER_BASE16,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER_BASE16
            });
            Ensure("TETCREATOR_BASE16", new ChoiceFieldStruct {
                KeysAndTexts = CloneChoiceFieldKeysAndTexts(CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR_BASE16),
                BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETCREATOR_BASE16,
                HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR_BASE16
            });
        }

        // User-facing glyph aliases (key display text, keypad button text and choice-route
        // tokens) are normalized to one canonical token in the config layer itself, so every
        // consumer above it (key dispatch, route codecs, logging, UI band localization) sees a
        // single representation. The canonical tokens match
        // the classic "@choice.*" strings shipped in the defaults above.
        public static string NormalizeChoiceFieldToken(string text) {
            // Null and empty strings come back unchanged. Matching is exact and case-sensitive, so
            // "seed" or "LEFT" pass through untouched. For example, "Seed", "Source",
            // "@choice.seed" and "choice.seed" all become "@choice.source", while "Del" is not an
            // alias and returns as "Del".
            if (string.IsNullOrEmpty(text)) {
                return text;
            }
            switch (text) {
                case "Seed":
                case "Source":
                case "@choice.seed":
                case "choice.seed": return "@choice.source";
                case "Target":
                case "@choice.target": return "@choice.target";
                case "Reset":
                case "@choice.reset": return "@choice.reset";
                case "Left":
                case "@choice.left": return "@choice.left";
                case "Right":
                case "@choice.right": return "@choice.right";
                case "Up":
                case "@choice.up": return "@choice.up";
                case "Down":
                case "@choice.down": return "@choice.down";
                case "Undo":
                case "@choice.undo": return "@choice.undo";
                case "Redo":
                case "@choice.redo": return "@choice.redo";
                default: return text;
            }
        }

        /// <summary>
        /// Runs the per-field merge for the eight built-in names only. Choice fields under any
        /// other name are left unchanged, and names missing from ChoiceFields are skipped.
        /// </summary>
        internal void MergeChoiceFieldTokensFromDefaults() {
            MergeChoiceFieldTokensFromDefaults("HEXPLAYER", CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER);
            MergeChoiceFieldTokensFromDefaults("HEXCREATOR", CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR);
            MergeChoiceFieldTokensFromDefaults("HEXPLAYER_BASE16", CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER_BASE16);
            MergeChoiceFieldTokensFromDefaults("HEXCREATOR_BASE16", CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR_BASE16);
            MergeChoiceFieldTokensFromDefaults("TETPLAYER", CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER);
            MergeChoiceFieldTokensFromDefaults("TETCREATOR", CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR);
            MergeChoiceFieldTokensFromDefaults("TETPLAYER_BASE16", CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER_BASE16);
            MergeChoiceFieldTokensFromDefaults("TETCREATOR_BASE16", CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR_BASE16);
        }

        /// <summary>
        /// Click limits of 40 pixels and 0.7 seconds. The seconds value is also offered in whole
        /// milliseconds as ClickDefinitionDefaultMaxMilliseconds, which is 700.
        /// </summary>
        public static readonly int CLICK_DEFINITION_MAX_PIXELS_DIFF_FOR_CLICK = 40;
        public static readonly double CLICK_DEFINITION_MAX_SECONDS_DIFF_FOR_CLICK = 0.7d;
        // Whole-millisecond serialization view (JSON saves, the click-timeout /
        // confirm-timeout PlayerPrefs): the seconds doubles are the canonical
        // values, so they are stored losslessly as their rounded millisecond
        // equivalent and can no longer drift by float rounding on save/reload.
        public static int ClickDefinitionDefaultMaxMilliseconds => SecondsDiffToMilliseconds(CLICK_DEFINITION_MAX_SECONDS_DIFF_FOR_CLICK);
        /// <summary>
        /// Math.Round with its default midpoint rule rounds an exact half to the even neighbour.
        /// For example, 0.7 s → 700.0 → 700 ms. Seconds beyond about 2,147,483 do not fit the int
        /// result.
        /// </summary>
        public static int SecondsDiffToMilliseconds(double seconds) => (int)Math.Round(seconds * 1000d);
        /// <summary>
        /// Inverse of the above, done in double so there is no integer truncation: 700 → 0.7 and 1
        /// → 0.001.
        /// </summary>
        public static double MillisecondsToSecondsDiff(int milliseconds) => milliseconds / 1000d;
        public static readonly int CHANGING_INPUT_AUTO_CONFIRM_MILLISECONDS = 3150; // 2800 + 7x50

        public static bool IsBasicNumberSetCode(string code) {
            // Null or empty counts as basic, along with exactly "Z", "N" and "N+0"; any other
            // spelling is treated as extended.
            return string.IsNullOrEmpty(code) || code == "Z" || code == "N" || code == "N+0";
        }

        /// <summary>
        /// The number-set code to USE given stored code: without the
        /// NumberSetsExtended Feature an extended code reads as the default Z. A saved
        /// extended code is never rewritten (renewal restores it). Static so tooling
        /// (the designer's simulated breakdown) shares the play-time clamp decision.
        /// </summary>
        public static string LicensedNumberSetCodeOf(string code, bool extendedEnabled) {
            // Without the feature, any code outside the basic set reads as "Z", while basic codes
            // and null pass through. For example, ("N", false) → "N" and ("N", true) → "N". With
            // the feature, every code is returned as given.
            if (!extendedEnabled && !IsBasicNumberSetCode(code)) {
                return "Z";
            }
            return code;
        }

        public string LicensedNumberSetCode {
            // ResolvedNumberSetCode is resolved first, so an unknown stored code is already
            // replaced by the sign-mode default before the license check runs.
            get { return LicensedNumberSetCodeOf(ResolvedNumberSetCode, FeatureEnabled(Feature.NumberSetsExtended)); }
        }

        public string LicensedNumberRepresentationCode {
            get {
                // Without NumberSetsExtended every caller sees "10", the Decimal code, whatever
                // NumberRepresentation holds. The field itself keeps its value.
                return !FeatureEnabled(Feature.NumberSetsExtended)
                    ? NumberRepresentationCodeOf(NumberRepresentationPreference.Decimal)
                    : NumberRepresentationCode;
            }
        }
        // Feature-gated readers (license by feature): a disabled Feature
        // yields its built-in default for every consumer, while the stored setting is
        // never rewritten — renewal restores it.
        public GameShareFormat LicensedShareFormat {
            get { return FeatureEnabled(Feature.ShareLinkFormat) ? ShareFormat : GameShareFormat.Classic; }
        }
        public TargetingMode LicensedTargetingMode {
            get { return FeatureEnabled(Feature.TargetingModes) ? TargetingMode : TargetingMode.ValueAndPosition; }
        }
        /// <summary>
        /// All four limits switch on ValueLimits. When it is off, sources read 0..7 and targets
        /// 0..100 regardless of the stored fields.
        /// </summary>
        private int LicensedMinSourceValue {
            get { return FeatureEnabled(Feature.ValueLimits) ? MinSourceValue : MIN_SOURCE_VALUE; }
        }
        private int LicensedMaxSourceValue {
            get { return FeatureEnabled(Feature.ValueLimits) ? MaxSourceValue : MAX_SOURCE_VALUE; }
        }
        private int LicensedMinTargetValue {
            get { return FeatureEnabled(Feature.ValueLimits) ? MinTargetValue : DEFAULT_MIN_TARGET_VALUE; }
        }
        private int LicensedMaxTargetValue {
            get { return FeatureEnabled(Feature.ValueLimits) ? MaxTargetValue : DEFAULT_MAX_TARGET_VALUE; }
        }

        public int EffectiveMinSourceValue() {
            int value;
            // The sign mode can only raise the stored minimum. For example, PositiveOnly with a
            // stored minimum of 0 gives 1, NonNegative with -5 gives 0, and any other mode keeps
            // the stored value.
            switch (EffectiveNumberSignMode) {
                case NumberSignMode.NonNegative:
                    value = Math.Max(0, LicensedMinSourceValue);
                    break;
                case NumberSignMode.PositiveOnly:
                    value = Math.Max(1, LicensedMinSourceValue);
                    break;
                default:
                    value = LicensedMinSourceValue;
                    break;
            }
            // The active representation, when present, can likewise only raise the bound. With a
            // MinValue of 3, the PositiveOnly result of 1 becomes 3.
            Assets.Scripts.Scenes.ArCon.NumberRepresentation.Spec representation = Assets.Scripts.Scenes.ArCon.NumberRepresentation.Active;
            if (representation != null) {
                value = Math.Max(value, representation.MinValue);
            }
            return value;
        }

        public int EffectiveMaxSourceValue() {
            // The maximum is first floored at 1, so a stored 0 reads as 1. It is then capped by
            // the active representation's MaxValue.
            int value = Math.Max(LicensedMaxSourceValue, 1);
            Assets.Scripts.Scenes.ArCon.NumberRepresentation.Spec representation = Assets.Scripts.Scenes.ArCon.NumberRepresentation.Active;
            if (representation != null) {
                value = Math.Min(value, representation.MaxValue);
            }
            // The final floor at the effective minimum keeps max ≥ min. For example, with limits
            // 0..7 under NonNegative and a representation with MinValue 5 and MaxValue 3, the
            // minimum becomes 5. The maximum goes 7 → 3 → 5, so both bounds read 5.
            return Math.Max(value, EffectiveMinSourceValue());
        }

        public int EffectiveMinTargetValue() {
            int value;
            // Same sign-mode rule as for sources, applied to the licensed target minimum.
            switch (EffectiveNumberSignMode) {
                case NumberSignMode.NonNegative:
                    value = Math.Max(0, LicensedMinTargetValue);
                    break;
                case NumberSignMode.PositiveOnly:
                    value = Math.Max(1, LicensedMinTargetValue);
                    break;
                default:
                    value = LicensedMinTargetValue;
                    break;
            }
            Assets.Scripts.Scenes.ArCon.NumberRepresentation.Spec representation = Assets.Scripts.Scenes.ArCon.NumberRepresentation.Active;
            if (representation != null) {
                value = Math.Max(value, representation.MinValue);
            }
            return value;
        }

        public int EffectiveMaxTargetValue() {
            // Unlike the source maximum, this is not floored at 1. For example, a stored target
            // maximum of 0 under PositiveOnly (minimum 0 → 1) still returns 1, because of the
            // final Math.Max.
            int value = LicensedMaxTargetValue;
            Assets.Scripts.Scenes.ArCon.NumberRepresentation.Spec representation = Assets.Scripts.Scenes.ArCon.NumberRepresentation.Active;
            if (representation != null) {
                value = Math.Min(value, representation.MaxValue);
            }
            return Math.Max(value, EffectiveMinTargetValue());
        }

        public string ResolvedNumberSetCode {
            get {
                string canonical;
                // A recognised code is returned in its canonical spelling. An empty or unknown
                // code falls back to the code that matches NumberSignMode, so the getter always
                // returns what AllowedNumbers produces.
                if (AllowedNumbers.TryGet(NumberSetCode, out canonical)) {
                    return canonical;
                }
                return AllowedNumbers.FromNumberSignMode(NumberSignMode);
            }
        }

        public bool SetNumberSetCode(string code) {
            string canonical;
            // An unrecognised code is rejected with false and nothing changes.
            if (!AllowedNumbers.TryGet(code, out canonical)) {
                return false;
            }
            NumberSetCode = canonical;
            // The sign mode is always derived from the new code, which keeps the two fields
            // consistent.
            NumberSignMode = AllowedNumbers.ToNumberSignMode(canonical);
            NumberSetSpec spec;
            // A finite set forces Decimal. Any other set keeps the representation unless the new
            // sign mode requires a standard radix, which CoerceNumberRepresentationForSignMode
            // decides.
            if (NumberSet.TryParse(canonical, out spec) && spec.IsFinite) {
                NumberRepresentation = NumberRepresentationPreference.Decimal;
            } else {
                CoerceNumberRepresentationForSignMode();
            }
            return true;
        }

        public NumberSignMode EffectiveNumberSignMode {
            get {
                // An active AllowedNumbers session takes precedence over the stored settings.
                // Otherwise the mode follows ResolvedNumberSetCode rather than the NumberSignMode
                // field.
                return AllowedNumbers.HasSession
                    ? AllowedNumbers.ToNumberSignMode(AllowedNumbers.ActiveCode)
                    : AllowedNumbers.ToNumberSignMode(ResolvedNumberSetCode);
            }
        }

        public bool AllowsNegativeInput() {
            // Checks run in order: an active session answers from its number set, then a stored
            // finite set disallows minus, and only then does the stored NumberSignMode decide,
            // true just for AllIntegers.
            if (AllowedNumbers.HasSession) {
                return NumberSet.Active.AllowsMinus;
            }
            NumberSetSpec spec;
            if (NumberSet.TryParse(ResolvedNumberSetCode, out spec) && spec.IsFinite) {
                return false;
            }
            return NumberSignMode == NumberSignMode.AllIntegers;
        }

        public string NumberRepresentationCode {
            get { return NumberRepresentationCodeOf(NumberRepresentation); }
        }

        public static string NumberRepresentationCodeOf(NumberRepresentationPreference pref) {
            // Anything not listed, Decimal included, maps to "10". Together with
            // NumberRepresentationPreferenceOf this round-trips every value in
            // AllNumberRepresentationPreferences.
            switch (pref) {
                case NumberRepresentationPreference.Base2: return "2";
                case NumberRepresentationPreference.Base2C6: return "2C6";
                case NumberRepresentationPreference.Base4: return "4";
                case NumberRepresentationPreference.Base4C4: return "4C4";
                case NumberRepresentationPreference.Base8: return "8";
                case NumberRepresentationPreference.Base8C4: return "8C4";
                case NumberRepresentationPreference.Base8C3S: return "8C3S";
                case NumberRepresentationPreference.Base8C2: return "8C2";
                case NumberRepresentationPreference.Base16: return "16";
                case NumberRepresentationPreference.Base16C4: return "16C4";
                case NumberRepresentationPreference.Base16C2: return "16C2";
                default: return "10";
            }
        }

        public static NumberRepresentationPreference NumberRepresentationPreferenceOf(string code) {
            // The input is normalized by NumberRepresentation.NormalizeCode before matching, and
            // any code left unmatched, including "10", yields Decimal.
            switch (Assets.Scripts.Scenes.ArCon.NumberRepresentation.NormalizeCode(code)) {
                case "2": return NumberRepresentationPreference.Base2;
                case "2C6": return NumberRepresentationPreference.Base2C6;
                case "4": return NumberRepresentationPreference.Base4;
                case "4C4": return NumberRepresentationPreference.Base4C4;
                case "8": return NumberRepresentationPreference.Base8;
                case "8C4": return NumberRepresentationPreference.Base8C4;
                case "8C3S": return NumberRepresentationPreference.Base8C3S;
                case "8C2": return NumberRepresentationPreference.Base8C2;
                case "16": return NumberRepresentationPreference.Base16;
                case "16C4": return NumberRepresentationPreference.Base16C4;
                case "16C2": return NumberRepresentationPreference.Base16C2;
                default: return NumberRepresentationPreference.Decimal;
            }
        }

        /// <summary>
        /// Twelve choices, Decimal first, offered only when the sign mode is AllIntegers. The
        /// suffixed variants appear only in this list.
        /// </summary>
        public static readonly NumberRepresentationPreference[] AllNumberRepresentationPreferences = new[] {
            NumberRepresentationPreference.Decimal,
            NumberRepresentationPreference.Base2,
            NumberRepresentationPreference.Base2C6,
            NumberRepresentationPreference.Base4,
            NumberRepresentationPreference.Base4C4,
            NumberRepresentationPreference.Base8,
            NumberRepresentationPreference.Base8C4,
            NumberRepresentationPreference.Base8C3S,
            NumberRepresentationPreference.Base8C2,
            NumberRepresentationPreference.Base16,
            NumberRepresentationPreference.Base16C4,
            NumberRepresentationPreference.Base16C2
        };

        /// <summary>
        /// Five plain radixes offered for every sign mode other than AllIntegers.
        /// </summary>
        public static readonly NumberRepresentationPreference[] StandardNumberRepresentationPreferences = new[] {
            NumberRepresentationPreference.Decimal,
            NumberRepresentationPreference.Base2,
            NumberRepresentationPreference.Base4,
            NumberRepresentationPreference.Base8,
            NumberRepresentationPreference.Base16
        };

        public static IReadOnlyList<NumberRepresentationPreference> PreferencesForSignMode(NumberSignMode mode) {
            // Returns the shared static arrays, not copies.
            return mode == NumberSignMode.AllIntegers
                ? AllNumberRepresentationPreferences
                : StandardNumberRepresentationPreferences;
        }

        public bool CoerceNumberRepresentationForSignMode() {
            // AllIntegers accepts every representation, so nothing is changed there.
            if (NumberSignMode == NumberSignMode.AllIntegers) {
                return false;
            }
            // Maps the current preference to its code, reduces that code to a standard radix, and
            // maps it back. The return value is true only when the preference actually changes.
            var coerced = NumberRepresentationPreferenceOf(
                Assets.Scripts.Scenes.ArCon.NumberRepresentation.ToStandardRadixCode(NumberRepresentationCodeOf(NumberRepresentation)));
            if (coerced == NumberRepresentation) {
                return false;
            }
            NumberRepresentation = coerced;
            return true;
        }

        public bool IsAllowedCellValue(int value) {
            // With an active session on a finite number set, membership in that set is the only
            // test, and sign and representation limits are not applied.
            NumberSetSpec spec = AllowedNumbers.HasSession ? NumberSet.Active : null;
            if (spec != null && spec.IsFinite) {
                return spec.IsElement(value);
            }
            NumberSignMode mode = EffectiveNumberSignMode;
            // Outside AllIntegers, negatives are rejected; PositiveOnly also rejects 0. For
            // example, -1 fails under NonNegative, and 0 fails under PositiveOnly.
            if (mode != NumberSignMode.AllIntegers && value < 0) {
                return false;
            }
            if (mode == NumberSignMode.PositiveOnly && value <= 0) {
                return false;
            }
            Assets.Scripts.Scenes.ArCon.NumberRepresentation.Spec representation = Assets.Scripts.Scenes.ArCon.NumberRepresentation.Active;
            // Finally, the value must lie in the active representation's range, when one is
            // active.
            if (representation != null && !representation.IsInRange(value)) {
                return false;
            }
            return true;
        }

        public bool IsAllowedGeneratedCellValue(int value, bool isTarget) {
            // Builds on IsAllowedCellValue, so every rule there applies first.
            if (!IsAllowedCellValue(value)) {
                return false;
            }
            NumberSetSpec spec = AllowedNumbers.HasSession ? NumberSet.Active : null;
            // Finite session sets skip the range checks, matching IsAllowedCellValue.
            if (spec != null && spec.IsFinite) {
                return true;
            }
            // Only targets are held to the effective target range here, while sources pass once
            // they are allowed values. For example, a target of 150 with the default maximum of
            // 100 fails.
            if (isTarget && value < EffectiveMinTargetValue()) {
                return false;
            }
            if (isTarget && value > EffectiveMaxTargetValue()) {
                return false;
            }
            return true;
        }

        // Resets the persisted player settings to their program defaults, so the
        // settings can be switched off and back on with a clean value.
        public void ApplyPersistedSettingsDefaults() {
            // A fresh instance synced through EnsureChoiceFieldsSynced supplies the default
            // values. The player fields are then copied one by one. Colors, geometry, the
            // auto-confirm delay, TotalScore and GameLogicMask are not touched.
            var defaults = new GameSettings();
            defaults.EnsureChoiceFieldsSynced();
            EndOfGameBlinkPeriodSeconds = defaults.EndOfGameBlinkPeriodSeconds;
            FocusScaleFactor = defaults.FocusScaleFactor;
            MinSourceValue = defaults.MinSourceValue;
            MaxSourceValue = defaults.MaxSourceValue;
            NumberSignMode = defaults.NumberSignMode;
            NumberSetCode = defaults.NumberSetCode;
            NumberRepresentation = defaults.NumberRepresentation;
            HighlightDisabledCells = defaults.HighlightDisabledCells;
            BaselessCellTreatment = defaults.BaselessCellTreatment;
            ContradictingCellTreatment = defaults.ContradictingCellTreatment;
            TargetNumberDisplay = defaults.TargetNumberDisplay;
            TargetingMode = defaults.TargetingMode;
            MinTargetValue = defaults.MinTargetValue;
            MaxTargetValue = defaults.MaxTargetValue;
            MaxCellDigitCount = defaults.MaxCellDigitCount;
            CurrentGameLevel = defaults.CurrentGameLevel;
            LanguageCode = defaults.LanguageCode;
            UiStyleCode = defaults.UiStyleCode;
            ShareFormat = defaults.ShareFormat;
            BackgroundMusicVolumePercent = defaults.BackgroundMusicVolumePercent;
            SoundEffectsVolumePercent = defaults.SoundEffectsVolumePercent;
            // Keep built-in tokens/labels in sync while preserving intentionally edited
            // physical key / keypad button mappings.
            foreach (KeyValuePair<string, ChoiceFieldStruct> pair in defaults.ChoiceFields) {
                if (!ChoiceFields.ContainsKey(pair.Key)) {
                    ChoiceFields[pair.Key] = pair.Value;
                }
            }
            // Refreshes display texts in every built-in field while keeping each key's row and
            // column.
            MergeChoiceFieldTokensFromDefaults();
        }

        /// <summary>
        /// Shallow copy of a key table. Each value is a tuple of two ints and an immutable string,
        /// so the clone can be edited without affecting the source. A null source yields an empty
        /// table.
        /// </summary>
        private static Dictionary<KeyCode, (int Row, int Column, string DisplayText)> CloneChoiceFieldKeysAndTexts(Dictionary<KeyCode, (int Row, int Column, string DisplayText)> source) {
            var clone = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)>();
            if (source == null) {
                return clone;
            }
            foreach (KeyValuePair<KeyCode, (int Row, int Column, string DisplayText)> pair in source) {
                clone[pair.Key] = pair.Value;
            }
            return clone;
        }

        // Resets the program-specific settings to their code defaults, while
        // keeping the player preferences (numbers, language, UI style).
        public void ApplyProgramDefaults() {
            // Existing choice fields get a clone of the default key table, which discards edited
            // key positions, but keep their rectangles and colors. Fields missing from
            // ChoiceFields are not added here. Player settings such as number limits, language and
            // style stay as they are.
            var defaults = new GameSettings();
            defaults.EnsureChoiceFieldsSynced();
            EndOfGameBlinkPeriodSeconds = defaults.EndOfGameBlinkPeriodSeconds;
            FocusScaleFactor = defaults.FocusScaleFactor;
            ChangingInputAutoConfirmMilliseconds = defaults.ChangingInputAutoConfirmMilliseconds;
            MaxCellDigitCount = defaults.MaxCellDigitCount;
            foreach (KeyValuePair<string, ChoiceFieldStruct> pair in defaults.ChoiceFields) {
                ChoiceFieldStruct current;
                if (ChoiceFields.TryGetValue(pair.Key, out current)) {
                    current.KeysAndTexts = CloneChoiceFieldKeysAndTexts(pair.Value.KeysAndTexts);
                    ChoiceFields[pair.Key] = current;
                }
            }
            MergeChoiceFieldTokensFromDefaults();
        }

        // Resets only the geometric/positional settings to their code defaults, while
        // keeping the numeric settings, colors and timing settings untouched.
        public void ApplyGeometryDefaults() {
            // Restores the play-field rectangle, the grid counts and both screen-ratio settings
            // from the constants. Colors, timings and key tables stay as they are.
            PlayFieldBackgroundFromXPercent = PLAY_FIELD_BACKGROUND_FROM_X_PERCENT;
            PlayFieldBackgroundToXPercent = PLAY_FIELD_BACKGROUND_TO_X_PERCENT;
            PlayFieldBackgroundFromYPercent = PLAY_FIELD_BACKGROUND_FROM_Y_PERCENT;
            PlayFieldBackgroundToYPercent = PLAY_FIELD_BACKGROUND_TO_Y_PERCENT;
            PlayFieldFromXPercent = PLAY_FIELD_FROM_X_PERCENT;
            PlayFieldToXPercent = PLAY_FIELD_TO_X_PERCENT;
            PlayFieldFromYPercent = PLAY_FIELD_FROM_Y_PERCENT;
            PlayFieldToYPercent = PLAY_FIELD_TO_Y_PERCENT;
            PlayFieldColumnCount = PLAY_FIELD_COLUMN_COUNT;
            // Per-kind half-row count.
            PlayFieldHalfRowCount = App.GameLogicKindInfo.HalfRowCount(App.GameApp.Current);
            // Each call writes only the rectangle and grid counts, and only for a field that
            // exists. Key tables and background colors are left alone.
            ApplyChoiceFieldGeometryDefaults("HEXPLAYER", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER, CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER);
            ApplyChoiceFieldGeometryDefaults("HEXCREATOR", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR, CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR);
            ApplyChoiceFieldGeometryDefaults("HEXPLAYER_BASE16", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER_BASE16, CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER_BASE16);
            ApplyChoiceFieldGeometryDefaults("HEXCREATOR_BASE16", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR_BASE16, CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR_BASE16);
            ApplyChoiceFieldGeometryDefaults("TETPLAYER", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_COLUMN_COUNT_TETPLAYER, CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER);
            ApplyChoiceFieldGeometryDefaults("TETCREATOR", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_COLUMN_COUNT_TETCREATOR, CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR);
            ApplyChoiceFieldGeometryDefaults("TETPLAYER_BASE16", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER, CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER, CHOICE_FIELD_COLUMN_COUNT_TETPLAYER_BASE16, CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER_BASE16);
            ApplyChoiceFieldGeometryDefaults("TETCREATOR_BASE16", CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR, CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR, CHOICE_FIELD_COLUMN_COUNT_TETCREATOR_BASE16, CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR_BASE16);
            MinimalYXRatioPercent = MINIMAL_Y_X_RATIO_PERCENT;
            VirtualScreenMarginBrightnessPercent = VIRTUAL_SCREEN_MARGIN_BRIGHTNESS_PERCENT;
        }

        // Resets only the level-dependent settings to their code defaults.
        public void ApplyLevelDefaults() {
            // Repairs rather than resets. MaxSourceValue below 1 goes back to 7, and
            // MaxTargetValue below 1 goes back to 100. The level is clamped, so 0 becomes 1 and 12
            // becomes 10, and a negative TotalScore becomes 0. Valid values are kept.
            var defaults = new GameSettings();
            defaults.EnsureChoiceFieldsSynced();
            if (MaxSourceValue < 1) {
                MaxSourceValue = defaults.MaxSourceValue;
            }
            if (MaxTargetValue < 1) {
                MaxTargetValue = defaults.MaxTargetValue;
            }
            CurrentGameLevel = Mathf.Clamp(CurrentGameLevel, MinGameLevel, MaxGameLevel);
            if (TotalScore < 0) {
                TotalScore = 0;
            }
        }

        // Resets only the color-related settings to their code defaults. The cloned
        // field colors also restore the per-field text colors derived from them.
        public void ApplyColorDefaults() {
            // Restores the play-field, focus-lens and end-of-game colors, the cell-state colors
            // and each built-in field's background color.
            PlayFieldBackgroundColor = PLAY_FIELD_BACKGROUND_COLOR;
            FocusLensColor = FOCUS_LENS_COLOR;
            // A private copy, so later edits to the instance list do not change the static
            // default.
            EndOfGameChangingColorList = new List<Color>(END_OF_GAME_CHANGING_COLOR_LIST);
            // Clearing the saved overrides before the rebuild leaves HexaTypesColors as a plain
            // copy of the default table.
            _hexaColorEntries.Clear();
            RebuildHexaTypesColorsFromEntries();
            ApplyChoiceFieldColorDefaults("HEXPLAYER", CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER);
            ApplyChoiceFieldColorDefaults("HEXCREATOR", CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR);
            ApplyChoiceFieldColorDefaults("HEXPLAYER_BASE16", CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER);
            ApplyChoiceFieldColorDefaults("HEXCREATOR_BASE16", CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR);
            ApplyChoiceFieldColorDefaults("TETPLAYER", CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER);
            ApplyChoiceFieldColorDefaults("TETCREATOR", CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR);
            ApplyChoiceFieldColorDefaults("TETPLAYER_BASE16", CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER);
            ApplyChoiceFieldColorDefaults("TETCREATOR_BASE16", CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR);
        }

        private void ApplyChoiceFieldGeometryDefaults(string fieldName, float backgroundFromXPercent, float backgroundToXPercent, float backgroundFromYPercent, float backgroundToYPercent, float fromXPercent, float toXPercent, float fromYPercent, float toYPercent, int columnCount, int halfRowCount) {
            // A field name that is not present is skipped silently. Otherwise the changed value is
            // stored back under the same key.
            if (!ChoiceFields.TryGetValue(fieldName, out var choiceField)) {
                return;
            }
            choiceField.BackgroundFromXPercent = backgroundFromXPercent;
            choiceField.BackgroundToXPercent = backgroundToXPercent;
            choiceField.BackgroundFromYPercent = backgroundFromYPercent;
            choiceField.BackgroundToYPercent = backgroundToYPercent;
            choiceField.FromXPercent = fromXPercent;
            choiceField.ToXPercent = toXPercent;
            choiceField.FromYPercent = fromYPercent;
            choiceField.ToYPercent = toYPercent;
            choiceField.ColumnCount = columnCount;
            choiceField.HalfRowCount = halfRowCount;
            ChoiceFields[fieldName] = choiceField;
        }

        private void ApplyChoiceFieldColorDefaults(string fieldName, Color backgroundColor) {
            // Same pattern: only BackgroundColor is replaced, and only for a field that exists.
            if (!ChoiceFields.TryGetValue(fieldName, out var choiceField)) {
                return;
            }
            choiceField.BackgroundColor = backgroundColor;
            ChoiceFields[fieldName] = choiceField;
        }

        // ---- HexaTypesColors serialization bridge (Save/Load JSON only) ----

        internal List<HexaColorEntry> GetHexaColorEntriesForSerialization() {
            // OnBeforeSerialize refreshes both mirror lists, and the live _hexaColorEntries list
            // itself is returned rather than a copy.
            OnBeforeSerialize();
            return _hexaColorEntries;
        }

        internal void ApplyHexaColorEntriesFromSerialization(List<HexaColorEntry> entries) {
            // Null becomes an empty list, which after the rebuild means all default colors. The
            // list passed in becomes the instance's own list.
            _hexaColorEntries = entries ?? new List<HexaColorEntry>();
            RebuildHexaTypesColorsFromEntries();
        }

        private void RebuildHexaTypesColorsFromEntries() {
            // Copies the default table first, so overrides never land in HEXA_TYPES_COLORS, and
            // states absent from the entries keep their defaults.
            HexaTypesColors = new Dictionary<HexaState, HexaTextAttr>(HEXA_TYPES_COLORS);
            if (_hexaColorEntries == null) {
                return;
            }
            foreach (HexaColorEntry entry in _hexaColorEntries) {
                HexaTypesColors[entry.State] = entry.Attributes;
            }
        }

        private void MergeChoiceFieldTokensFromDefaults(string fieldName, Dictionary<KeyCode, (int Row, int Column, string DisplayText)> defaults) {
            // Nothing happens when the defaults are null or the field name is not in ChoiceFields.
            if (defaults == null || !ChoiceFields.TryGetValue(fieldName, out ChoiceFieldStruct field)) {
                return;
            }
            if (field.KeysAndTexts == null) {
                // A field without a key table ends up with every default key, since the loop below
                // then takes the "add" branch for each one.
                field.KeysAndTexts = new Dictionary<KeyCode, (int, int, string)>();
            }
            // The constructor assigns the static default tables directly. Writing into them here
            // would change the defaults for every instance, so the field first gets its own copy.
            if (ReferenceEquals(field.KeysAndTexts, defaults)) {
                field.KeysAndTexts = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)>(defaults);
            }
            // For each default key, an existing cell keeps its row and column but takes the
            // default display text. A missing key is added with the default cell. Keys that exist
            // only in the saved table stay untouched. For example, a saved LeftArrow at (0, 3,
            // "Left") becomes (0, 3, "@choice.left").
            foreach (KeyCode key in defaults.Keys) {
                var defaultCell = defaults[key];
                if (field.KeysAndTexts.TryGetValue(key, out var existingCell)) {
                    field.KeysAndTexts[key] = (existingCell.Row, existingCell.Column, defaultCell.DisplayText);
                } else {
                    field.KeysAndTexts[key] = defaultCell;
                }
            }
            // Stores the updated value back under its name, so the merged table is what
            // ChoiceFields holds.
            ChoiceFields[fieldName] = field;
        }

        public void SetMeActive() {
            // Makes this object the one Standard returns from now on.
            instance = this;
        }

        public GameSettings Clone() {
            // Value fields are copied. HexaTypesColors and EndOfGameChangingColorList are the same
            // objects as in the source, so changes to them show in both. ChoiceFields is a new
            // dictionary, but the key tables inside its values are still the source's tables. The
            // new instance runs the constructor first, so fields not listed keep constructor
            // values.
            return new GameSettings() {
                HexaTypesColors = HexaTypesColors,
                EndOfGameBlinkPeriodSeconds = EndOfGameBlinkPeriodSeconds,
                EndOfGameChangingColorList = EndOfGameChangingColorList,
                PlayFieldBackgroundFromXPercent = PlayFieldBackgroundFromXPercent,
                PlayFieldBackgroundToXPercent = PlayFieldBackgroundToXPercent,
                PlayFieldBackgroundFromYPercent = PlayFieldBackgroundFromYPercent,
                PlayFieldBackgroundToYPercent = PlayFieldBackgroundToYPercent,
                PlayFieldFromXPercent = PlayFieldFromXPercent,
                PlayFieldToXPercent = PlayFieldToXPercent,
                PlayFieldFromYPercent = PlayFieldFromYPercent,
                PlayFieldToYPercent = PlayFieldToYPercent,
                PlayFieldBackgroundColor = PlayFieldBackgroundColor,
                PlayFieldColumnCount = PlayFieldColumnCount,
                PlayFieldHalfRowCount = PlayFieldHalfRowCount,
                ChoiceFields = new Dictionary<string, ChoiceFieldStruct>(ChoiceFields),
                FocusScaleFactor = FocusScaleFactor,
                ChangingInputAutoConfirmMilliseconds = ChangingInputAutoConfirmMilliseconds,
                MinSourceValue = MinSourceValue,
                MaxSourceValue = MaxSourceValue,
                NumberSignMode = NumberSignMode,
                NumberSetCode = NumberSetCode,
                GameLogicMask = GameLogicMask,
                NumberRepresentation = NumberRepresentation,
                HighlightDisabledCells = HighlightDisabledCells,
                BaselessCellTreatment = BaselessCellTreatment,
                ContradictingCellTreatment = ContradictingCellTreatment,
                TargetNumberDisplay = TargetNumberDisplay,
                TargetingMode = TargetingMode,
                MinTargetValue = MinTargetValue,
                MaxTargetValue = MaxTargetValue,
                FocusLensColor = FocusLensColor,
                XHexagonScaleMult = XHexagonScaleMult,
                YHexagonScaleMult = YHexagonScaleMult,
                XSquareScaleMult = XSquareScaleMult,
                YSquareScaleMult = YSquareScaleMult,
                MaxCellDigitCount = MaxCellDigitCount,
                CurrentGameLevel = CurrentGameLevel,
                TotalScore = TotalScore,
                LanguageCode = LanguageCode,
                UiStyleCode = UiStyleCode,
                ShareFormat = ShareFormat,
                BackgroundMusicVolumePercent = BackgroundMusicVolumePercent,
                SoundEffectsVolumePercent = SoundEffectsVolumePercent,
                MinimalYXRatioPercent = MinimalYXRatioPercent,
                VirtualScreenMarginBrightnessPercent = VirtualScreenMarginBrightnessPercent,
            };
        }

        public GameSettings() {
            // Points at the static default table until something rebuilds it, for example
            // OnAfterDeserialize or ApplyColorDefaults.
            HexaTypesColors = HEXA_TYPES_COLORS;
            _hexaColorEntries = new List<HexaColorEntry>();
            EndOfGameBlinkPeriodSeconds = END_OF_GAME_BLINK_PERIOD_SECONDS;
            EndOfGameChangingColorList = END_OF_GAME_CHANGING_COLOR_LIST;
            PlayFieldBackgroundFromXPercent = PLAY_FIELD_BACKGROUND_FROM_X_PERCENT;
            PlayFieldBackgroundToXPercent = PLAY_FIELD_BACKGROUND_TO_X_PERCENT;
            PlayFieldBackgroundFromYPercent = PLAY_FIELD_BACKGROUND_FROM_Y_PERCENT;
            PlayFieldBackgroundToYPercent = PLAY_FIELD_BACKGROUND_TO_Y_PERCENT;
            PlayFieldFromXPercent = PLAY_FIELD_FROM_X_PERCENT;
            PlayFieldToXPercent = PLAY_FIELD_TO_X_PERCENT;
            PlayFieldFromYPercent = PLAY_FIELD_FROM_Y_PERCENT;
            PlayFieldToYPercent = PLAY_FIELD_TO_Y_PERCENT;
            PlayFieldBackgroundColor = PLAY_FIELD_BACKGROUND_COLOR;
            PlayFieldColumnCount = PLAY_FIELD_COLUMN_COUNT;
            // Reads GameApp.Current, so the half-row count depends on which game is current when
            // the instance is created.
            PlayFieldHalfRowCount = App.GameLogicKindInfo.HalfRowCount(App.GameApp.Current);
            // Built-in fields reference the static key tables directly.
            // MergeChoiceFieldTokensFromDefaults copies a table before writing to it, and the
            // Apply*Defaults and EnsureMissingChoiceFieldsFromDefaults paths install clones.
            ChoiceFields = new Dictionary<string, ChoiceFieldStruct> {
                { "HEXPLAYER", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER
                } },
                { "HEXCREATOR", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR
                } },
                { "HEXPLAYER_BASE16", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_HEXPLAYER_BASE16,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXPLAYER_BASE16,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXPLAYER_BASE16
                } },
                { "HEXCREATOR_BASE16", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_HEXCREATOR_BASE16,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_HEXCREATOR_BASE16,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_HEXCREATOR_BASE16
                } },
                { "TETPLAYER", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETPLAYER,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER
                } },
                { "TETCREATOR", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETCREATOR,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR
                } },
                { "TETPLAYER_BASE16", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_TETPLAYER_BASE16,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXPLAYER,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXPLAYER,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXPLAYER,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXPLAYER,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXPLAYER,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXPLAYER,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXPLAYER,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXPLAYER,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXPLAYER,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETPLAYER_BASE16,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETPLAYER_BASE16
                } },
                { "TETCREATOR_BASE16", new ChoiceFieldStruct {
                    KeysAndTexts = CHOICE_FIELD_KEYS_AND_TEXTS_TETCREATOR_BASE16,
                    BackgroundFromXPercent = CHOICE_FIELD_BACKGROUND_FROM_X_PERCENT_HEXCREATOR,
                    BackgroundToXPercent = CHOICE_FIELD_BACKGROUND_TO_X_PERCENT_HEXCREATOR,
                    BackgroundFromYPercent = CHOICE_FIELD_BACKGROUND_FROM_Y_PERCENT_HEXCREATOR,
                    BackgroundToYPercent = CHOICE_FIELD_BACKGROUND_TO_Y_PERCENT_HEXCREATOR,
                    FromXPercent = CHOICE_FIELD_FROM_X_PERCENT_HEXCREATOR,
                    ToXPercent = CHOICE_FIELD_TO_X_PERCENT_HEXCREATOR,
                    FromYPercent = CHOICE_FIELD_FROM_Y_PERCENT_HEXCREATOR,
                    ToYPercent = CHOICE_FIELD_TO_Y_PERCENT_HEXCREATOR,
                    BackgroundColor = CHOICE_FIELD_BACKGROUND_COLOR_HEXCREATOR,
                    ColumnCount = CHOICE_FIELD_COLUMN_COUNT_TETCREATOR_BASE16,
                    HalfRowCount = CHOICE_FIELD_HALF_ROW_COUNT_TETCREATOR_BASE16
                } },
            };
            // Reset to an empty list, so a later OnAfterDeserialize without saved entries keeps
            // the built-in ChoiceFields.
            _choiceFieldEntries = new List<ChoiceFieldEntry>();
            FocusScaleFactor = FOCUS_SCALE_FACTOR;
            ChangingInputAutoConfirmMilliseconds = CHANGING_INPUT_AUTO_CONFIRM_MILLISECONDS;
            MinSourceValue = MIN_SOURCE_VALUE;
            MaxSourceValue = MAX_SOURCE_VALUE;
            // Only the number-set code is set here. NumberSignMode, NumberRepresentation,
            // TargetingMode, ShareFormat and the other enum fields keep their enum default values.
            NumberSetCode = "Z";
            BaselessCellTreatment = BaselessCellTreatment.Disable;
            ContradictingCellTreatment = ContradictingCellTreatment.Error;
            MinTargetValue = DEFAULT_MIN_TARGET_VALUE;
            MaxTargetValue = DEFAULT_MAX_TARGET_VALUE;
            FocusLensColor = FOCUS_LENS_COLOR;
            XHexagonScaleMult = X_HEXAGON_SCALE_MULT;
            YHexagonScaleMult = Y_HEXAGON_SCALE_MULT;
            XSquareScaleMult = X_SQUARE_SCALE_MULT;
            YSquareScaleMult = Y_SQUARE_SCALE_MULT;
            MaxCellDigitCount = MAX_CELL_DIGIT_COUNT;
            CurrentGameLevel = DEFAULT_GAME_LEVEL;
            LanguageCode = DEFAULT_LANGUAGE_CODE;
            UiStyleCode = DEFAULT_UI_STYLE_CODE;
            // Both volume percentages start at 100.
            BackgroundMusicVolumePercent = 100;
            SoundEffectsVolumePercent = 100;
            MinimalYXRatioPercent = MINIMAL_Y_X_RATIO_PERCENT;
            VirtualScreenMarginBrightnessPercent = VIRTUAL_SCREEN_MARGIN_BRIGHTNESS_PERCENT;
        }

        private static readonly int MAX_CELL_DIGIT_COUNT = 6;
        /// <summary>
        /// Backing field for Standard and SetMeActive, shared by the whole class.
        /// </summary>
        private static GameSettings instance = null;
    }
}
