/*
 * Drives the main scene's manage-games panel with scripted commands (click, drag, type, paste,
 * key). Each check reads the scene dump, the user game store, the system clipboard or the field.
 * Every scene test starts a server with Server.Start and runs inside Sandbox.Run. OpenPanel sets
 * the licence tier before FirstStart and seeds two saved games before opening the panel. Steps
 * refused on the Free tier are checked with AssertLocked, then the tier is raised mid-run and the
 * same steps succeed. The last three tests call the menu, transfer and tap/drag rule classes
 * directly, without a scene.
 */
using ArCoTet.Player;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using QRCoder;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ArCoTet.Tests.MainScene;

namespace ArCoTet.Tests
{
    /// <summary>The manage-games panel in the main scene, driven like a user: taps, long-press drags, fields, the dump.</summary>
    public class UserGamesTests
    {
        /// <summary>
        /// Later checks read t[0][2] to tell the two games apart: 3 marks G1 and 5 marks Solo.
        /// </summary>
        private const string G1 = "{\"t\":[[1,2,3]],\"s\":[[0,0,1]]}";
        private const string Solo = "{\"t\":[[2,2,5]],\"s\":[[0,1,2]]}";
        /// <summary>
        /// Used only as an opaque share link, compared as stored text and then dropped onto the
        /// field.
        /// </summary>
        private const string Linked = "https://games.example/arcotet/play/current?g=eyJ0IjpbWzAsMCwxMF1dLCJzIjpbWzEsMCw0XSxbMCwxLDZdXX0";

        /// <summary>The main scene's first start at the given tier (a server stand-in must run), a few saved games, and the
        /// panel opened from the upper bar.</summary>
        private static DispatcherScript OpenPanel(LicenseTier tier)
        {
            // The tier is set before FirstStart so the scene starts under it; later tests raise it
            // mid-run with the same call and the open panel follows.
            LicenseService.SetTestTier(tier);
            DispatcherScript disp = FirstStart();
            // Keys are slash-separated paths under the TetCreator root, and the tree shows each
            // segment as a folder, so this creates the week folder holding g1.
            Store.Save("TetCreator/week/g1", G1);
            Store.Save("TetCreator/solo", Solo);
            Do("click GameManagerButton");
            return disp;
        }

        /// <summary>Logs in through the account screen from the upper bar, and back to the game.</summary>
        private static void LogIn(string name)
        {
            Do("click LoginButton");
            AccountScreenTests.LogIn(name);
            Do("key Escape");
        }

        /// <summary>
        /// Every test reads and writes saved games through this store, so assertions see exactly
        /// what the panel saved.
        /// </summary>
        private static StringStore Store => UserConf.Instance.MyUserGames;

