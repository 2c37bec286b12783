/*
 * Tests the tournament API against a test server. An owner creates a private tournament with a
 * prize image and renews its invite code. An anonymous player then joins with the new code, and
 * the list filters follow the subscription and unsubscription. A second test checks that the
 * collectible image cache downloads an image again after an earlier download failed while the
 * server was down. Create and Listed are internal rather than private, so other classes in the
 * test assembly can use them.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Xunit;
using static Assets.Scripts.Auth.TournamentApi;

namespace ArCoTet.Tests
{
    public class TournamentTests
    {
        [Fact]
        public void AnOwnerRunsAPrivateTournamentThatAPlayerJoinsByInviteCode() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            // Create logs in as friday_owner, uploads the prize image and adds one round with the
            // task [[0,0,10]].
            Tournament created = Create("Friday", out PrizeImage image, "[[0,0,10]]");
            List<PrizeImage> images = null;
            Server.Run(ListPrizeImages((r, l) => images = l));
            // The uploaded image is listed as owned by the account that uploaded it.
            Assert.Contains(images, i => i.id == image.id && i.owned);
            Tournament renewed = null;
            Server.Run(RegenerateInvite(created.id, (r, t) => renewed = t));
            Assert.NotEqual(created.invite_code, renewed.invite_code);
            Assert.Equal(new[] { created.id }, Ids(FilterMine));

            Server.PlayAnonymously("player");
            // The new player sees nothing under FilterAll, since the only tournament is private
            // and not yet joined.
            Assert.Empty(Ids(FilterAll));
            ApiResult oldCode = null;
            // The code from before the renewal no longer works, so joining with it gives 404.
            Server.Run(Join(created.invite_code, (r, t) => oldCode = r));
            Assert.Equal(404, oldCode.StatusCode);
            Tournament joined = null;
            Server.Run(Join(renewed.invite_code, (r, t) => joined = t));
            Assert.True(joined.subscribed);
            Assert.Equal(new[] { created.id }, Ids(FilterSubscribed));
            // After unsubscribing, the tournament moves from the subscribed filter to the
            // unsubscribed one.
            Server.Run(Unsubscribe(created.id, r => Assert.True(r.Success)));
            Assert.Equal(new[] { created.id }, Ids(FilterUnsubscribed));
            Assert.Empty(Ids(FilterSubscribed));
        });

        [Fact]
        public void APrizeImageWhoseDownloadFailedIsDownloadedAgainAtTheNextRequest() => Sandbox.Run(static () =>
        {
            using var server = Server.Start();
            PrizeImage image = Upload();
            // With the server stopped, the download fails, and the cache still hands on a sprite
            // for that request.
            server.Stop();
            Sprite placeholder = ReadySprite(image);
            // The server is back, with the same image at the same address.
            using var again = Server.Start(server.Port);
            Assert.Equal(image.image_url, Upload().image_url);
            Sprite downloaded = ReadySprite(image);
            // A new sprite object shows the failed result was not kept, and its width of 3 comes
            // from the uploaded image.
            Assert.NotSame(placeholder, downloaded);
            Assert.Equal(3, downloaded.texture.width);
        });

        private static PrizeImage Upload()
        {
            Server.LogIn("ann");
            PrizeImage uploaded = null;
            Server.Run(UploadPrizeImage("Cup", Png, (r, p) => uploaded = p));
            return uploaded;
        }

        /// <summary>The sprite that the image cache hands on when its download ends.</summary>
        private static Sprite ReadySprite(PrizeImage image)
        {
            // GetSprite answers through its callback, so the player loop runs until the callback
            // fires or 10 seconds pass.
            Sprite ready = null;
            CollectibleImageCache.GetSprite(image.image_url, image.code, s => ready = s);
            Assert.True(PlayerLoop.RunUntil(() => ready != null, 10f));
            return ready;
        }

        /// <summary>The header of a 3 x 2 PNG: all that the stand-ins read of an image.</summary>
        internal static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 3, 0, 0, 0, 2 };

        /// <summary>A logged-in owner's private manual tournament with a prize image and one round of these tasks (if any).</summary>
        internal static Tournament Create(string name, out PrizeImage image, params string[] targets)
        {
            // The owner account comes from the name; for example, "Friday" logs in as
            // friday_owner.
            Server.LogIn(name.ToLowerInvariant() + "_owner");
            PrizeImage uploaded = null;
            Server.Run(UploadPrizeImage("Cup", Png, (r, p) => uploaded = p));
            image = uploaded;
            var draft = new Draft { name = name, visibility = VisibilityPrivate, generation_mode = ModeManual, prize_collectible_id = image.id, prize_name = "Golden cup" };
            Tournament created = null;
            Server.Run(TournamentApi.Create(draft, (r, t) => created = t));
            // Each target string becomes the t array of a task with the same two fixed sources and
            // gl "tet".
            var tasks = targets.Select(t => Game.FromJson("{\"t\":" + t + ",\"s\":[[1,0,4],[0,1,6]],\"gl\":\"tet\"}")).ToList();
            // With no targets, the tournament gets no round.
            if (tasks.Count > 0)
            {
                Server.Run(CreateManualCompetition(created.id, "Round 1", 24, tasks, r => Assert.True(r.Success)));
            }
            return created;
        }

        /// <summary>
        /// Runs List with a filter constant and returns the list its callback received.
        /// </summary>
        internal static List<Tournament> Listed(string filter)
        {
            List<Tournament> list = null;
            Server.Run(List(filter, (r, l) => list = l));
            return list;
        }

        private static int[] Ids(string filter) => Listed(filter).Select(t => t.id).ToArray();
    }
}
