using System;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// A keypad (choice field): its keys with their cell and text, its place on the screen in percent and its grid.
    /// JsonUtility can't serialize the dictionary, so <see cref="SyncBeforeSerialize"/> and
    /// <see cref="SyncAfterDeserialize"/> copy it to a list and back.
    /// </summary>
    [Serializable]
    public struct ChoiceFieldStruct
    {
        [Serializable]
        public struct KeyAndText
        {
            public KeyCode Key;
            public int Row;
            public int Column;
            public string DisplayText;
        }

        /// <summary>
        /// Runtime lookup only. It is null after deserialization until SyncAfterDeserialize runs.
        /// </summary>
        [NonSerialized] public Dictionary<KeyCode, (int Row, int Column, string DisplayText)> KeysAndTexts;
        public List<KeyAndText> Keys;
        public float BackgroundFromXPercent;
        public float BackgroundToXPercent;
        public float BackgroundFromYPercent;
        public float BackgroundToYPercent;
        public float FromXPercent;
        public float ToXPercent;
        public float FromYPercent;
        public float ToYPercent;
        public Color BackgroundColor;
        public int ColumnCount;
        public int HalfRowCount;

        public void SyncBeforeSerialize()
        {
            // A fresh list on every call, so keys removed from the dictionary don't linger. A null
            // dictionary serializes as an empty list.
            Keys = new List<KeyAndText>();
            if (KeysAndTexts == null) return;
            foreach (KeyValuePair<KeyCode, (int Row, int Column, string DisplayText)> pair in KeysAndTexts)
            {
                Keys.Add(new KeyAndText { Key = pair.Key, Row = pair.Value.Row, Column = pair.Value.Column, DisplayText = pair.Value.DisplayText });
            }
        }

        public void SyncAfterDeserialize()
        {
            KeysAndTexts = new Dictionary<KeyCode, (int Row, int Column, string DisplayText)>();
            if (Keys == null) return;
            foreach (KeyAndText key in Keys)
            {
                // The indexer, not Add, so a key listed twice keeps its last entry instead of
                // throwing. Display text is normalized only on the way in.
                KeysAndTexts[key.Key] = (key.Row, key.Column, GameSettings.NormalizeChoiceFieldToken(key.DisplayText));
            }
        }
    }
}
