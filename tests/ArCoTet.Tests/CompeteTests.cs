/*
 * Drives the main scene end to end against a local server. An owner manages prize images and
 * tournaments, builds a manual round from saved creator games, and manages members and invite
 * codes. A player joins by code or by link, plays rounds from the mailbox, earns awards and plays
 * game lists. Each test starts the server and the scene, then acts through the private helpers,
 * which find controls by their visible labels in the topmost dialog and wait in game time for
 * results. Server.Run calls the APIs directly to set up state or to check what the UI saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Auth.CollectibleApi;
using Assets.Scripts.Conf;
using Assets.Scripts.GameObjects;
using Assets.Scripts.Scenes.ArCon;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static ArCoTet.Tests.MainScene;
using static Assets.Scripts.Auth.TournamentApi;

namespace ArCoTet.Tests
{
    /// <summary>Competitions, tournaments, prize images, awards and game lists, played in the main scene.</summary>
    public class CompeteTests
    {
        [Fact]
        public void AnOwnerUploadsPrizeImagesAndCreatesAndEditsATournamentWithOne() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            FirstStart();
            Server.LogIn("owner");
            Do("click MailboxButton");
            Tap("Tournaments");
            Tap("Prize images");
            // One byte over MaxImageBytes is enough to get the size message.
            PickFile("big.png", new byte[PlatformImagePicker.MaxImageBytes + 1]);
            Tap("Upload image");
            Sees(Status, "The image file is too large.");
            PickFile("cup.png", TournamentTests.Png);
            Type("Image name", "Cup");
            Tap("Upload image");
            Sees(Status, "Image uploaded.");
            // The row argument picks the Rename button inside the row titled Cup, not one in
            // another image's row.
            Tap("Rename", row: "Cup");
            Type("Image name", "Trophy");
            Tap("Save");
            Sees(Status, "Image renamed.");
            Tap("Delete", row: "Trophy");
            Assert.DoesNotContain("Trophy", Shown());
            Tap("Close");

            // Saving with no name first checks the required-name message.
            Tap("New tournament");
            Tap("Save");
            Sees(Status, "Please enter a name.");
            Type("Name", "Friday");
            Type("Prize name", "Golden cup");
            // ARCOTET_PICK_FILE still names cup.png, so uploading from inside the tournament form
            // adds it again under the name Cup, which the form then shows.
            Tap("Choose");
            Type("Image name", "Cup");
            Tap("Upload image");
            Shows("Cup");
            Tap("Private");
            Choose("Level", "5");
            Choose("Games per competition", "2");
            Type("Largest target value", "40");
            Tap("Save");
            Sees(() => Shown()[0], "Friday");
            // The summary line carries the chosen level and game count; set and notation were not
            // chosen in the form.
            Shows("Set Z · notation 10 · level 5 · 2 games");
            Tap("Edit");
            Type("Name", "Friday night");
            Tap("Save");
            Sees(() => Shown()[0], "Friday night");

            // The server copy is checked as well, including the typed largest target of 40, which
            // the summary line does not show.
            Tournament saved = Assert.Single(TournamentTests.Listed(FilterMine));
            Assert.Equal((VisibilityPrivate, 5, 2, 40, "Golden cup"), (saved.visibility, saved.gen_level, saved.gen_task_count, saved.gen_max_target, saved.prize_name));
        });

        [Fact]
        public void AManualRoundIsMadeFromSavedCreatorGames() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            Tournament created = TournamentTests.Create("Friday", out _, "[[0,0,10]]");
            // One saved single game and one saved list of two, both under the TetCreator folder;
            // the picker shows them by path without the folder, and the list with its game count.
            disp.MyUserConf.MyUserGames.Save("TetCreator/week/one", "{\"t\":[[2,2,9]],\"s\":[[1,1,4]],\"gl\":\"tet\"}");
            disp.MyUserConf.MyUserGames.Save("TetCreator/pair", new GameList { games = { Game.FromJson("{\"t\":[[0,0,7]],\"s\":[[1,1,3]]}"), Game.FromJson("{\"t\":[[3,3,8]],\"s\":[[1,1,3]]}") } }.ToJson());
            Do("click MailboxButton");
            Tap("Tournaments");
            Choose(null, "My tournaments");
            Tap("Friday");
            Tap("Add competition");
            // The saved entries are the last two texts of the dialog body, after the other texts
            // it holds.
            Assert.Equal(new[] { "week/one", "pair (2)" }, Shown().TakeLast(2));
            Type("Title", "Round 2");
            Choose("Duration", "2 d");
            Tap("Create");
            Sees(Status, "Please choose at least one game.");
            Tap("pair (2)");
            Tap("week/one");
            Tap("Create");
            // The total of 3 counts the list as two games plus the single one.
            Shows("Round 2: open, 0/3 solved");

            Server.Run(TournamentApi.Get(created.id, (r, d) =>
            {
                HistoryItem round = d.history.Single(h => h.title == "Round 2");
                // The chosen duration of 2 d is stored as 48 hours between start and end.
                Assert.Equal(48, (round.ends_at - round.starts_at).Value.TotalHours);
            }));
        });

        [Fact]
        public void APlayerJoinsByCodeAndByLinkAndFollowsTournamentsThatTheOwnerManages() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Tournament monday = TournamentTests.Create("Monday", out _, "[[0,0,10]]");
            Tournament friday = TournamentTests.Create("Friday", out _, "[[0,0,10]]");
            // Clearing the session makes the scene start with a player who has no subscriptions
            // yet.
            AuthSession.Instance.Clear();
            FirstStart();
            Do("click MailboxButton");
            Tap("Tournaments");
            Shows("No tournaments found.");
            Tap("Join with code");
            Type("Invite code", friday.invite_code);
            Tap("Join");
            Sees(() => Shown()[0], "Friday");
            Shows("Round 1: open, 0/1 solved");
            Tap("Close");
            // Unsubscribing moves Friday from the Subscribed filter to Not subscribed, and both
            // filters are checked.
            Tap("Unsubscribe", row: "Friday");
            Choose(null, "Not subscribed");
            Shows("Friday");
            Choose(null, "Subscribed");
            Shows("No tournaments found.");
            // The t parameter carries the invite code, so the link opens the invitation without
            // typing the code.
            Do("link https://games.example/arcotet/play/current?t=" + monday.invite_code);
            Shows("You are invited to this tournament:");
            Shows("Monday");
            Tap("Join");
            Sees(() => Shown()[0], "Monday");

            // Logging in without registering switches the running scene to another existing
            // account, which then manages Friday under My tournaments.
            Server.LogIn("friday_owner", register: false);
            Tap("Close");
            Tap("Close");
            Tap("Tournaments");
            Choose(null, "My tournaments");
            Tap("Friday");
            Tap("Remove");
            Shows("Members (1)");
            // The new code replaces the old one on the server, and both the dialog text and the
            // copied link must use it.
            Tap("New code");
            string code = Assert.Single(TournamentTests.Listed(FilterMine)).invite_code;
            Shows("Invite code: " + code);
            Assert.NotEqual(friday.invite_code, code);
            Tap("Copy link");
            Sees(Status, "Invite link copied.");
            Assert.EndsWith("?t=" + code, GUIUtility.systemCopyBuffer);
            Tap("QR code");
            // Dump gives the scene hierarchy as text. The QR overlay must hold an image with a
            // texture and a caption joining the code and the copied link.
            Assert.Matches("UserGamesQrOverlay/.*QrImage .*texture [0-9]+x[0-9]+", Dump());
            Assert.Contains("text \"" + code + "  ·  " + GUIUtility.systemCopyBuffer + "\"", Dump());
            Do("click UserGamesQrOverlay");
            Tap("Deactivate");
            Tap("Activate");
            // Deactivate followed by Activate leaves the tournament active on the server.
            Assert.True(TournamentTests.Listed(FilterMine)[0].active);
        });

        [Fact]
        public void TheMailboxStartsARoundWhoseTasksSolvedInOrderGrantThePrizeShownOnTheAwardsBar() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            // A fixed seed makes the generated tasks the same on every run.
            var random = new System.Random(7);
            Game[] tasks = { Generated(random), Generated(random) };
            Tournament friday = TournamentTests.Create("Friday", out PrizeImage prize);
            // The round lasts 24 hours, so right after it starts the mailbox shows 23 h 59 min
            // left.
            Server.Run(CreateManualCompetition(friday.id, "Round 1", 24, tasks, r => Assert.True(r.Success)));
            AuthSession.Instance.Clear();
            DispatcherScript disp = FirstStart();
            Server.Run(Join(friday.invite_code, (r, t) => Assert.True(r.Success)));

            Do("click MailboxButton");
            Shows("Round 1");
            // The round reads Not started until its first task is opened from the mailbox; after
            // that it reads Started.
            Shows("Friday · Not started · 23 h 59 min left");
            Tap("Round 1");
            OnField(disp, tasks[0]);
            Do("click MailboxButton");
            Shows("Friday · Started · 23 h 59 min left");
            // Escape closes the mailbox, and the round's task is then expected back on the field.
            Do("key Escape");
            Assert.False(disp.IsCompetitionMailboxVisible);
            foreach (Game task in tasks)
            {
                OnField(disp, task);
                // While a round runs, the message bar names the tournament, a number the pattern
                // does not fix, and the game's position; the awards bar stays hidden.
                Assert.Matches("GameMessageBar/.* text \"Friday · [-0-9]+ · game " + (Array.IndexOf(tasks, task) + 1) + " of 2\"", Dump());
                Assert.DoesNotContain("AwardsBar/", Dump());
                Solve(disp, task);
            }
            // Solving the last task ends the session. The award arrives later, so the test waits
            // for a count of 1 under the prize code.
            Assert.True(PlayerLoop.RunUntil(() => !disp.CompetitionSessionSCR.IsActive, 20f));
            string award = "AwardsBar/Bar/Awards/Content/Award_" + prize.code + "/Count .* text \"1\"";
            Assert.True(PlayerLoop.RunUntil(() => System.Text.RegularExpressions.Regex.IsMatch(Dump(), award), 20f));
            Do("click Dispatcher/UpperMenuController/AwardsBar/Bar");
            Shows("Golden cup  x1");
            Do("click CloseAwardsGallery");
            Do("click MailboxButton");
            Assert.True(PlayerLoop.RunUntil(() => disp.IsCompetitionMailboxVisible, 10f));
            // A completed round no longer appears in the mailbox.
            Assert.Matches("CompetitionMailboxPanel/Empty .* text \"No competitions right now.\"", Dump());
            Tap("Close");
            Assert.False(disp.IsCompetitionMailboxVisible);
        });

        [Fact]
        public void AGameListFromALinkIsPlayedGameByGameWithItsMessageOnTheAwardsBar() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            var random = new System.Random(3);
            Game[] games = { Generated(random), Generated(random) };
            var list = new GameList { msg = "Warm-up" };
            // Copies without solutions are published, and the originals with solutions are kept so
            // the test can play them.
            list.games.AddRange(games.Select(g => new Game(g) { sol = null }));
            string id = server.PublishGameList(list.ToJson());
            DispatcherScript disp = FirstStart();
            // The gl parameter opens the hosted list by its id.
            Do("link https://games.example/arcotet/play/current?gl=" + id);
            foreach (Game game in games)
            {
                OnField(disp, game);
                Assert.Matches("AwardsBar/Bar/ListMessage/Text .* text \"Warm-up\"", Dump());
                Solve(disp, game);
            }
            Assert.True(PlayerLoop.RunUntil(() => GameplayTests.EndOfGameShown(disp), 20f));
            // After the last game the end-of-game view appears and the session's list counts as
            // solved.
            Assert.True(disp.GameListSessionSCR.List.IsSolved);
        });

        [Fact]
        public void AListFromTheSavedGamesIsPlayedAndItsProgressSavedAsStateUntilEveryGameIsSolved() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            var random = new System.Random(5);
            Game[] games = { Generated(random), Generated(random) };
            LicenseService.SetTestTier(LicenseTier.Premium);
            DispatcherScript disp = FirstStart();
            var list = new GameList { msg = "Two" };
            list.games.AddRange(games.Select(g => new Game(g) { sol = null }));
            disp.MyUserConf.MyUserGames.Save("TetCreator/two", list.ToJson());
            // Opening the game manager and dropping the saved list on the field starts it as a
            // list session.
            Do("click GameManagerButton", "drag TetCreator/two FieldZone", "click ContextOk");
            GameListSessionController session = disp.GameListSessionSCR;
            Solve(disp, games[0]);
            OnField(disp, games[1]);
            GameLogic gl = disp.GameControllerSCR.MyGameLogic;
            // Before any cell of the second game is played, the list is not solved and the current
            // game has no state, so both captures give null.
            Assert.Null(session.CaptureListForSave(gl, GameSaveKind.WithSolution, null));
            Assert.Null(session.CaptureCurrentGameForSave(gl, GameSaveKind.WithState, null));
            int[] first = games[1].sol[0];
            GameplayTests.Play(first);

            // With one cell played, the state save keeps the first game's solved cells as state
            // with no solution, and the given name replaces the message.
            GameList saved = session.CaptureListForSave(gl, GameSaveKind.WithState, "Mine");
            Assert.Equal(("Mine", null), (saved.msg, saved.games[0].sol));
            Assert.Equal(games[0].sol, saved.games[0].st);
            Assert.Equal(new[] { first }, saved.games[1].st);
            Assert.Equal(new[] { first }, session.CaptureCurrentGameForSave(gl, GameSaveKind.WithState, null).st);
            // A solution save of the unsolved current game is refused; after the last cell, the
            // whole list captures as solved.
            Assert.Null(session.CaptureCurrentGameForSave(gl, GameSaveKind.WithSolution, null));
            GameplayTests.Play(games[1].sol[1]);
            Assert.True(session.CaptureListForSave(gl, GameSaveKind.WithSolution, null).IsSolved);
        });

        [Fact]
        public void AwardsAreCountedPerTournamentNewestFirstAndARoundShowsItsProgressAndTimeLeft() => Sandbox.Run(static () =>
        {
            // English localization is set so the formatted texts below can be compared.
            HexLocalization.Initialize("en");
            var old = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            AwardsBarController.ApplyGrantedAward("cup", 2);
            // Codes merge regardless of case: 2 and 1 add up to one entry of 3.
            AwardsBarController.ApplyGrantedAward("CUP", 1);
            CollectibleEntry cup = Assert.Single(AwardsBarController.CachedEntries);
            Assert.Equal(3, cup.quantity);
            cup.sources.Add(new CollectibleSource { tournament_id = 4, tournament_name = "Friday", prize_name = "Golden cup", quantity = 2, last_granted_at = old });
            var medal = new CollectibleEntry { code = "medal", name = "Medal", quantity = 1, last_granted_at = old.AddDays(1) };
            // With 5 coins, the rows come out as: the cup quantity not covered by sources (3 - 2 =
            // 1) with tournament id 0, then the medal, then Friday's share of 2 under its prize
            // name and tournament 4, and coins last.
            Assert.Equal(new[] { ("cup", "cup", 1, 0), ("medal", "Medal", 1, 0), ("cup", "Golden cup", 2, 4), ("coins", "coins", 5, 0) },
                AwardsDisplayList.SplitByTournament(AwardsDisplayList.Build(new[] { cup, medal }, 5))
                    .Select(r => (r.code, r.name, r.quantity, AwardsDisplayList.TournamentId(r))));

            // 50.5 hours left shows as 2 d 2 h: whole days, then whole hours, dropping the half
            // hour.
            var round = new CompetitionApi.ActiveCompetition { games_total = 3, next_seq = 1, ends_at = DateTime.UtcNow.AddHours(50.5) };
            Assert.Equal("Not started", CompetitionMailboxOverlayPresenter.FormatProgressStatus(round));
            round.started_at = DateTime.UtcNow;
            Assert.Equal("Started", CompetitionMailboxOverlayPresenter.FormatProgressStatus(round));
            round.next_seq = 3;
            // With next_seq 3 of 3 games the status reads 2 solved, and next_seq 1 reads as none
            // solved, so the solved count is next_seq - 1.
            Assert.Equal("2 of 3 solved", CompetitionMailboxOverlayPresenter.FormatProgressStatus(round));
            Assert.Equal("2 d 2 h", CompetitionMailboxOverlayPresenter.FormatCountdown(round.ends_at));
            // Ninety minutes reads 1 h 29 min because a little time passes before formatting and
            // partial minutes are dropped; an end already past still reads 1 min.
            Assert.Equal("1 h 29 min", CompetitionMailboxOverlayPresenter.FormatCountdown(DateTime.UtcNow.AddMinutes(90)));
            Assert.Equal("1 min", CompetitionMailboxOverlayPresenter.FormatCountdown(DateTime.UtcNow.AddMinutes(-5)));
        });

        /// <summary>Waits until the game is on the field and a moment more, as a user looks at it before playing.</summary>
        private static void OnField(DispatcherScript disp, Game game)
        {
            // The first target cell of the field's current game is compared with the game's, for
            // up to 20 seconds of game time, and then one more second passes.
            Assert.True(PlayerLoop.RunUntil(() => disp.GameControllerSCR.MyGameLogic.CurrentGame.t[0].SequenceEqual(game.t[0]), 20f));
            PlayerLoop.RunFor(1f);
        }

        /// <summary>Sets the cells of the game's solution on the field, as a user would.</summary>
        private static void Solve(DispatcherScript disp, Game game)
        {
            OnField(disp, game);
            // Each solution cell is played in order through the same path as user input.
            foreach (int[] cell in game.sol)
            {
                GameplayTests.Play(cell);
            }
        }

        /// <summary>A game of the game's own generator, level 1, with its solution.</summary>
        private static Game Generated(System.Random random) =>
            GameLogic.Generate(1, 0, 7, 0, 100, "Z", "10", TargetingMode.ValueAndPosition, random);

        /// <summary>Taps, as the player's click command does, the active button or toggle with this label (in the list
        /// row with this title, if given; waiting while it loads): of several, the topmost dialog's. Then the server's
        /// answers arrive.</summary>
        private static void Tap(string label, string row = null)
        {
            Selectable target = null;
            // Of several matches, the last in hierarchy order is taken as the topmost dialog's.
            // The row check compares the label of the parent Selectable, which is null when the
            // parent has none.
            Assert.True(PlayerLoop.RunUntil(() => (target = Active<Selectable>().LastOrDefault(s => Label(s) == label
                && (row == null || Label(s.transform.parent.GetComponent<Selectable>()) == row))) != null, 20f), label + " did not show");
            Assert.True(PlayerLoop.ClickHandler(target.gameObject, null));
            Settle();
        }

        /// <summary>Types, as the player's type command does, into the field under this caption in the topmost dialog.</summary>
        private static void Type(string caption, string text)
        {
            Assert.True(PlayerLoop.TypeHandler(Under<TMP_InputField>(caption).gameObject, text));
            Settle();
        }

        /// <summary>Picks an option of the dropdown under this caption (or the only one) in the topmost dialog, as click
        /// dropdown#option does.</summary>
        private static void Choose(string caption, string option)
        {
            Assert.True(PlayerLoop.ClickHandler(Under<TMP_Dropdown>(caption).gameObject, option));
            Settle();
        }

        /// <summary>The file that the prize-image picker's open dialog (the Win32 stand-in) answers with.</summary>
        private static void PickFile(string name, byte[] bytes)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("ARCOTET_DATA_DIR"), name);
            File.WriteAllBytes(path, bytes);
            // setenv from libc changes the process environment itself, which native code reads; on
            // Unix, .NET's Environment.SetEnvironmentVariable changes only its own copy.
            Assert.Equal(0, setenv("ARCOTET_PICK_FILE", path, 1));
        }

        /// <summary>The texts of the topmost dialog's body, in order.</summary>
        private static List<string> Shown() => Body().GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();

        /// <summary>
        /// Status is the text named Status, found four levels above the topmost scroll view's
        /// content.
        /// </summary>
        private static string Status() => Body().parent.parent.parent.parent.Find("Status").GetComponent<TMP_Text>().text;

        /// <summary>
        /// GetComponentsInChildren skips inactive objects by default, so only shown scroll views
        /// count, and the last one is taken as the topmost dialog.
        /// </summary>
        private static Transform Body() => Active<ScrollRect>().Last().content;

        /// <summary>
        /// A control belongs to a caption when its previous sibling is a text with exactly that
        /// caption, and the last such control wins. A null caption takes the last control of that
        /// type in the body.
        /// </summary>
        private static T Under<T>(string caption) where T : Component =>
            Body().GetComponentsInChildren<T>().Last(c => caption == null || c.transform.GetSiblingIndex() > 0
                && c.transform.parent.GetChild(c.transform.GetSiblingIndex() - 1).GetComponent<TMP_Text>()?.text == caption);

        private static IEnumerable<T> Active<T>() where T : Component =>
            SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<T>());

        /// <summary>
        /// A toggle without its own text takes the first text under its parent, and a null
        /// Selectable gives null.
        /// </summary>
        private static string Label(Selectable s) =>
            s == null ? null : (s.GetComponentInChildren<TMP_Text>() ?? (s is Toggle ? s.transform.parent.GetComponentInChildren<TMP_Text>() : null))?.text;

        /// <summary>
        /// Half a second of game time lets a click's effects and the server's replies arrive before
        /// the next step.
        /// </summary>
        private static void Settle() => PlayerLoop.RunFor(0.5f);

        /// <summary>
        /// Shows the text itself when present, otherwise all shown texts joined, so a failed
        /// assertion lists what was on screen.
        /// </summary>
        private static void Shows(string text) => Sees(() => Shown().Contains(text) ? text : string.Join(" | ", Shown()), text);

        /// <summary>Waits (game time, while the server answers) until what is shown is as expected.</summary>
        private static void Sees(Func<string> shown, string expected)
        {
            // The wait's result is ignored; Assert.Equal then reports the last value seen if it
            // never matched.
            PlayerLoop.RunUntil(() => shown() == expected, 20f);
            Assert.Equal(expected, shown());
        }

        /// <summary>
        /// Binds the C library's setenv, which returns 0 on success, as PickFile asserts.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }
}
