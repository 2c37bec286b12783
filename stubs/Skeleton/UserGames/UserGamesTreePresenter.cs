// SKELETON (issue 10): compiles the callers; real behaviour pending.
using System;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>The logic of the manage-games panel: save, load, paste, folders, lists, share and QR on the saved-games store.</summary>
    public class UserGamesTreePresenter
    {
        public Action<string> ShowMessage;
        public Action RequestTreeRefresh;
        public Action RequestHide;
        public Action<string, Action> RequestConfirm;
        public Action<Texture2D, string> ShowQrOverlay;
        public Func<string> GetNameFieldValue;
        public Action<string> SetNameFieldValue;
        public Func<string> GetMsgFieldValue;
        public Action<string> SetMsgFieldValue;

        public string SelectedFilePath { get; private set; }
        public GameSaveKind SelectedSaveKind { get; private set; }

        public static string DefaultGameName()
        {
            return "";
        }

        public void Init(DispatcherScript disp)
        {
        }

        public void Open(
            Action<Game, string> onLoaded,
            Func<GameSaveKind, string, bool, string> jsonProvider,
            SaveGameOptions options,
            string defaultName,
            string initialMsg,
            Action<string> onSaved,
            Action onClosed,
            Func<bool> canSave,
            Action<GameList, string> onListLoaded)
        {
        }

        public bool CanSave()
        {
            return false;
        }

        public void OnCancel()
        {
        }

        public void FireClosedCallback()
        {
        }

        public void OnTreeNodeSelected(NodeInfo node)
        {
        }

        public StringStore GetStore()
        {
            return null;
        }

        public string PeekPlayfieldMessage()
        {
            return null;
        }

        public string PeekPlayfieldListMessage()
        {
            return null;
        }

        public string PeekStoredMessage(string path)
        {
            return null;
        }

        public SaveKindUiState GetSaveKindUiStateForPlayfield()
        {
            return default;
        }

        public SaveKindUiState GetSaveKindUiStateForStoredFile(string path)
        {
            return default;
        }

        public void SaveToFolder(string folderPath, string name, string msg, GameSaveKind kind, bool currentGameOnly)
        {
        }

        public void LoadFromStorage(string path, GameSaveKind kind)
        {
        }

        public void PasteClipboardToFolder(string folderPath, string name, string text)
        {
        }

        public void HandlePastedGameJson(string text)
        {
        }

        public void CreateFolderAt(string parentPath, string name)
        {
        }

        public void RenamePath(string path, string newName)
        {
        }

        public void DeletePath(string path)
        {
        }

        public void MovePathToFolder(string path, string folderPath)
        {
        }

        public void CreateListFromFolder(string folderPath, string name)
        {
        }

        public void UniteStoredLeaves(string sourcePath, string targetPath, string name, string msg)
        {
        }

        public void ShareFieldContent(string msg, GameSaveKind kind, bool currentGameOnly)
        {
        }

        public void ShareStoredGame(string path, string msg, GameSaveKind kind)
        {
        }

        public void GenerateQrFromField(string msg, GameSaveKind kind, bool currentGameOnly)
        {
        }

        public void GenerateQrFromStoredFile(string path, string msg, GameSaveKind kind)
        {
        }
    }
}