        [Fact]
        public void ThePanelShowsTheCreatorsFoldersGamesAndListsAndCloses() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            OpenPanel(LicenseTier.Free);
            // A share link holding a two-game list; the tree labels a list with its game count in
            // brackets, as "[2] pair" below shows.
            Store.Save("TetCreator/week/pair", GameShareCodec.BuildShareUrl("{\"games\":[" + G1 + "," + Solo + "]}"));
            // The week folder must be expanded before its children, g1 and pair, appear as rows in
            // the dump.
            Do("click Expand:TetCreator/week");
            string dump = Dump();
            Assert.Contains("text \"My games\"", dump);
            foreach (string row in new[] { "TetCreator", "week", "g1", "[2] pair", "solo" })
            {
                // The "| text" prefix matches the tree's row labels, not other text in the dump
                // that merely contains the same word.
                Assert.Contains("| text \"" + row + "\"", dump);
            }
            Do("click Cancel");
            // Cancel closes the panel, so its object no longer appears anywhere in the dump.
            Assert.DoesNotContain("UserGamesTreePanel", Dump());
        });

        [Fact]
        public void TheRowMenuEditsTheTreeBehindTheLicenceAndLeavesTheRootAlone() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            OpenPanel(LicenseTier.Free);
            // Tapping the root opens its row menu, which offers CreateFolder but never Rename or
            // Delete; the trailing space keeps each match to the item's own name.
            Do("click TetCreator");
            string menu = Dump();
            Assert.Contains("/CreateFolder ", menu);
            Assert.DoesNotContain("/Rename ", menu);
            Assert.DoesNotContain("/Delete ", menu);
            Do("click CreateFolder");
            AssertLocked();
            Do("click TetCreator/week", "click CreateListFromFolder");
            AssertLocked();
            // Deleting a game is not locked on the Free tier, unlike creating a folder or a list;
            // it asks for confirmation first, and afterwards Load returns null.
            Do("click TetCreator/solo", "click Delete");
            Assert.Contains("text \"Delete this game?\"", Dump());
            Do("click ContextOk");
            Assert.Null(Store.Load("TetCreator/solo"));

            // Raising the tier mid-run is enough; the open panel allows the locked items without a
            // restart.
            LicenseService.SetTestTier(LicenseTier.Premium);
            Do("click TetCreator", "click CreateFolder", "type NameField Puzzles", "click ContextOk");
            Assert.True(StringStoreOps.IsFolder(Store, "TetCreator/Puzzles"));
            Do("click TetCreator/week", "click Rename", "type NameField month", "click ContextOk");
            // Solo was deleted above, so the renamed folder holds only g1, and the list built from
            // it has one game whose t[0][2] is G1's 3.
            Do("click TetCreator/month", "click CreateListFromFolder", "type NameField all", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserializeList(Store.Load("TetCreator/month/all"), out GameList list, out _));
            Assert.Equal((1, 3), (list.Count, list.games[0].t[0][2]));
            Do("click Expand:TetCreator/month");
            Assert.Contains("| text \"[1] all\"", Dump());
        });

        [Fact]
        public void StoredGamesMoveUniteShareAndBecomeQrCodesByDragAndDrop() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            OpenPanel(LicenseTier.Free);
            // On the Free tier both moving a stored game and making a QR code are locked.
            Do("click Expand:TetCreator/week", "drag TetCreator/solo TetCreator/week");
            AssertLocked();
            Do("drag TetCreator/week/g1 QrZone");
            AssertLocked();
            // A folder is refused by the sharing zone with a message; only games can be shared.
            Do("drag TetCreator/week SharingZone");
            Assert.Contains("text \"This cannot be dropped here.\"", Dump());
            // The default share format copies a JSON payload wrapping the game; the spaces after
            // the commas in t and s show the game is written out again rather than its saved text
            // copied as is.
            Do("drag TetCreator/week/g1 SharingZone", "click ContextOk");
            Assert.Equal("{\"schema\":\"arcotet.payload\",\"app\":\"IXRETRO.ARCOTET\",\"game\":{\"t\":[[1, 2, 3]],\"s\":[[0, 0, 1]]}}",
                GUIUtility.systemCopyBuffer);

            LicenseService.SetTestTier(LicenseTier.Premium);
            // A Premium drag moves the stored text unchanged into the target folder under the same
            // name.
            Do("drag TetCreator/solo TetCreator/week");
            Assert.Equal(Solo, Store.Load("TetCreator/week/solo"));
            // Dropping one game on another unites them into a named list with a message; the
            // dragged solo comes second, after g1, as its 5 at games[1] shows.
            Do("drag TetCreator/week/solo TetCreator/week/g1", "type NameField both", "type MsgField two", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserializeList(Store.Load("TetCreator/week/both"), out GameList both, out _));
            Assert.Equal(("two", 2, 5), (both.msg, both.Count, both.games[1].t[0][2]));

            // With the Base64Url format sharing yields a link, and TryDeserialize reads the game,
            // message included, back from that link.
            UserConf.Instance.MyGameSettings.ShareFormat = GameShareFormat.Base64Url;
            Do("drag TetCreator/week/g1 SharingZone", "type MsgField hello", "click ContextOk");
            string link = GUIUtility.systemCopyBuffer;
            Assert.StartsWith("https://games.example/arcotet/play/current?g=", link);
            Assert.True(GameRecordIo.TryDeserialize(link, out Game shared, out _));
            Assert.Equal(("hello", 3), (shared.msg, shared.t[0][2]));

            // The QR dialog for the same game and message builds the same link and shows it under
            // the code.
            Do("drag TetCreator/week/g1 QrZone", "type MsgField hello", "click ContextOk");
            var texture = (Texture2D)Commands.Find("QrImage").GetComponent<RawImage>().texture;
            Assert.Equal(link, Commands.Find("UrlLabel").GetComponent<TMP_Text>().text);
            // The texture is compared with QRCoder's module matrix at level M, 8 pixels per
            // module, sampled at each module's centre (+4); rows are flipped because texture rows
            // count from the bottom, so with a 25-module matrix, row 0, col 0 is read at (4, 196).
            var expected = QRCodeGenerator.GenerateQrCode(link, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
            Assert.Equal(expected.Count * 8, texture.width);
            for (int row = 0; row < expected.Count; row++)
            {
                for (int col = 0; col < expected.Count; col++)
                {
                    Assert.Equal(expected[row][col], texture.GetPixel(col * 8 + 4, (expected.Count - 1 - row) * 8 + 4) == Color.black);
                }
            }
            // Tapping the overlay closes the QR view.
            Do("click UserGamesQrOverlay");
            Assert.DoesNotContain("QrImage", Dump());
        });

        [Fact]
        public void TheFieldsGameIsSavedInEachKindAndStoredGamesLoadOntoTheFieldOfThePlayerAndTheCreator() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = OpenPanel(LicenseTier.Teacher);
            Game game = disp.GameControllerSCR.MyGameLogic.CurrentGame;
            // Before any move the with-solution kind is disabled, and the default save keeps
            // neither solution nor state, only the same number of s entries.
            Do("drag FieldZone TetCreator");
            Assert.Contains("KindWithSolution (64.00, 863.00, 0.00) | toggle off (disabled)", Dump());
            Do("type NameField task", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserialize(Store.Load("TetCreator/task"), out Game task, out _));
            Assert.Equal((game.s.Length, false, false), (task.s.Length, GameSaveKindSupport.HasSolution(task), GameSaveKindSupport.HasState(task)));
            int[] first = game.sol[0];
            // The panel is closed first so the played moves reach the field.
            Do("click Cancel");
            GameplayTests.Play(first);
            // The with-state kind records the moves made so far, so st[0] is the one move just
            // played.
            Do("click GameManagerButton", "drag FieldZone TetCreator", "click KindWithState", "type NameField progress", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserialize(Store.Load("TetCreator/progress"), out Game progress, out _));
            Assert.Equal(first, progress.st[0]);
            Do("click Cancel");
            foreach (int[] cell in game.sol)
            {
                GameplayTests.Play(cell);
            }
            // After all solution moves the default save keeps a solution of the same length.
            Do("click GameManagerButton", "drag FieldZone TetCreator", "type NameField solved", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserialize(Store.Load("TetCreator/solved"), out Game solved, out _));
            Assert.Equal(game.sol.Length, solved.sol.Length);

            // Loading the one-move progress restores that cell as set and grounded and does not
            // end the game.
            Do("drag TetCreator/progress FieldZone", "click ContextOk");
            Assert.Contains("cell " + first[0] + "," + first[1] + " = " + first[2] + " SetAndGrounded", Dump());
            Assert.False(GameplayTests.EndOfGameShown(disp));

            // Switching to the creator through the menu and loading the task puts the scene in
            // Hexcreator mode, shows the target cell as mutable and selects a working game with
            // the same s.
            Do("click MenuButton", "click B_CreatorPlayer", "click GameManagerButton", "drag TetCreator/task FieldZone", "click ContextOk");
            Assert.Equal(GameModeType.Hexcreator, disp.GameMode);
            Assert.Contains("cell " + game.t[0][0] + "," + game.t[0][1] + " = " + game.t[0][2] + " TargetMutable", Dump());
            Assert.Equal(game.s, disp.GameListWorking.GetSelected().s);
        });

        [Fact]
        public void TheFieldsGameGoesToTheClipboardAndAQrCodeAndTheClipboardsGameIntoAFolderAndOntoTheField() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = OpenPanel(LicenseTier.Premium);
            Game game = disp.GameControllerSCR.MyGameLogic.CurrentGame;
            Do("drag FieldZone SharingZone", "type MsgField mine", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserialize(GUIUtility.systemCopyBuffer, out Game copied, out _));
            Assert.Equal(game.t, copied.t);
            Assert.Equal("mine", copied.msg);
            // The QR label carries a link that decodes to the field's game.
            Do("drag FieldZone QrZone", "click ContextOk");
            Assert.True(GameRecordIo.TryDeserialize(Commands.Find("UrlLabel").GetComponent<TMP_Text>().text, out Game linked, out _));
            Assert.Equal(game.s, linked.s);
            Do("click UserGamesQrOverlay");

            // In a browser the clipboard's text comes after the drop, from the page: it goes into the folder all the same.
            Do("paste", "drag SharingZone TetCreator");
            Commands.Find("UserGamesTreePanel").GetComponent<UserGamesTreePanelController>().OnWebClipboardPasteResult(Linked);
            Do("type NameField later", "click ContextOk");
            Assert.Equal(Linked, Store.Load("TetCreator/later"));
            // A paste with text supplies the clipboard at once, and the link is stored verbatim.
            Do("paste " + Linked, "drag SharingZone TetCreator", "type NameField pasted", "click ContextOk");
            Assert.Equal(Linked, Store.Load("TetCreator/pasted"));
            // Dropping the clipboard on the field loads its game and closes the panel.
            Do("drag SharingZone FieldZone");
            Assert.DoesNotContain("UserGamesTreePanel", Dump());
            Assert.Contains("cell 1,0 = 4 Source", Dump());
        });

        [Fact]
        public void AGameAndAVolumeSavedOnOneDeviceReachTheAccountsOtherDevice()
        {
            // One server spans both sandbox runs, which act as two devices of the same account, so
            // data synced in the first is there for the second.
            using (Server.Start())
            {
                Sandbox.Run(static () =>
                {
                    OpenPanel(LicenseTier.Premium);
                    Do("click Cancel");
                    Server.Register("sam");
                    LogIn("sam");
                    Do("click GameManagerButton", "paste " + Solo, "drag SharingZone TetCreator", "type NameField shared", "click ContextOk");
                    UserConf.Instance.MyGameSettings.BackgroundMusicVolumePercent = 35;
                    UserConf.Instance.SaveGameSettings();
                    // Waits, with a limit of 30, until no sync is pending; otherwise the second
                    // device could log in before the game and volume reach the server.
                    Assert.True(PlayerLoop.RunUntil(() => UserSyncService.PendingCount == 0, 30f));
                });
                Sandbox.Run(static () =>
                {
                    // The second device runs on the Free tier, so receiving synced games needs no
                    // paid tier.
                    OpenPanel(LicenseTier.Free);
                    Do("click Cancel");
                    LogIn("sam");
                    Do("click GameManagerButton");
                    Assert.Equal(Solo, Store.Load("TetCreator/shared"));
                    Assert.Contains("| text \"shared\"", Dump());
                    // The synced volume reaches the audio too.
                    Assert.Contains("audio BackgroundMusic volume 0.35", Dump());
                });
            }
        }

        [Fact]
        public void TheRowMenuOffersFolderItemsOnFoldersAndNeverRenamesOrDeletesTheRoot()
        {
            // Only the exact root path gets the two folder items alone; TetCreator2 shares its
            // prefix but is an ordinary folder with four items, and a game gets Rename and Delete.
            Assert.Equal(new[] { UserGamesContextMenuItem.CreateFolder, UserGamesContextMenuItem.CreateListFromFolder },
                UserGamesContextMenuRules.ForPath("TetCreator", true));
            Assert.Equal(4, UserGamesContextMenuRules.ForPath("TetCreator2", true).Count);
            Assert.Equal(new[] { UserGamesContextMenuItem.Rename, UserGamesContextMenuItem.Delete },
                UserGamesContextMenuRules.ForPath("TetCreator/week/g1", false));
        }

        [Fact]
        public void TransfersArePlannedBySourceAndTargetAndNoItemMovesIntoItselfOrWhereItIs()
        {
            var file = UserGamesTransferSourceKind.StorageFile;
            Assert.Equal(UserGamesTransferOp.SaveFieldToFolder, UserGamesTransferPlanner.Plan(UserGamesTransferSourceKind.FieldContent, UserGamesTransferTargetKind.Folder));
            Assert.Equal(UserGamesTransferOp.PasteClipboardToField, UserGamesTransferPlanner.Plan(UserGamesTransferSourceKind.SharingClipboard, UserGamesTransferTargetKind.FieldContent));
            Assert.Equal(UserGamesTransferOp.UniteIntoGameList, UserGamesTransferPlanner.Plan(file, UserGamesTransferTargetKind.StorageFile));
            Assert.Equal(UserGamesTransferOp.None, UserGamesTransferPlanner.Plan(UserGamesTransferSourceKind.SharingClipboard, UserGamesTransferTargetKind.QrCode));
            Assert.Equal(UserGamesTransferOp.None, UserGamesTransferPlanner.Plan(UserGamesTransferSourceKind.StorageFolder, UserGamesTransferTargetKind.FieldContent));
            // Paths are compared by segment: ab is not inside a, so moves into ab pass, while
            // moving g to where it is or a into its own child a/b fails.
            Assert.True(UserGamesTransferPlanner.IsValidStorageMove("TetCreator/a/g", "TetCreator/ab", false));
            Assert.True(UserGamesTransferPlanner.IsValidStorageMove("TetCreator/a", "TetCreator/ab", true));
            Assert.False(UserGamesTransferPlanner.IsValidStorageMove("TetCreator/a/g", "TetCreator/a", false));
            Assert.False(UserGamesTransferPlanner.IsValidStorageMove("TetCreator/a", "TetCreator/a/b", true));
        }

        [Fact]
        public void APressArmsADragOnlyWhenHeldStillAndATapMayWanderALittle()
        {
            var down = new Vector2(100f, 100f);
            // Held still at 0.44 the press stays pending; at 0.45 a move of (5,5) still arms a
            // drag, but (6,5) becomes a scroll even after 1.
            Assert.Equal(UserGamesPointerIntent.Pending, UserGamesTapDragClassifier.ClassifyWhileHeld(down, down, 0.44f));
            Assert.Equal(UserGamesPointerIntent.ArmDrag, UserGamesTapDragClassifier.ClassifyWhileHeld(down, new Vector2(105f, 105f), 0.45f));
            Assert.Equal(UserGamesPointerIntent.Scroll, UserGamesTapDragClassifier.ClassifyWhileHeld(down, new Vector2(106f, 105f), 1f));
            // A tap allows more wander on release than the hold does: (20,20) still counts,
            // (21,20) does not.
            Assert.True(UserGamesTapDragClassifier.IsTapOnRelease(down, new Vector2(120f, 120f)));
            Assert.False(UserGamesTapDragClassifier.IsTapOnRelease(down, new Vector2(121f, 120f)));
            // The protected root never arms a drag; field content needs an armable zone, while the
            // sharing clipboard arms without one.
            Assert.False(UserGamesTapDragClassifier.CanArmDrag(UserGamesTransferSourceKind.StorageFolder, true, true, isProtectedRoot: true));
            Assert.False(UserGamesTapDragClassifier.CanArmDrag(UserGamesTransferSourceKind.FieldContent, false, canArmZone: false));
            Assert.True(UserGamesTapDragClassifier.CanArmDrag(UserGamesTransferSourceKind.SharingClipboard, false, canArmZone: false));
        }
    }
}
