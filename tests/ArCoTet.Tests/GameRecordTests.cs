/*
 * Checks how games and game lists are written and read back. A single game goes to JSON and back,
 * and to a share record in both the classic and the Base64Url format, including the leading spaces
 * of pasted text. A share link is gzip-compressed only when that makes it shorter. Bad values and
 * unknown codes are refused with the game's own error text by both TryDeserialize and FromJson.
 * Lists travel in both formats and are not read as single games. Each save kind keeps or drops the
 * solution and the state as GameSaveKindSupport reports.
 */
using System;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Xunit;

namespace ArCoTet.Tests
{
    public class GameRecordTests
    {
        // Targets of all three forms, negative values in 16C2, a solution and a message.
        private static Game HexGame() => new Game
        {
            t = new[] { new[] { 1, 2, -5 }, new[] { 3, 4 }, new[] { 100 } },
            s = new[] { new[] { 0, 0, 7 }, new[] { 5, 1, -128 } },
            sol = new[] { new[] { 1, 2, -5 }, new[] { 3, 4, 9 } },
            r = "16C2",
            msg = "Mind the \"sign\"",
        };

        [Fact]
        public void GameGoesToJsonAndBackWithItsNotation()
        {
            // The HexGame fixture covers negative values, targets of one, two and three elements,
            // a solution and a message with quotes.
            string json = HexGame().ToJson();
            Assert.Contains("\"fb\"", json);
            Game back = Game.FromJson(json);
            // Comparing the JSON texts shows that nothing was lost or changed on the way back.
            Assert.Equal(json, back.ToJson());
            // A negative value in the 16C2 notation comes back as the same number.
            Assert.Equal(-128, back.s[1][2]);
            // A two-element target keeps its length.
            Assert.Equal(new[] { 3, 4 }, back.t[1]);
        }

        [Theory]
        [InlineData(GameShareFormat.Classic)]
        [InlineData(GameShareFormat.Base64Url)]
        public void GameGoesToAShareRecordAndBack(GameShareFormat format)
        {
            Game game = HexGame();
            // Stamping sets the game's logic before it is written, so the stamped original and the
            // read-back copy compare equal as JSON.
            game.StampCurrentLogic();
            string raw = GameRecordIo.Serialize(game, GameSaveKind.WithSolution, null, game.msg, format);
            // Pasted text may come with spaces around it.
            Assert.True(GameRecordIo.TryDeserialize("  " + raw, out Game back, out string error), error);
            Assert.Equal(game.ToJson(), back.ToJson());

            // A game in the finite set Z7 that has never been stamped, written together with a
            // play state.
            var finite = new Game { t = new[] { new[] { 2, 2, 6 } }, s = new[] { new[] { 0, 0, 3 } }, n = "Z7" };
            int[][] state = { new[] { 1, 1, 5 } };
            raw = GameRecordIo.Serialize(finite, GameSaveKind.WithState, state, null, format);
            Assert.True(GameRecordIo.TryDeserialize(raw, out back, out error), error);
            Assert.Equal("Z7", back.n);
            // The state passed to Serialize comes back as st, and gl comes back as "tet" even
            // though this game was never stamped.
            Assert.Equal(state, back.st);
            Assert.Equal("tet", back.gl);
        }

        [Fact]
        public void ShareLinkIsCompressedOnlyWhenThatIsShorter()
        {
            // Forty sources make a link long enough for compression to pay off; i % 10 and i / 10
            // place them on ten columns of four rows.
            var big = new Game { t = new[] { new[] { 9, 9, 50 } }, s = new int[40][] };
            for (int i = 0; i < 40; i++) big.s[i] = new[] { i % 10, i / 10, i };
            string Link(Game g) => GameRecordIo.Serialize(g, GameSaveKind.TaskOnly, null, null, GameShareFormat.Base64Url);
            string link = Link(big);
            Assert.StartsWith("H4sI", GameShareCodec.ExtractGParam(link)); // gzip magic 1f 8b 08
            Assert.True(GameRecordIo.TryDeserialize(link, out Game back, out _));
            Assert.Equal(big.s, back.s);
            // A single-source game stays uncompressed, because compressing it would not shorten
            // the link.
            Assert.False(GameShareCodec.ExtractGParam(Link(new Game { t = new[] { new[] { 1 } }, s = new[] { new[] { 0, 0, 1 } } })).StartsWith("H4sI"));
        }

