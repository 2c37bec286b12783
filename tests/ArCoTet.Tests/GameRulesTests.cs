/*
 * Tests the rule of play on plain data. Board gives four sources and three targets in order; Set
 * parses a number-set code; Cells turns flat x, y, value triples into the cell dictionary that
 * GameLogic.Rule and GameLogic.Judge take. Rule gives the grounded cells, the number of targets
 * reached and whether the game is solved. Judge gives the sound outcome of one move and whether it
 * was refused under the baseless and contradicting settings. The generator is run for several
 * number sets and targeting modes, and each game must be solved by its own solution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.GameObjects;
using Assets.Scripts.Scenes.ArCon;
using Xunit;

namespace ArCoTet.Tests
{
    /// <summary>The rule of play on plain data (GameLogic's Rule and Judge) and the generator.</summary>
    public class GameRulesTests
    {
        // Sources 2 at (0,0), 3 at (1,1), 1 at (2,1), 4 at (0,2); targets [1,0,5], then [2,0], then [6].
        private static readonly Game Board = new Game
        {
            s = new[] { new[] { 0, 0, 2 }, new[] { 1, 1, 3 }, new[] { 2, 1, 1 }, new[] { 0, 2, 4 } },
            t = new[] { new[] { 1, 0, 5 }, new[] { 2, 0 }, new[] { 6 } }
        };

        /// <summary>
        /// Returns the parsed spec and ignores the success flag from TryParse.
        /// </summary>
        private static NumberSetSpec Set(string code)
        {
            NumberSet.TryParse(code, out NumberSetSpec set);
            return set;
        }

        /// <summary>
        /// Cells(1, 0, 5, 2, 0, 4) gives {(1,0): 5, (2,0): 4}; values beyond the last full triple
        /// are dropped by the integer division, and a repeated position makes ToDictionary throw.
        /// </summary>
        private static Dictionary<(int x, int y), int> Cells(params int[] xyv) =>
            Enumerable.Range(0, xyv.Length / 3).ToDictionary(i => (xyv[3 * i], xyv[3 * i + 1]), i => xyv[3 * i + 2]);

        [Fact]
        public void GroundingSpreadsFromTwoDistinctGroundedNeighboursAndClearingABaseUngroundsWhatRestedOnIt()
        {
            // (2,0) = 5 - 1 rests on (1,0) = 2 + 3; 4 at (0,1) would need the source at (0,0) twice (2 + 2).
            Assert.Equal(new[] { (1, 0), (2, 0) }, GameLogic.Rule(Board, Cells(1, 0, 5, 2, 0, 4), Set("Z")).Grounded.Except(Board.s.Select(s => (s[0], s[1]))).OrderBy(c => c));
            // Without (1,0) the cell (2,0) has nothing grounded to rest on besides the source.
            Assert.DoesNotContain((2, 0), GameLogic.Rule(Board, Cells(2, 0, 4), Set("Z")).Grounded);
            Assert.DoesNotContain((0, 1), GameLogic.Rule(Board, Cells(0, 1, 4), Set("Z")).Grounded);
        }

        [Theory]
        [InlineData(BaselessCellTreatment.Allow, ContradictingCellTreatment.Error, 3, 3, 9, MoveSoundOutcome.UnconnectedMove, false)]
        [InlineData(BaselessCellTreatment.Disable, ContradictingCellTreatment.Error, 3, 3, 9, MoveSoundOutcome.WrongMove, true)]
        [InlineData(BaselessCellTreatment.Error, ContradictingCellTreatment.Error, 3, 3, 9, MoveSoundOutcome.WrongMove, false)]
        [InlineData(BaselessCellTreatment.Allow, ContradictingCellTreatment.Disable, 1, 0, 1, MoveSoundOutcome.WrongMove, true)]
        [InlineData(BaselessCellTreatment.Allow, ContradictingCellTreatment.Error, 1, 0, 1, MoveSoundOutcome.WrongMove, false)]
        [InlineData(BaselessCellTreatment.Disable, ContradictingCellTreatment.Disable, 1, 0, 5, MoveSoundOutcome.GoodMove, false)]
        public void BaselessAndContradictingMovesAreTreatedAsTheSettingsSay(BaselessCellTreatment baseless,
            ContradictingCellTreatment contradicting, int x, int y, int value, MoveSoundOutcome outcome, bool refused)
        {
            // Judged on an empty field: (3,3) = 9 is the baseless move, (1,0) = 1 the
            // contradicting one, and (1,0) = 5, the first target, the good one.
            Assert.Equal(outcome, GameLogic.Judge(Board, Cells(), Set("Z"), (x, y), value, baseless, contradicting, out bool wasRefused));
            Assert.Equal(refused, wasRefused);
        }

        [Theory]
        [InlineData(0, 0, 1, 6)]          // [6] holds, but [1,0,5] comes first
        [InlineData(1, 1, 0, 5)]
        [InlineData(2, 1, 0, 5, 2, 0, 4)]
        [InlineData(3, 1, 0, 5, 2, 0, 6)]
        public void TargetsAreReachedInOrder(int reached, params int[] cells)
        {
            GameLogic.Ruling ruling = GameLogic.Rule(Board, Cells(cells), Set("Z"));
            // Solved holds only when all three targets of Board are reached.
            Assert.Equal((reached, reached == 3), (ruling.ReachedTargets, ruling.Solved));
        }

        [Theory]
        [InlineData("N+0", 2, 5, 0, true)]  // 2 - 5 stops at 0
        [InlineData("Z5", 3, 4, 2, true)]   // 3 + 4 wraps
        [InlineData("P3", 1, 2, 3, true)]   // 213∘132 = 231: the neighbours compose in either order
        [InlineData("P3", 1, 2, 0, false)]  // the identity needs one neighbour twice
        [InlineData("Z2+Z3", 5, 4, 0, true)] // (1,2) + (1,1) = (0,0)
        public void TheNumberSetsOperationGroundsACell(string code, int a, int b, int value, bool grounded)
        {
            var game = new Game { s = new[] { new[] { 0, 0, a }, new[] { 1, 1, b } } };
            // The sources a and b flank the played cell (1,0), which is grounded only when the
            // set's operation combines them into the value.
            Assert.Equal(grounded, GameLogic.Rule(game, Cells(1, 0, value), Set(code)).Grounded.Contains((1, 0)));
        }

        [Theory]
        [InlineData("Z", TargetingMode.ValueAndPosition)]
        [InlineData("N", TargetingMode.PositionOnly)]
        [InlineData("Z7", TargetingMode.ValueOnly)]
        [InlineData("P3", TargetingMode.ValueAndPosition)]
        [InlineData("Z2+Z3", TargetingMode.ValueAndPosition)]
        public void EveryLevelGeneratesAGameItsSolutionSolves(string code, TargetingMode mode)
        {
            for (int level = 1; level <= 10; level++)
            {
                // The Random is seeded with the level, so every run generates the same games.
                Game game = GameLogic.Generate(level, 1, 7, 10, 50, code, "10", mode, new Random(level));
                // The last solution cell carries the final value the chain must reach.
                int value = game.sol.Last()[2];
                // A game of level L has L + 1 solution cells.
                Assert.Equal(level + 1, game.sol.Length);
                Assert.True(GameLogic.Rule(game, Cells(game.sol.SelectMany(c => c).ToArray()), Set(code)).Solved);
                Assert.Equal(mode, game.TargetingModeResolved);
                // No source already holds the final value.
                Assert.DoesNotContain(game.s, s => s[2] == value);
                // For infinite sets, the final value lies in 10..50 and the sources in 1..7,
                // matching the 1, 7, 10 and 50 passed to Generate; finite sets skip this check.
                Assert.True(Set(code).IsFinite || (value >= 10 && value <= 50 && game.s.All(s => s[2] >= 1 && s[2] <= 7)));
            }
        }
    }
}
