/*
 * Tests UserConf, which holds the local settings, saved games and total score, across simulated
 * restarts. It also tests the UserSyncSession that records local changes as pending ops for the
 * server. Repeated edits must merge into one op per setting or node, while score additions stay
 * separate. A server answer must update local state and drop the ops it acknowledged, and unsent
 * ops must come back when the session is reopened after a restart.
 */
using System.Linq;
using Assets.Scripts.Conf;
using Xunit;

namespace ArCoTet.Tests
{
    public class UserConfTests
    {
        /// <summary>
        /// Loads settings and games into the shared instance, as a launch does.
        /// </summary>
        private static UserConf LoadGuest()
        {
            UserConf conf = UserConf.Instance;
            conf.LoadGameSettings();
            conf.LoadUserGames();
            return conf;
        }

        /// <summary>
        /// Renders each op as its kind, its key or name, and its value, content or delta. A score
        /// op has neither key nor name, so it shows an empty middle field, as in "add_score  2".
        /// </summary>
        private static string[] PendingOps(UserSyncSession session) =>
            session.Pending.Select(o => o.Kind + " " + (o.Key ?? o.Name) + " " + (o.Value?.ToString() ?? o.Content ?? o.Delta?.ToString())).ToArray();

        [Fact]
        public void GuestSettingsGamesAndScoreSurviveARestart() => Sandbox.Restarts(static () =>
        {
            UserConf conf = LoadGuest();
            conf.MyGameSettings.LanguageCode = "de";
            conf.MyGameSettings.CurrentGameLevel = 4;
            conf.SaveGameSettings();
            conf.MyUserGames.Save("TetCreator/week/g1", "{\"t\":[[1,2,3]]}");
            conf.SaveUserGames();
            // Two additions, 7 + 5, give the total of 12 read after the restart.
            conf.AddScore(7);
            conf.AddScore(5);
        }, static () =>
        {
            UserConf conf = LoadGuest();
            Assert.Equal("de", conf.MyGameSettings.LanguageCode);
            Assert.Equal(4, conf.MyGameSettings.CurrentGameLevel);
            // The loaded settings are the same instance that GameSettings.Standard returns.
            Assert.Same(conf.MyGameSettings, GameSettings.Standard());
            Assert.Equal("{\"t\":[[1,2,3]]}", conf.MyUserGames.Load("TetCreator/week/g1"));
            Assert.Equal(12, conf.GetTotalScoreValue());

            // Only the stored score is cleared; after the reload the total is 0 while the settings
            // stay.
            conf.ClearLocalTotalScoreKey();
            conf.ReloadLocalState();
            Assert.Equal(0, conf.GetTotalScoreValue());
            Assert.Equal("de", conf.MyGameSettings.LanguageCode);
        });