        /// <summary>
        /// Each case pairs JSON that must fail with the opening text of its error, which both read
        /// paths must report.
        /// </summary>
        [Theory]
        [InlineData("{\"t\":[[1,1,\"1ff\"]],\"s\":[],\"r\":\"16C2\"}", "Cannot parse cell value '1ff' for representation 16C2")]
        [InlineData("{\"t\":[[1,1,\"100\"]],\"s\":[],\"r\":\"16c2\"}", "Cannot parse cell value '100'")]
        [InlineData("{\"t\":[[1,1,1]],\"s\":[],\"r\":\"7\"}", "Unknown number representation r=7")]
        [InlineData("{\"t\":[[1,1,1]],\"s\":[],\"n\":\"Z17\"}", "Unknown number set n=Z17")]
        [InlineData("{\"t\":[[1,1,1]],\"s\":[],\"gl\":\"cube\"}", "Unknown game logic gl=cube")]
        [InlineData("{\"s\":[]}", "There is no key \"t\"")]
        public void BadValueOrUnknownCodeIsRefusedWithTheGamesError(string json, string error)
        {
            Assert.False(GameRecordIo.TryDeserialize(json, out Game game, out string message));
            // A refused read leaves the out game null.
            Assert.Null(game);
            Assert.StartsWith(error, message);
            // FromJson throws an InvalidOperationException whose message starts with the same
            // text.
            Assert.StartsWith(error, Assert.Throws<InvalidOperationException>(() => Game.FromJson(json)).Message);
        }

        [Fact]
        public void GameListGoesToJsonAndToACompactLinkAndBack()
        {
            var list = new GameList { msg = "Week 1" };
            list.games.Add(HexGame());
            list.games.Add(new Game { t = new[] { new[] { 4 } }, s = new[] { new[] { 0, 0, 2 } }, n = "P3" });
            // Both games are stamped so that their JSON matches what the read-back list gives.
            list.games.ForEach(g => g.StampCurrentLogic());
            foreach (string raw in new[] { GameRecordIo.SerializeList(list, GameShareFormat.Classic), GameRecordIo.SerializeList(list, GameShareFormat.Base64Url) })
            {
                Assert.True(GameRecordIo.TryDeserializeList(raw, out GameList back, out string error), error);
                Assert.Equal(2, back.Count);
                Assert.Equal("Week 1", back.msg);
                Assert.Equal(list.games[1].ToJson(), back.GetGameAt(1).ToJson());
                // A list record is recognized as list JSON, and reading it as a single game fails.
                Assert.True(GameList.LooksLikeListJson(raw));
                Assert.False(GameRecordIo.TryDeserialize(raw, out _, out _));
            }
            Assert.False(list.IsSolved);
            // With a null first argument, the list alone counts as a playable record.
            Assert.True(GameList.IsPlayableRecord(null, list));
        }

        // A position-only task with solution and state: each save kind keeps what GameSaveKindSupport reports.
        [Theory]
        [InlineData(GameSaveKind.TaskOnly, false, false, 2)]
        [InlineData(GameSaveKind.WithSolution, true, false, 3)]
        [InlineData(GameSaveKind.WithState, false, true, 2)]
        public void EachSaveKindStripsWhatItLeavesOut(GameSaveKind kind, bool solution, bool state, int targetLength)
        {
            // A position-only game with a target, a source, a solution and a state, so that each
            // kind has something to strip.
            var game = new Game
            {
                t = new[] { new[] { 1, 1, 5 } },
                s = new[] { new[] { 0, 0, 2 } },
                sol = new[] { new[] { 1, 1, 5 } },
                st = new[] { new[] { 1, 0, 3 } },
                tm = TargetingMode.PositionOnly,
            };
            // The state is handed to Serialize only for WithState.
            string raw = GameRecordIo.Serialize(game, kind, kind == GameSaveKind.WithState ? game.st : null, null, GameShareFormat.Classic);
            // Inspecting the raw text must report the solution and the state that this kind keeps.
            Assert.True(GameSaveKindSupport.TryInspectRaw(raw, out bool hasSolution, out bool hasState));
            Assert.Equal((solution, state), (hasSolution, hasState));
            Assert.True(GameRecordIo.TryDeserialize(raw, out Game back, out _));
            // The read-back target has three elements under WithSolution and two under the other
            // kinds.
            Assert.Equal(targetLength, back.t[0].Length);
            // The position-only mode survives every kind.
            Assert.Equal(TargetingMode.PositionOnly, back.TargetingModeResolved);

            var list = new GameList();
            list.games.Add(new Game(game));
            // The list is stripped in the same way as the record, so IsSolved follows whether the
            // kind keeps the solution.
            list.ApplyLoadSaveKind(kind);
            Assert.Equal(solution, list.IsSolved);
            // From what the list keeps, the preferred kind inferred is the kind that was applied.
            Assert.Equal(kind, GameSaveKindSupport.InferPreferredKind(list));
        }
    }
}
