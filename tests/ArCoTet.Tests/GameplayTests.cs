using System.Globalization;
using System.Linq;
using ArCoTet.Player;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;
using static ArCoTet.Tests.MainScene;

namespace ArCoTet.Tests
{
    /// <summary>Games on the field of the player's main scene, played with taps and keys against the server stand-in.</summary>
    public class GameplayTests
    {
        /// <summary>A tap on a cell of the play field (or of the keypad, the choice field) at its place on the screen.</summary>
        internal static void Tap(int x, int y, string field = "PlayField")
        {
            Transform cell = Commands.Find("Dispatcher/GameController/" + field + "/Cell " + x + "," + y).transform;
            // The cell's screen position is clicked, so the tap goes through the same hit-testing
            // as a player's.
            Vector3 at = Camera.main.WorldToScreenPoint(cell.position);
            // The invariant culture keeps a dot as decimal separator whatever the machine's
            // locale.
            Do("click " + at.x.ToString(CultureInfo.InvariantCulture) + " " + at.y.ToString(CultureInfo.InvariantCulture));
        }

        // The keys of the player's keypad (GameSettings' TETPLAYER).
        internal static void Ok() => Tap(5, 0, "ChoiceField");
        private static void Del() => Tap(2, 3, "ChoiceField");

        /// <summary>Taps the cell, types the value on the keyboard and confirms it with OK on the keypad (or waits for
        /// the idle confirmation).</summary>
        internal static void Play(int x, int y, int value, bool ok = true)
        {
            Tap(x, y);
            foreach (char c in value.ToString(CultureInfo.InvariantCulture))
            {
                // A minus sign is typed with the Minus key, digits with the Alpha keys.
                Do("key " + (c == '-' ? "Minus" : "Alpha" + c));
            }
            if (ok)
            {
                Ok();
            }
            else
            {
                // Without OK the value is confirmed once the player has been idle; four seconds
                // cover that.
                Do("wait 4");
            }
        }

        /// <summary>Plays a cell given as { x, y, value }.</summary>
        internal static void Play(int[] cell) => Play(cell[0], cell[1], cell[2]);

        internal static bool EndOfGameShown(DispatcherScript disp) =>
            disp.transform.Find("EndOfGameOverlay").GetComponent<EndOfGameOverlayController>().IsVisible;

        /// <summary>
        /// The second AudioSource plays the move sounds, so its clip names the last outcome.
        /// </summary>
        private static string Sound(DispatcherScript disp) => disp.GetComponents<AudioSource>()[1].clip.name;

        [Fact]
        public void ANewGameIsPlayedWithTapsAndKeysToItsEndAndTheOverlayStartsAnother() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            GameSettings settings = disp.MyUserConf.MyGameSettings;
            Game game = disp.GameControllerSCR.MyGameLogic.CurrentGame;
            int[] target = game.t[0];
            string dump = Dump();
            Assert.All(game.s, s => Assert.Contains("cell " + s[0] + "," + s[1] + " = " + s[2] + " Source", dump));
            Assert.Contains("cell " + target[0] + "," + target[1] + " Target", dump);
            Assert.Matches("TargetInfoBar/Bar/TargetChip .* text \"" + target[2] + "\"", dump);
            Assert.Matches("TargetInfoBar/Bar/Level .* text \"L1\"", dump);

            // A cell apart from the sources and the solution has no base: refused, then allowed, then an error.
            var used = game.s.Concat(game.sol).Select(c => (c[0], c[1])).ToList();
            (int x, int y) far = Enumerable.Range(0, 120).Select(i => (x: i % 10, y: i / 10))
                .First(c => !used.Any(u => System.Math.Abs(u.Item1 - c.x) + System.Math.Abs(u.Item2 - c.y) <= 1));
            // Under the starting settings the baseless value is refused: the cell stays empty and
            // the wrong-move sound plays.
            Play(far.x, far.y, 5);
            Assert.Contains("cell " + far.x + "," + far.y + " None", Dump());
            Assert.Equal("WrongMove", Sound(disp));
            settings.BaselessCellTreatment = BaselessCellTreatment.Allow;
            Play(far.x, far.y, 5);
            Assert.Contains("cell " + far.x + "," + far.y + " = 5 SetAndUngrounded", Dump());
            Assert.Equal("UnconnectedMove", Sound(disp));
            // Under Error the value is kept but marked as an error.
            settings.BaselessCellTreatment = BaselessCellTreatment.Error;
            Play(far.x, far.y, 6);
            Assert.Contains("cell " + far.x + "," + far.y + " = 6 Error", Dump());

            // The chain's first cell (confirmed by waiting) is grounded; undo and redo; a wrong value in the target's cell is an error, Del clears it.
            int[] first = game.sol[0];
            Play(first[0], first[1], first[2], ok: false);
            Assert.Contains("cell " + first[0] + "," + first[1] + " = " + first[2] + " SetAndGrounded", Dump());
            Assert.Equal("GoodMove", Sound(disp));
            // Home undoes the last move and End redoes it.
            Do("key Home");
            Assert.Contains("cell " + first[0] + "," + first[1] + " None", Dump());
            Do("key End");
            Assert.Contains("cell " + first[0] + "," + first[1] + " = " + first[2] + " SetAndGrounded", Dump());
            Play(target[0], target[1], target[2] + 1);
            Assert.Contains("cell " + target[0] + "," + target[1] + " = " + (target[2] + 1) + " Error", Dump());
            Tap(target[0], target[1]);
            Del();
            Assert.Equal("CellDeleted", Sound(disp));