        [Fact]
        public void SessionRecordsMergedOpsAppliesAnAnswerAndKeepsUnsentOpsAcrossARestart() => Sandbox.Restarts(static () =>
        {
            UserConf conf = LoadGuest();
            conf.MyGameSettings.SoundEffectsVolumePercent = 30;
            // The volume change made before Open does not show up among the pending ops.
            UserSyncSession session = UserSyncSession.Open(conf, 42, "arcotet", false);

            conf.MyGameSettings.LanguageCode = "de";
            conf.SaveGameSettings();
            conf.MyGameSettings.LanguageCode = "fr";
            conf.SaveGameSettings();
            conf.MyUserGames.Save("TetCreator/g1", "{\"a\":1}");
            conf.SaveUserGames();
            conf.MyUserGames.Save("TetCreator/g1", "{\"a\":2}");
            conf.SaveUserGames();
            conf.AddScore(2);
            conf.AddScore(3);
            // The two language saves merge into one op set to fr, and the two game saves merge
            // into one upsert with the last content. The root folder gets its own upsert, and the
            // score ops stay separate as 2 and 3.
            Assert.Equal(new[]
            {
                "set_setting LanguageCode fr", "upsert_node TetCreator ", "upsert_node g1 {\"a\":2}", "add_score  2", "add_score  3"
            }, PendingOps(session));

            // The server took the first two ops and answers with its state.
            string root = StringStoreIds.PathNodeId("TetCreator");
            var answer = new SyncResponseDto { Version = 9, TotalScore = 100 };
            answer.Nodes.Add(new SyncNodeRecord { NodeId = root, Name = "TetCreator", IsFolder = true, Version = 8 });
            answer.Nodes.Add(new SyncNodeRecord { NodeId = "s1", ParentId = root, Name = "fromServer", Content = "{}", Version = 9 });
            answer.Settings.Add(new SyncSettingRecord { Key = "LanguageCode", Value = "fr", Version = 8 });
            answer.Settings.Add(new SyncSettingRecord { Key = "CurrentGameLevel", Value = 6, Version = 9 });
            // TakeBatch(2) takes the setting and root ops, and their ids are passed as
            // acknowledged.
            Assert.False(session.ApplyResponse(answer, session.TakeBatch(2).Select(o => o.OpId).ToList(), 0, conf));

            // SinceVersion follows the answer's version 9, and three ops remain. The server's
            // level 6 and node come in, while the local volume of 30 is kept.
            Assert.Equal(9, session.SinceVersion);
            Assert.Equal(3, session.PendingCount);
            Assert.Equal(6, conf.MyGameSettings.CurrentGameLevel);
            Assert.Equal(30, conf.MyGameSettings.SoundEffectsVolumePercent);
            // The server's 100 plus the still unsent additions 2 and 3 give 105.
            Assert.Equal(105, conf.GetTotalScoreValue());
            Assert.Equal("{}", conf.MyUserGames.Load("TetCreator/fromServer"));
            // g1 is still pending, so its local content wins over the absence of g1 in the answer.
            Assert.Equal("{\"a\":2}", conf.MyUserGames.Load("TetCreator/g1"));
        }, static () =>
        {
            // Loaded without a session, none of the first launch's session data shows: the
            // language is en, there is no g1, and the score is 0.
            UserConf conf = LoadGuest();
            Assert.Equal("en", conf.MyGameSettings.LanguageCode);
            Assert.Null(conf.MyUserGames.Load("TetCreator/g1"));
            Assert.Equal(0, conf.GetTotalScoreValue());

            // Reopening with the same arguments brings back the three unsent ops and the state
            // that the answer had applied.
            UserSyncSession session = UserSyncSession.Open(conf, 42, "arcotet", false);
            Assert.Equal(new[] { "upsert_node g1 {\"a\":2}", "add_score  2", "add_score  3" }, PendingOps(session));
            Assert.Equal(6, conf.MyGameSettings.CurrentGameLevel);
            Assert.Equal("fr", conf.MyGameSettings.LanguageCode);
            Assert.Equal(105, conf.GetTotalScoreValue());
            Assert.Equal("{\"a\":2}", conf.MyUserGames.Load("TetCreator/g1"));
        });

        [Fact]
        public void FirstAnswerWithoutSettingsQueuesTheLocalOnesAndATakeoverOnlyDropsTheSentOps() => Sandbox.Run(static () =>
        {
            UserConf conf = UserConf.Instance;
            conf.LoadGameSettings();
            foreach (bool takenOver in new[] { false, true })
            {
                UserSyncSession session = UserSyncSession.Open(conf, takenOver ? 8 : 7, "arcotet", false);
                conf.AddScore(4);
                // The answer carries no settings. On a normal answer, the local LanguageCode is
                // queued as a set_setting op and the total becomes the server's 50.
                var answer = new SyncResponseDto { Version = 1, TotalScore = 50, SessionTakenOver = takenOver };

                // When the answer reports a takeover, the call returns false, no settings op is
                // queued, and the total stays at the local 4 instead of taking the server's 50.
                Assert.Equal(!takenOver, session.ApplyResponse(answer, session.TakeBatch(10).Select(o => o.OpId).ToList(), 0, conf));
                Assert.Equal(!takenOver, session.Pending.Any(o => o.Kind == "set_setting" && o.Key == "LanguageCode"));
                Assert.Equal(takenOver ? 4 : 50, conf.GetTotalScoreValue());
            }
        });
    }
}
