/*
 * Checks two server-backed features. A short link must round-trip its query, with the stored
 * target coming back without the leading '?', and an unknown id must answer 404 with no result. A
 * solved game is posted to the archive with its value, so that a later solve of the same task
 * counts as the second play.
 */
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using Xunit;

namespace ArCoTet.Tests
{
    public class ShareAndArchiveTests
    {
        [Fact]
        public void AShortLinkIsCreatedAndResolvedAndAnUnknownOneIsNotFound() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            UrlShortsApi.CreateResult created = null;
            Server.Run(UrlShortsApi.Create("?g=abc&r=16", (r, c) => created = c));
            UrlShortsApi.FetchResult fetched = null;
            Server.Run(UrlShortsApi.Get(created.short_id, (r, f) => fetched = f));
            Assert.Equal("g=abc&r=16", fetched.target);

            ApiResult missing = null;
            // This callback also overwrites fetched, so the null check shows that the 404 path
            // hands on no result rather than leaving the earlier one.
            Server.Run(UrlShortsApi.Get("NOSUCHID", (r, f) => { missing = r; fetched = f; }));
            Assert.Equal(404, missing.StatusCode);
            Assert.Null(fetched);
        });

        [Fact]
        public void ASolvedGameIsPostedToTheArchive() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            Game game = Game.FromJson("{\"t\":[[0,0,10]],\"s\":[[1,0,4],[0,1,6]],\"sol\":[[1,1,10]]}");
            Server.Run(GameArchiveClient.PostSolveRoutine(game, 7));

            // A second play of the same task counts on the first one.
            ApiGameArchiveSolveResponse archived = Server.SolveAgain(game, 5);
            Assert.Equal(2, archived.play_count);
            // The archived value stays 7 from the first post, not the 5 of the repeat.
            Assert.Equal(7, archived.game_value);
        });
    }
}
