/*
 * Drives a tournament round through the client APIs against a server started for each test. The
 * helper builds the round: it creates a two-task tournament named "Friday", switches to an
 * anonymous player who joins by invite code, waits until the connectivity service reports online,
 * and refreshes the competition mailbox. The first test starts the round, solves both games in seq
 * order, and then checks three things: the prize is awarded, the mailbox empties, and the prize
 * appears among the player's collectibles with a loadable image. The second test checks that a
 * solve with the wrong seq is refused and that cancelling removes the round from the mailbox.
 */
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Auth.CollectibleApi;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;
using static Assets.Scripts.Auth.CompetitionApi;

namespace ArCoTet.Tests
{
    public class CompetitionTests
    {
        [Fact]
        public void AStartedRoundIsSolvedInOrderUntilItGrantsThePrize() => Sandbox.Run(static () =>
        {
            // The server is disposed by the using declaration when the lambda ends, so each test
            // starts from a fresh one.
            using var server = Server.Start();
            ActiveCompetition item = JoinRoundAndOpenMailbox(out TournamentApi.PrizeImage prize);
            // Two games, one for each task layout that the helper passes to
            // TournamentTests.Create.
            Assert.Equal(2, item.games_total);
            Assert.Equal("Friday", item.tournament_name);

            StartResult start = null;
            // The asserts right after Server.Run read what the callback stored, so the callback
            // has run by the time Run returns.
            Server.Run(CompetitionApi.Start(item.id, (r, s) => start = s));
            Assert.Equal(1, start.game.seq);
            Assert.Equal(GameLogicKind.Tet, start.game.task.LogicKind);
            SolveResult first = null;
            // The solve names seq 1, the seq that Start reported, and sends the task with the
            // solution written in by Solved.
            Server.Run(Solve(item.id, 1, Solved(start.game.task), (r, s) => first = s));
            Assert.False(first.completed);
            // After the first of two games the round is not complete and hands out the second task
            // as next_game.
            Assert.Equal(2, first.next_game.seq);
            SolveResult last = null;
            Server.Run(Solve(item.id, 2, Solved(first.next_game.task), (r, s) => last = s));
            Assert.True(last.completed);
            // The awarded code must equal the prize that TournamentTests.Create returned through
            // the helper.
            Assert.Equal(prize.code, last.awarded_collectible_code);

            // A completed round no longer counts as active, so the refreshed mailbox is empty.
            Server.Run(CompetitionMailboxService.RefreshRoutine());
            Assert.Empty(CompetitionMailboxService.ActiveItems);
            List<CollectibleEntry> held = null;
            Server.Run(CollectibleClient.GetMine((r, l) => held = l));
            // Assert.Single fails unless the player holds exactly one collectible, and the single
            // source ties it back to the tournament.
            CollectibleEntry award = Assert.Single(held);
            Assert.Equal(prize.code, award.code);
            Assert.Equal("Friday", Assert.Single(award.sources).tournament_name);

            // Its image: an earlier ask without a URL must not keep the download from starting.
            CollectibleImageCache.GetSprite(null, award.code);
            Sprite shown = null;
            CollectibleImageCache.GetSprite(award.image_url, award.code, s => shown = s);
            // PlayerLoop.RunUntil keeps the frames going until the callback has delivered a
            // sprite, with 10f as its limit.
            Assert.True(PlayerLoop.RunUntil(() => shown != null, 10f));
            Assert.Equal(3, shown.texture.width);
        });

        [Fact]
        public void AWrongSeqIsRefusedAndACancelledRoundLeavesTheMailbox() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            ActiveCompetition item = JoinRoundAndOpenMailbox(out _);
            StartResult start = null;
            Server.Run(CompetitionApi.Start(item.id, (r, s) => start = s));
            ApiResult refused = null;
            SolveResult parsed = null;
            // Seq 2 is sent while the round still expects seq 1, so the server must refuse it.
            Server.Run(Solve(item.id, 2, Solved(start.game.task), (r, s) => { refused = r; parsed = s; }));
            // 409 is the HTTP conflict status, and the exact detail text is checked as well.
            Assert.Equal(409, refused.StatusCode);
            Assert.Equal("Expected seq 1", refused.ErrorDetail);
            // On a refusal the callback gets no parsed result.
            Assert.Null(parsed);

            // The cancel callback asserts success itself, so a failed cancel fails the test here.
            Server.Run(Cancel(item.id, r => Assert.True(r.Success)));
            Server.Run(CompetitionMailboxService.RefreshRoutine());
            Assert.Empty(CompetitionMailboxService.ActiveItems);
        });

        /// <summary>An owner's round of two tasks that an anonymous player joins; the player's mailbox lists it.</summary>
        private static ActiveCompetition JoinRoundAndOpenMailbox(out TournamentApi.PrizeImage prize)
        {
            // Two task layouts, one per game of the round; the prize is returned through the out
            // parameter.
            TournamentApi.Tournament created = TournamentTests.Create("Friday", out prize, "[[0,0,10]]", "[[1,1,12]]");
            // From here on the calls run as the anonymous player, not as the owner who created the
            // tournament.
            Server.PlayAnonymously("player");
            Server.Run(TournamentApi.Join(created.invite_code, (r, t) => Assert.True(r.Success)));
            // The probe and the wait make the connectivity service report online before the
            // mailbox is refreshed.
            GServerConnectivityService.ProbeNow();
            Assert.True(PlayerLoop.RunUntil(() => GServerConnectivityService.IsOnline, 10f));
            Server.Run(CompetitionMailboxService.RefreshRoutine());
            // Fails if the mailbox lists no item or more than one.
            return Assert.Single(CompetitionMailboxService.ActiveItems);
        }

        /// <summary>
        /// Writes the same single solution cell into whichever task it is given and returns that
        /// same instance; both games of the round are solved with it.
        /// </summary>
        private static Game Solved(Game task)
        {
            task.sol = new[] { new[] { 1, 1, 10 } };
            return task;
        }
    }
}
