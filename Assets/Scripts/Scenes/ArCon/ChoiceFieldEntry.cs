using System;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>One entry of the serializable mirror of GameSettings.ChoiceFields.</summary>
    [Serializable]
    public struct ChoiceFieldEntry
    {
        public string Name;
        public ChoiceFieldStruct Settings;

        /// <summary>
        /// Copies both values as given; no check of name or settings happens here.
        /// </summary>
        public ChoiceFieldEntry(string name, ChoiceFieldStruct settings)
        {
            Name = name;
            Settings = settings;
        }
    }
}
