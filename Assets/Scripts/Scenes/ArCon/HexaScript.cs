/*
 * Draws one cell of a field from a frame sprite, an inner background sprite, a text mesh and an
 * optional icon, and keeps the field's per-state index current. Init must run before the other
 * methods: it caches the renderers once, sets sorting orders for a play or choice field, and
 * resets key, icon and state, so a reused cell can be initialised again. Show is where state and
 * text change; it moves the cell between the sets of the field's HexasByState and recolours it
 * from the settings' colours for that state.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Prefabs;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// One cell of a field (the Square or Hexa prefab): a frame sprite, a "Background" sprite and a "Text" child.
    /// It shows a state (colours from GameSettings.HexaTypesColors) and a text; a choice-field cell stands for a key.
    /// </summary>
    public class HexaScript : MonoBehaviour, IComparable<HexaScript>, IDescribable
    {
        /// <summary>
        /// Scale of the background inside the frame; the uncovered rim shows the frame colour.
        /// </summary>
        private const float BackgroundFraction = 0.88f;
        private GameSettings settings;
        private SpriteRenderer frame;
        private SpriteRenderer background;
        private TextMesh label;
        private SpriteRenderer icon;

        public HexaPoint MyPoint { get; set; }
        public FieldScript MyFieldScript { get; set; }
        public HexaState State { get; private set; }
        public string Text { get; private set; } = "";
        /// <summary>The key a choice-field cell stands for; None on the play field.</summary>
        public KeyCode Key { get; private set; }

        public void Init(GameSettings settings)
        {
            this.settings = settings;
            // The components are looked up only on the first Init; later calls reuse them.
            if (frame == null)
            {
                frame = GetComponent<SpriteRenderer>();
                background = transform.Find("Background").GetComponent<SpriteRenderer>();
                background.transform.localScale = new Vector3(BackgroundFraction, BackgroundFraction, 1f);
                label = GetComponentInChildren<TextMesh>(true);
                label.anchor = TextAnchor.MiddleCenter;
                frame.sprite = background.sprite = Resources.Load<Sprite>("Prefabs/Square");
            }
            bool choice = MyFieldScript.IsChooseField;
            // Choice cells take ChoiceFieldIcons' orders; play cells stack frame 0, background 1,
            // text 2.
            frame.sortingOrder = choice ? ChoiceFieldIcons.CellBg1SortingOrder : 0;
            background.sortingOrder = choice ? ChoiceFieldIcons.CellBg2SortingOrder : 1;
            label.GetComponent<MeshRenderer>().sortingOrder = choice ? ChoiceFieldIcons.CellTextSortingOrder : 2;
            name = "Cell " + MyPoint.Column + "," + MyPoint.Row;
            Key = KeyCode.None;
            SetIcon(null);
            gameObject.SetActive(true);
            Show(choice ? HexaState.Choice : HexaState.None, "");
        }

        /// <summary>Makes a choice-field cell the key with that label, or with the icon instead where there is one.</summary>
        public void SetKey(KeyCode key, string text, Sprite iconSprite)
        {
            Key = key;
            SetIcon(iconSprite);
            Show(State, text);
        }

        public void Show(HexaState state, string text)
        {
            Dictionary<HexaState, SortedSet<HexaScript>> byState = MyFieldScript.HexasByState;
            // The cell leaves the set of its current State before State changes; on the first
            // Show, State is still None. The sets are SortedSets ordered by CompareTo, so
            // MyFieldScript and MyPoint must not change while the cell is in one, or Remove cannot
            // find it.
            if (byState.TryGetValue(State, out SortedSet<HexaScript> old))
            {
                old.Remove(this);
            }
            if (!byState.TryGetValue(state, out SortedSet<HexaScript> cells))
            {
                byState[state] = cells = new SortedSet<HexaScript>();
            }
            cells.Add(this);
            State = state;
            Text = text ?? "";
            // With an active icon the text mesh stays blank, while Text keeps the label for
            // Describe.
            label.text = icon != null && icon.gameObject.activeSelf ? "" : Text;
            ResetColor();
        }

        public void SetTemporaryColor(Color color)
        {
            // Only the background changes; ResetColor or the next Show restores it from the state.
            background.color = color;
        }

        public void ResetColor()
        {
            HexaTextAttr attr = settings.HexaTypesColors[State];
            frame.color = attr.FrameColor;
            background.color = attr.BackgroundColor;
            label.color = attr.TextColor;
            // Unity's FontStyle values combine as bits: bold 1, italic 2, both 3 (BoldAndItalic).
            label.fontStyle = (FontStyle)((attr.Bold ? 1 : 0) | (attr.Italic ? 2 : 0));
        }

        private void SetIcon(Sprite sprite)
        {
            // The icon child is made on the first non-null sprite only; a null sprite later just
            // hides it.
            if (sprite != null && icon == null)
            {
                var iconObject = new GameObject(ChoiceFieldIcons.ChildName);
                iconObject.transform.SetParent(transform, false);
                iconObject.transform.localPosition = new Vector3(0f, 0f, ChoiceFieldIcons.LocalZ);
                iconObject.transform.localScale = Vector3.one * ChoiceFieldIcons.LocalFillFraction;
                icon = iconObject.AddComponent<SpriteRenderer>();
                icon.sortingOrder = ChoiceFieldIcons.SortingOrder;
            }
            if (icon != null)
            {
                icon.sprite = sprite;
                icon.gameObject.SetActive(sprite != null);
            }
        }

        public int CompareTo(HexaScript other)
        {
            // Ordered by field, then column, then row; two cells of one field at the same point
            // compare equal, so a set keeps only one of them.
            int byField = MyFieldScript.GetInstanceID().CompareTo(other.MyFieldScript.GetInstanceID());
            if (byField != 0)
            {
                return byField;
            }
            int byColumn = MyPoint.Column.CompareTo(other.MyPoint.Column);
            return byColumn != 0 ? byColumn : MyPoint.Row.CompareTo(other.MyPoint.Row);
        }

        /// <summary>What the dump shows: "cell 3,4 = 7 SetAndGrounded" on the play field, "key Alpha7 "7"" on the keypad.</summary>
        public string Describe()
        {
            if (Key != KeyCode.None)
            {
                return "key " + Key + " \"" + Text + "\"" + (State == HexaState.Disabled ? " disabled" : "");
            }
            return "cell " + MyPoint.Column + "," + MyPoint.Row + (Text.Length > 0 ? " = " + Text : "") + " " + State;
        }
    }
}
