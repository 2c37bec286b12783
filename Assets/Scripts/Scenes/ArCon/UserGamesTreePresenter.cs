/*
 * Carries out the panel's actions on the saved-games store and reports back through the delegates
 * the view sets. Init must give it the dispatcher, and Open must store the session's callbacks,
 * field-JSON provider and save options, before the field, message, save-kind or QR members are
 * used. Actions that change the store go through Edit, which turns exceptions and refused changes
 * into messages, and only on success saves the store and asks for a tree refresh. Reading goes
 * through TryReadRecord, which shows the parse error and returns false, so callers just stop.
 * Sharing either copies text to the clipboard or encodes a QR code, shortening long links through
 * the URL service first.
 */
using System;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Util.Qr;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// The logic of the manage-games panel: save, load, paste, folders, lists, share and QR on the saved-games store
    /// (<see cref="UserConf.MyUserGames"/>). Each change is saved through <see cref="UserConf.SaveUserGames"/>, which
    /// records it for sync while a sync session is open.
    /// </summary>
    public class UserGamesTreePresenter
    {
        /// <summary>
        /// Hooks set by the view; each call checks for null, so any hook left unset is skipped.
        /// </summary>
        public Action<string> ShowMessage;
        public Action RequestTreeRefresh;
        public Action RequestHide;
        public Action<string, Action> RequestConfirm;
        public Action<Texture2D, string> ShowQrOverlay;
        public Func<string> GetNameFieldValue;
        public Action<string> SetNameFieldValue;
        public Func<string> GetMsgFieldValue;
        public Action<string> SetMsgFieldValue;

        private DispatcherScript disp;
        private Action<Game, string> onLoaded;
        /// <summary>
        /// Gives the field's game or list as text for a kind, a message and the current-game-only
        /// flag; null or empty means nothing to save.
        /// </summary>
        private Func<GameSaveKind, string, bool, string> jsonProvider;
        private SaveGameOptions options;
        private string initialMsg;
        private Action<string> onSaved;
        private Action onClosed;
        private Func<bool> canSave;
        private Action<GameList, string> onListLoaded;

        public string SelectedFilePath { get; private set; }

        public GameSaveKind SelectedSaveKind
        {
            // Needs Open to have run, since options is read directly.
            get { return options.defaultKind; }
        }

        public static string DefaultGameName()
        {
            // Local time as year, month, day, hour, minute and second with no separators, so
            // default names sort in time order.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        public void Init(DispatcherScript disp)
        {
            this.disp = disp;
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
            this.onLoaded = onLoaded;
            this.jsonProvider = jsonProvider;
            this.options = options;
            this.initialMsg = initialMsg;
            this.onSaved = onSaved;
            this.onClosed = onClosed;
            this.canSave = canSave;
            this.onListLoaded = onListLoaded;
        }

        public bool CanSave()
        {
            // Without a provider nothing can be saved; a null extra check counts as allowed.
            return jsonProvider != null && (canSave == null || canSave());
        }

        public void OnCancel()
        {
            RequestHide?.Invoke();
        }

        public void FireClosedCallback()
        {
            onClosed?.Invoke();
        }

        public void OnTreeNodeSelected(NodeInfo node)
        {
            SelectedFilePath = node?.FullPath;
        }

        public StringStore GetStore()
        {
            return UserConf.Instance.MyUserGames;
        }

        /// <summary>The message of the game on the field.</summary>
        public string PeekPlayfieldMessage()
        {
            // Any missing link from dispatcher to current game falls back to the message the panel
            // was opened with.
            return disp.GameControllerSCR?.MyGameLogic?.CurrentGame?.msg ?? initialMsg;
        }

        /// <summary>The message of the field's whole record (the creator's list, else its game), as the panel was opened with.</summary>
        public string PeekPlayfieldListMessage()
        {
            return initialMsg;
        }

        public string PeekStoredMessage(string path)
        {
            Game game;
            GameList list;
            string error;
            // Unreadable text gives null with no message shown; for a list the list's message is
            // used rather than a game's.
            if (!GameRecordIo.TryDeserializeRecord(GetStore().Load(path), out game, out list, out error))
            {
                return null;
            }
            return list != null ? list.msg : game.msg;
        }

        public SaveKindUiState GetSaveKindUiStateForPlayfield()
        {
            // The list size decides whether the current-game-only switch is offered and whether it
            // starts on.
            int listCount = ActiveListCount();
            return new SaveKindUiState
            {
                Visible = true,
                ShowTask = options.showTaskOnly,
                ShowSolution = options.showWithSolution,
                ShowState = options.showWithState,
                CanSelectTask = options.canSelect(GameSaveKind.TaskOnly),
                CanSelectSolution = options.canSelect(GameSaveKind.WithSolution),
                CanSelectState = options.canSelect(GameSaveKind.WithState),
                CanSelectSolutionCurrentGame = options.canSelectCurrentGame(GameSaveKind.WithSolution),
                CanSelectStateCurrentGame = options.canSelectCurrentGame(GameSaveKind.WithState),
                ShowCurrentGameOnly = GameSaveKindSupport.ShouldOfferCurrentGameOnly(listCount),
                DefaultCurrentGameOnly = GameSaveKindSupport.ShouldDefaultCurrentGameOnly(listCount)
            };
        }

        public SaveKindUiState GetSaveKindUiStateForStoredFile(string path)
        {
            bool hasSolution;
            bool hasState;
            // A record that can't be inspected makes the state invisible. The current-game fields
            // keep their default false, so stored files never offer the switch.
            bool readable = GameSaveKindSupport.TryInspectRaw(GetStore().Load(path), out hasSolution, out hasState);
            return new SaveKindUiState
            {
                Visible = readable,
                ShowTask = true,
                ShowSolution = hasSolution,
                ShowState = hasState,
                CanSelectTask = true,
                CanSelectSolution = hasSolution,
                CanSelectState = hasState
            };
        }

        public void SaveToFolder(string folderPath, string name, string msg, GameSaveKind kind, bool currentGameOnly)
        {
            string text = FieldText(kind, msg, currentGameOnly);
            string path = PathIn(folderPath, name);
            // A name that cleans to nothing stops here silently; FieldText has already shown its
            // own message when there was no text.
            if (text == null || path == null)
            {
                return;
            }
            // The new path becomes the selection, and the callback runs only when the store
            // accepted the save.
            if (Store(path, text))
            {
                SelectedFilePath = path;
                ShowMessage?.Invoke(HexLocalization.Get("msg.saved"));
                onSaved?.Invoke(path);
            }
        }

        public void LoadFromStorage(string path, GameSaveKind kind)
        {
            Game game;
            GameList list;
            if (!TryReadRecord(GetStore().Load(path), out game, out list))
            {
                return;
            }
            // A stored list takes precedence: it is cut to the kind and handed to the list
            // callback with its store path.
            if (list != null)
            {
                list.ApplyLoadSaveKind(kind);
                onListLoaded?.Invoke(list, path);
                return;
            }
            game.ApplyLoadSaveKind(kind);
            onLoaded?.Invoke(game, path);
        }

        /// <summary>Stores the clipboard's game or list (JSON or a share link) as it is.</summary>
        public void PasteClipboardToFolder(string folderPath, string name, string text)
        {
            Game game;
            GameList list;
            string path = PathIn(folderPath, name);
            // Parsing only validates. The clipboard text is stored trimmed as it is, not
            // re-serialized. With no usable name nothing is parsed and no message is shown.
            if (path == null || !TryReadRecord(text, out game, out list))
            {
                return;
            }
            Store(path, text.Trim());
        }

        public void HandlePastedGameJson(string text)
        {
            Game game;
            GameList list;
            if (!TryReadRecord(text, out game, out list))
            {
                return;
            }
            if (list != null)
            {
                // A null path tells the callback the record didn't come from the store.
                onListLoaded?.Invoke(list, null);
            }
            else
            {
                onLoaded?.Invoke(game, null);
            }
        }

        public void CreateFolderAt(string parentPath, string name)
        {
            string path = PathIn(parentPath, name);
            if (path != null)
            {
                Edit(() =>
                {
                    // An existing entry makes the change return false, so Edit shows the
                    // edit-failed message.
                    if (StringStoreOps.Exists(GetStore(), path))
                    {
                        return false;
                    }
                    StringStoreOps.CreateFolder(GetStore(), path);
                    return true;
                });
            }
        }

        public void RenamePath(string path, string newName)
        {
            // The new name is cleaned like a created one: "a/b" becomes "a_b", and a blank name
            // does nothing.
            string name = CleanName(newName);
            if (name != null)
            {
                Edit(() => StringStoreOps.Rename(GetStore(), path, name));
            }
        }

        public void DeletePath(string path)
        {
            // The selection is cleared only when the deleted path is exactly the selected file.
            if (Edit(() => StringStoreOps.Delete(GetStore(), path)) && SelectedFilePath == path)
            {
                SelectedFilePath = null;
            }
        }

        public void MovePathToFolder(string path, string folderPath)
        {
            Edit(() => StringStoreOps.Move(GetStore(), path, folderPath));
        }

        /// <summary>A list, saved in the folder, of the single games stored directly in it.</summary>
        public void CreateListFromFolder(string folderPath, string name)
        {
            string path = PathIn(folderPath, name);
            if (path == null)
            {
                return;
            }
            var list = new GameList();
            foreach (NodeInfo node in StringStoreOps.List(GetStore(), folderPath))
            {
                Game game;
                GameList nested;
                string error;
                // Folders, nested lists and unreadable files are skipped without a message; an
                // empty result is reported by SaveList.
                if (!node.IsFolder && GameRecordIo.TryDeserializeRecord(GetStore().Load(node.FullPath), out game, out nested, out error)
                    && game != null)
                {
                    list.games.Add(game);
                }
            }
            SaveList(path, list);
        }

        /// <summary>The target's games followed by the source's, saved beside the target under the given name.</summary>
        public void UniteStoredLeaves(string sourcePath, string targetPath, string name, string msg)
        {
            string path = PathIn(UserGamesTransferPlanner.ParentPath(targetPath), name);
            Game sourceGame;
            GameList sourceList;
            Game targetGame;
            GameList targetList;
            // The target is read first, so when both records are unreadable only the target's
            // error is shown.
            if (path == null || !TryReadRecord(GetStore().Load(targetPath), out targetGame, out targetList)
                || !TryReadRecord(GetStore().Load(sourcePath), out sourceGame, out sourceList))
            {
                return;
            }
            var list = new GameList { msg = GameMessage.Clamp(msg) };
            // Lists are flattened into the new list. A target list of 3 games and a single source
            // game give 4 games, the target's first.
            AddGames(list, targetGame, targetList);
            AddGames(list, sourceGame, sourceList);
            SaveList(path, list);
        }

        public void ShareFieldContent(string msg, GameSaveKind kind, bool currentGameOnly)
        {
            if (ShareAllowed(kind))
            {
                // When FieldText returns null, CopyToClipboard does nothing.
                CopyToClipboard(FieldText(kind, msg, currentGameOnly));
            }
        }

        public void ShareStoredGame(string path, string msg, GameSaveKind kind)
        {
            if (ShareAllowed(kind))
            {
                CopyToClipboard(StoredText(path, msg, kind, ShareFormat()));
            }
        }

        public void GenerateQrFromField(string msg, GameSaveKind kind, bool currentGameOnly)
        {
            string text = ShareAllowed(kind) ? FieldText(kind, msg, currentGameOnly) : null;
            if (text != null)
            {
                // Text that already starts with http, in any case, is used as the link; otherwise
                // it is wrapped in a share URL.
                ShowQrFor(text.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? text : GameShareCodec.BuildShareUrl(text));
            }
        }

        public void GenerateQrFromStoredFile(string path, string msg, GameSaveKind kind)
        {
            // Stored files are serialized in Base64Url format for the QR code, not in the licensed
            // format used by the clipboard.
            string url = ShareAllowed(kind) ? StoredText(path, msg, kind, GameShareFormat.Base64Url) : null;
            if (url != null)
            {
                ShowQrFor(url);
            }
        }

        private int ActiveListCount()
        {
            // An active list session gives its total. Otherwise only Hexcreator mode counts its
            // working list, and other modes count 0.
            GameListSessionController session = disp.GameListSessionSCR;
            if (session != null && session.IsActive)
            {
                return session.GamesTotal;
            }
            return disp.GameMode == GameModeType.Hexcreator ? disp.GameListWorking.Count : 0;
        }

        private static GameShareFormat ShareFormat()
        {
            return UserConf.Instance.MyGameSettings.LicensedShareFormat;
        }

        private static bool ShareAllowed(GameSaveKind kind)
        {
            // Every kind but WithSolution is always allowed; WithSolution depends on the feature
            // gate.
            return kind != GameSaveKind.WithSolution || FeatureGate.TryUse(Feature.ShareWithSolution);
        }

        /// <summary>The field's game or list from the panel's provider, or null with a message.</summary>
        private string FieldText(GameSaveKind kind, string msg, bool currentGameOnly)
        {
            // Also returns null with the message when CanSave refuses.
            string text = CanSave() ? jsonProvider(kind, msg, currentGameOnly) : null;
            if (string.IsNullOrEmpty(text))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.nothing_to_save"));
                return null;
            }
            return text;
        }

        /// <summary>A stored record cut to the kind, with the message when given, in the format.</summary>
        private string StoredText(string path, string msg, GameSaveKind kind, GameShareFormat format)
        {
            Game game;
            GameList list;
            if (!TryReadRecord(GetStore().Load(path), out game, out list))
            {
                return null;
            }
            if (list == null)
            {
                // A single game is serialized with its own st and the given message, which may be
                // null.
                return GameRecordIo.Serialize(game, kind, game.st, msg, format);
            }
            list.ApplyLoadSaveKind(kind);
            // A null message keeps the list's stored message; a given one is clamped first.
            if (msg != null)
            {
                list.msg = GameMessage.Clamp(msg);
            }
            return GameRecordIo.SerializeList(list, format);
        }

        private bool TryReadRecord(string text, out Game game, out GameList list)
        {
            string error;
            if (GameRecordIo.TryDeserializeRecord(text, out game, out list, out error))
            {
                return true;
            }
            // The parse error is shown as it is.
            ShowMessage?.Invoke(error);
            return false;
        }

        private static void AddGames(GameList list, Game game, GameList games)
        {
            // A list contributes all its games; otherwise the single game is added.
            if (games != null)
            {
                list.games.AddRange(games.games);
            }
            else
            {
                list.games.Add(game);
            }
        }

        private void SaveList(string path, GameList list)
        {
            // An empty list is reported and never stored.
            if (list.Count == 0)
            {
                ShowMessage?.Invoke(HexLocalization.Get("gamelist.empty"));
                return;
            }
            // Lists made here are stored in the licensed share format.
            Store(path, GameRecordIo.SerializeList(list, ShareFormat()));
        }

        private void CopyToClipboard(string text)
        {
            // The copied message appears only when the platform copy reports success.
            if (text != null && PlatformGameIO.CopyPayloadToClipboard(text))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.copied"));
            }
        }

        /// <summary>A link too long for a QR code is shortened by the server first (the long one if that fails).</summary>
        private void ShowQrFor(string url)
        {
            // A link within the embedded limit is encoded at once; longer ones wait for the
            // shortening request, so their QR code appears later.
            if (url.Length <= GameRecordIo.MaxEmbeddedShareUrlChars)
            {
                ShowQr(url);
                return;
            }
            disp.StartCoroutine(UrlShortsApi.Create(GameShareCodec.ExtractQueryTarget(url), (result, created) =>
                ShowQr(created != null ? GameShareCodec.BuildShortShareUrl(created.short_id) : url)));
        }

        private void ShowQr(string url)
        {
            bool[,] modules;
            string error;
            // On an encoding failure the error is logged and a general message is shown; no
            // overlay opens.
            if (!QrCodeEncoder.TryEncode(url, out modules, out error, QrErrorCorrectionLevel.M, 4))
            {
                Debug.LogWarning("Game QR encode failed: " + error);
                ShowMessage?.Invoke(HexLocalization.Get("msg.qr_failed"));
                return;
            }
            ShowQrOverlay?.Invoke(QrCodeTextureFactory.Create(modules, 8), url);
        }

        private static string CleanName(string name)
        {
            // Slashes become underscores so a name can't create path levels, then it is trimmed: "
            // a/b  " gives "a_b", and blank or null gives null.
            string clean = (name ?? "").Replace('/', '_').Trim();
            return clean.Length > 0 ? clean : null;
        }

        private static string PathIn(string folderPath, string name)
        {
            string clean = CleanName(name);
            return clean != null ? StringStoreOps.CombinePath(folderPath, clean) : null;
        }

        private bool Store(string path, string text)
        {
            // Saving goes through Edit so it gets the same exception handling, store save and tree
            // refresh as the other changes.
            return Edit(() =>
            {
                GetStore().Save(path, text);
                return true;
            });
        }

        /// <summary>Runs one change of the store; when it took, saves the store (recorded for sync) and redraws the tree.</summary>
        private bool Edit(Func<bool> change)
        {
            bool changed;
            try
            {
                changed = change();
            }
            catch (Exception e)
            {
                ShowMessage?.Invoke(e.Message);
                return false;
            }
            if (!changed)
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.edit_failed"));
                return false;
            }
            UserConf.Instance.SaveUserGames();
            RequestTreeRefresh?.Invoke();
            return true;
        }
    }
}
