// SKELETON (issue 10): compiles the callers; real behaviour pending.
using System;
using System.Collections.Generic;
using Assets.Scripts.Scenes.ArCon.Ui;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The manage-games panel's overlay: action menu, confirm, name prompts, save, share and load forms.</summary>
    public class UserGamesContextOverlay
    {
        public bool IsVisible
        {
            get { return false; }
        }

        public UserGamesContextOverlay(RectTransform parent, ArConDialogInputScope inputScope, DialogLayoutMetrics metrics, Action onHidden)
        {
        }

        public void SetMetrics(DialogLayoutMetrics metrics)
        {
        }

        public void Hide()
        {
        }

        public void ShowActionMenu(List<UserGamesContextMenuItem> items, Action<UserGamesContextMenuItem> onPicked)
        {
        }

        public void ShowConfirm(string message, Action onYes, Action onNo = null)
        {
        }

        public void ShowNamePrompt(string title, string initialName, Action<string> onOk)
        {
        }

        public void ShowNameMsgPrompt(string title, string initialName, string initialMsg, Action<string, string> onOk)
        {
        }

        public void ShowSaveForm(string name, string listMsg, string msg, SaveKindUiState state, GameSaveKind kind, Action<string, string, GameSaveKind, bool> onSave)
        {
        }

        public void ShowShareForm(string listMsg, string msg, SaveKindUiState state, GameSaveKind kind, Action<string, GameSaveKind, bool> onShare, bool showCurrentGameOnly)
        {
        }

        public void ShowLoadForm(SaveKindUiState state, GameSaveKind kind, Action<GameSaveKind> onLoad)
        {
        }
    }
}
