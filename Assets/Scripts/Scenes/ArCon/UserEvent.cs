using Assets.Scripts.Util;
using Assets.Scripts.Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Class to handle click or tap events from the user
    /// </summary>
    public class UserEvent : Initiable
    {
        /// <summary>
        /// one of 
        /// NONE (contains no info)
        /// CHOICE_FIELD_CLICKED,
        /// PLAY_FIELD_CLICKED,
        /// </summary>
        public UserEventType EventType = UserEventType.NONE;

        /// <summary>
        /// user clicked or tapped on this cell.
        /// </summary>
        public HexaScript? ClickedCell = null;


        /// <summary>
        /// initialize. 
        /// </summary>
        public void Init()
        {
            // This leaves the same state as SetNoEvent.
            EventType = UserEventType.NONE;
            ClickedCell = null;
        }

        /// <summary>
        /// no relevant event. 
        /// </summary>
        public void SetNoEvent()
        {
            EventType = UserEventType.NONE;
            ClickedCell = null;
        }

        /// <summary>
        /// is the user clicking a field of the Play Field?
        /// </summary>
        /// <returns></returns>
        public bool IsPfCellClicked()
        {
            // NONE counts as neither a play-field click nor a choice-field click.
            return this.EventType == UserEventType.PLAY_FIELD_CLICKED;
        }

        /// <summary>
        /// is the user clicking a choice field?
        /// </summary>
        /// <returns></returns>
        public bool IsCfCellClicked()
        {
            return this.EventType == UserEventType.CHOICE_FIELD_CLICKED;
        }

        /// <summary>
        /// If the user has clicked a playing field cell, this gives, the clicked object. Otherwise null. 
        /// </summary>
        public HexaScript? ClickedPfCell
        {
            get
            {
                // ClickedCell is exposed only when the event type matches, so a cell left from
                // another event type is hidden here.
                if (!this.IsPfCellClicked())
                    return null;
                // This can still be null if the type was set without a cell.
                return ClickedCell;
            }
        }

        /// <summary>
        /// If the user has clicked a choice field cell, this gives, the clicked object. Otherwise null. 
        /// </summary>
        public HexaScript? ClickedCfCell
        {
            get
            {
                if (!this.IsCfCellClicked())
                    return null;
                return ClickedCell;
            }
        }

    }
}
