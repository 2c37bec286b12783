/*
 * Pairs one cell state with the colors and text style used to draw it, so a state-to-look table
 * can be serialized entry by entry.
 */
using System;
using Assets.Scripts.Scenes.ArCon;

namespace Assets.Scripts.Prefabs
{
    /// <summary>One entry of the serializable mirror of GameSettings.HexaTypesColors.</summary>
    [Serializable]
    public struct HexaColorEntry
    {
        public HexaState State;
        public HexaTextAttr Attributes;

        public HexaColorEntry(HexaState state, HexaTextAttr attributes)
        {
            State = state;
            Attributes = attributes;
        }
    }
}