            // The first chain cell is already placed, so the rest of the solution follows from the
            // second cell.
            foreach (int[] cell in game.sol.Skip(1))
            {
                Play(cell);
            }
            // One second of frames for the end-of-game overlay to appear.
            PlayerLoop.RunFor(1f);
            Assert.True(EndOfGameShown(disp));
            Assert.NotNull(Commands.Find("EndOfGamePositivEffect"));
            Assert.Equal(MainStateType.OuterGame, disp.MainState);
            Assert.Equal(1, settings.TotalScore);
            // The awards bar counts the coin at once, and the server keeps the guest's score for the next start and a login.
            Assert.Matches("Award_coins/Count .* text \"1\"", Dump());
            ApiAnonymousUserResponse me = null;
            Server.Run(AnonymousUserApi.GetMe(AnonymousUserService.InstallationId, (r, p) => me = p));
            Assert.Equal(1, me.total_score);
            // The guest's solve was recorded on the server, so solving the same game again counts
            // a second play.
            Assert.Equal(2, Server.SolveAgain(game, 1).play_count);

            // New Game replaces the finished game and returns to play.
            Do("click NewGame");
            Assert.NotSame(game, disp.GameControllerSCR.MyGameLogic.CurrentGame);
            Assert.False(EndOfGameShown(disp));
            Assert.Equal(MainStateType.InGame, disp.MainState);
        });

        [Fact]
        public void WithTheirTierShowSolutionShowsTheSolutionReadOnlyAndTheCreatorMakesAPlayableGame() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            Game game = disp.GameControllerSCR.MyGameLogic.CurrentGame;
            // Show Solution is only used here with the Teacher tier set.
            LicenseService.SetTestTier(LicenseTier.Teacher);
            // A value that is no number is marked on its cell until the solution shows there.
            int[] first = game.sol[0];
            Tap(first[0], first[1]);
            // A lone minus is no number and is marked as an error.
            Do("key Minus");
            Ok();
            Assert.Contains("cell " + first[0] + "," + first[1] + " = - Error", Dump());
            Do("click MenuButton", "click B_ShowSolution");
            Assert.True(disp.GameControllerSCR.MyGameLogic.IsShowSolutionMode);
            // The solution overwrites the wrong value in that cell.
            Assert.Contains("cell " + first[0] + "," + first[1] + " = " + first[2] + " ", Dump());
            int[] last = game.sol.Last();
            Assert.Contains("cell " + last[0] + "," + last[1] + " = " + last[2] + " TargetAchieved", Dump());
            Tap(last[0], last[1]);
            // In solution mode the field is read-only: Del leaves the cell as it was.
            Del();
            Assert.Contains("cell " + last[0] + "," + last[1] + " = " + last[2] + " TargetAchieved", Dump());

            // The creator: two sources and a target between them; then the game is played as a player.
            Do("click MenuButton", "click B_CreatorPlayer");
            Assert.Equal(GameModeType.Hexcreator, disp.GameMode);
            // Each cell is tapped, then given a digit and S for source or T for target.
            foreach ((int x, int y, string value, string key) in new[] { (2, 2, "3", "S"), (3, 3, "4", "S"), (2, 3, "7", "T") })
            {
                Tap(x, y);
                Do("key Alpha" + value, "key " + key);
            }
            string dump = Dump();
            Assert.Contains("cell 2,2 = 3 Source", dump);
            Assert.Contains("cell 2,3 = 7 TargetMutable", dump);
            // The same menu button switches from the creator to playing one's own game.
            Do("click MenuButton", "click B_CreatorPlayer");
            Assert.Equal(FieldSessionMode.OwnPlay, disp.GameControllerSCR.CurrentFieldSessionMode);
            Assert.Contains("cell 3,3 = 4 Source", Dump());
            // 7 = 3 + 4 from the two neighbouring sources, which ends the game at once.
            Play(2, 3, 7);
            Assert.True(EndOfGameShown(disp));
        });

        [Fact]
        public void TheMenuTutorialRunsToItsEndAndIsMarkedCompleted() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            DispatcherScript disp = FirstStart();
            Assert.True(TutorialService.IsCompleted);
            // The first start has already completed the tutorial, so it is reset to run it from
            // the menu.
            TutorialService.ResetForTests();
            Do("click MenuButton", "click B_Tutorial");
            Assert.Equal(GameModeType.Tutorial, disp.GameMode);
            Assert.Contains("text \"Welcome to ArCoTet!", Dump());
            // Four clicks on Next reach the tutorial's end. It then switches to player mode with a
            // generated game.
            for (int step = 0; step < 4; step++)
            {
                Do("click tutorial_next");
            }
            Assert.True(TutorialService.IsCompleted);
            Assert.Equal(GameModeType.Hexplayer, disp.GameMode);
            Assert.Equal(FieldSessionMode.GeneratedPlay, disp.GameControllerSCR.CurrentFieldSessionMode);
        });
    }
}
