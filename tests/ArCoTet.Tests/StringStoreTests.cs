/*
 * Tests the StringStore tree of folders and saved game strings. It covers the StringStoreOps edits
 * and the cases they refuse, the limits on path depth and tree size, and JSON persistence with its
 * own refusals. It also covers node ids derived from paths, the flat record form that sync works
 * with, the diffing of two flat trees into ops, and the label shown for a stored list. Most tests
 * start from NewStore. The legacy-root test builds its store without the protected root, so that
 * EnsureProtectedRoot has an old root to take over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ArCoTet.Tests
{
    public class StringStoreTests
    {
        /// <summary>
        /// Creates the protected TetCreator root that the tests' paths sit under.
        /// </summary>
        private static StringStore NewStore()
        {
            var store = new StringStore();
            StringStoreOps.EnsureProtectedRoot(store);
            return store;
        }

        /// <summary>
        /// Full paths of the direct entries under path, in the order List returns them.
        /// </summary>
        private static string[] Listed(StringStore store, string path) =>
            StringStoreOps.List(store, path).Select(n => n.FullPath).ToArray();

        [Fact]
        public void FolderAndGameAreCreatedRenamedMovedAndDeleted()
        {
            StringStore store = NewStore();
            StringStoreOps.CreateFolder(store, "TetCreator/week");
            store.Save("TetCreator/week/g1", "{\"t\":[]}");
            // Saving creates the missing parents, so new and new/deep become folders.
            store.Save("TetCreator/new/deep/g2", "{}");
            Assert.True(StringStoreOps.IsFolder(store, "TetCreator/new/deep"));

            // Rename takes only the new last segment, not a path.
            Assert.True(StringStoreOps.Rename(store, "TetCreator/week/g1", "first"));
            // Move takes the destination folder; the file keeps its name and becomes
            // TetCreator/first.
            Assert.True(StringStoreOps.Move(store, "TetCreator/week/first", "TetCreator"));
            Assert.True(StringStoreOps.Delete(store, "TetCreator/new"));

            // The emptied week folder stays, the moved file sits beside it, and the deleted new
            // subtree is gone.
            Assert.Equal(new[] { "TetCreator/week", "TetCreator/first" }, Listed(store, "TetCreator"));
            Assert.Equal("{\"t\":[]}", store.Load("TetCreator/first"));
            Assert.Null(store.Load("TetCreator/week/g1"));
            // Loading a folder path gives null, not content.
            Assert.Null(store.Load("TetCreator/week"));
            Assert.Equal(1, StringStoreOps.CountFiles(store));
        }

        [Fact]
        public void ProtectedRootCannotBeRenamedMovedOrDeletedAndALegacyRootIsTakenOver()
        {
            var store = new StringStore();
            // Hexcreator is the old root name; its content must end up under TetCreator.
            store.Save("Hexcreator/g", "{}");
            StringStoreOps.CreateFolder(store, "Other");
            Assert.True(StringStoreOps.EnsureProtectedRoot(store));
            Assert.Equal("{}", store.Load("TetCreator/g"));
            // The taken-over root gets the id derived from the path TetCreator, the same id any
            // store gives that folder.
            Assert.Equal(StringStoreIds.PathNodeId("TetCreator"), store.Root.Children.First(c => c.Name == "TetCreator").Id);

            Assert.False(StringStoreOps.Rename(store, "TetCreator", "Mine"));
            Assert.False(StringStoreOps.Move(store, "TetCreator", "Other"));
            // The form with leading and trailing slashes is refused as well.
            Assert.False(StringStoreOps.Delete(store, "/TetCreator/"));
            Assert.True(StringStoreOps.IsFolder(store, "TetCreator"));
        }

        [Theory]
        [InlineData("rename onto a sibling")]
        [InlineData("move onto a same-named entry")]
        [InlineData("move a folder into itself")]
        [InlineData("rename with a slash")]
        [InlineData("move into a file")]
        [InlineData("rename a missing entry")]
        public void ClashOrBadPathIsRefused(string edit)
        {
            StringStore store = NewStore();
            store.Save("TetCreator/a/x", "1");
            store.Save("TetCreator/a/y", "2");
            store.Save("TetCreator/x", "3");
            // Each case must fail and leave the store unchanged. Moving a/x into TetCreator
            // clashes with the existing TetCreator/x. Moving a/y into TetCreator/x fails because x
            // is a file.
            bool done = edit switch
            {
                "rename onto a sibling" => StringStoreOps.Rename(store, "TetCreator/a/x", "y"),
                "move onto a same-named entry" => StringStoreOps.Move(store, "TetCreator/a/x", "TetCreator"),
                "move a folder into itself" => StringStoreOps.Move(store, "TetCreator/a", "TetCreator/a"),
                "rename with a slash" => StringStoreOps.Rename(store, "TetCreator/a/x", "b/x"),
                "move into a file" => StringStoreOps.Move(store, "TetCreator/a/y", "TetCreator/x"),
                _ => StringStoreOps.Rename(store, "TetCreator/none", "z"),
            };
            Assert.False(done);
            Assert.Equal(new[] { "TetCreator/a/x", "TetCreator/a/y" }, Listed(store, "TetCreator/a"));
            Assert.Equal("3", store.Load("TetCreator/x"));
        }

        [Fact]
        public void FolderOverFileSaveOverFolderEmptyAndTooDeepPathsThrow()
        {
            StringStore store = NewStore();
            store.Save("TetCreator/g", "{}");
            // Twenty-one segments, d0 to d20. The next test shows that 20 levels are accepted, so
            // this path is one level past the limit.
            string deep = string.Join("/", Enumerable.Range(0, 21).Select(i => "d" + i));

            // A folder under a file, or a file over a folder, throws InvalidOperationException. An
            // empty path, or one made only of slashes, throws ArgumentException.
            Assert.Throws<InvalidOperationException>(() => StringStoreOps.CreateFolder(store, "TetCreator/g/sub"));
            Assert.Throws<InvalidOperationException>(() => store.Save("TetCreator", "{}"));
            Assert.Throws<ArgumentException>(() => StringStoreOps.CreateFolder(store, "//"));
            Assert.Throws<ArgumentException>(() => store.Save("", "{}"));
            Assert.Throws<InvalidOperationException>(() => store.Save(deep, "{}"));
            // None of the failed calls touched the existing file.
            Assert.Equal("{}", store.Load("TetCreator/g"));
        }

        [Fact]
        public void MoveThatWouldNestTooDeepIsRefused()
        {
            StringStore store = NewStore();
            // TetCreator plus d0 to d17 makes a folder 19 levels deep.
            string nineteen = "TetCreator/" + string.Join("/", Enumerable.Range(0, 18).Select(i => "d" + i));
            StringStoreOps.CreateFolder(store, nineteen);
            store.Save("TetCreator/pack/inner/g", "{}");
            // Moving pack would put g at 19 + 3 = 22 levels, so it is refused. Moving g alone ends
            // at 20 levels and is accepted.
            Assert.False(StringStoreOps.Move(store, "TetCreator/pack", nineteen));
            Assert.True(StringStoreOps.Move(store, "TetCreator/pack/inner/g", nineteen));
        }

        [Fact]
        public void JsonRoundTripKeepsTreeAndIdsAndRefusesBrokenText()
        {
            StringStore store = NewStore();
            // The content holds an escaped quote followed by a brace, which must stay plain text
            // through writing and reading.
            store.Save("TetCreator/a/g", "{\"msg\":\"\\\"}\"}");
            // Ids are assigned first, because the flattened keys are node ids and are compared
            // after the round trip.
            StringStoreIds.EnsureIds(store);

            var loaded = new StringStore();
            Assert.True(StringStoreJson.TryPopulateFromJson(StringStoreJson.ToJson(store), loaded, out string error), error);
            Assert.Equal(store.Load("TetCreator/a/g"), loaded.Load("TetCreator/a/g"));
            Assert.Equal(UserGamesFlatTree.Flatten(store).Keys.OrderBy(k => k), UserGamesFlatTree.Flatten(loaded).Keys.OrderBy(k => k));

            // A JSON value of the wrong shape and truncated text are both refused, and loaded
            // keeps what the successful load gave it.
            Assert.False(StringStoreJson.TryPopulateFromJson("[1]", loaded, out error));
            Assert.False(StringStoreJson.TryPopulateFromJson("{\"Root\":{", loaded, out error));
            Assert.Equal(store.Load("TetCreator/a/g"), loaded.Load("TetCreator/a/g"));
        }

        [Fact]
        public void ValidatorRejectsATreeTooDeepOrTooLarge()
        {
            var deep = new StringStore();
            StringStoreNode node = deep.Root;
            // A chain of 22 nested folders, built directly so that no operation can refuse it.
            for (int i = 0; i < 22; i++)
            {
                var child = new StringStoreNode("d" + i, true);
                node.Children.Add(child);
                node = child;
            }

            var wide = new StringStore();
            // Ten thousand files side by side. None is deep, but together they exceed the limit on
            // nodes visited.
            for (int i = 0; i < 10000; i++)
            {
                wide.Root.Children.Add(new StringStoreNode("g" + i, false) { Content = "" });
            }

            Assert.True(StringStoreValidator.Validate(deep).ExceedsDepthLimit);
            Assert.True(StringStoreValidator.Validate(wide).ExceedsVisitLimit);
            Assert.Throws<StringStoreLoadException>(() => StringStoreValidator.EnsureLoadableOrThrow(wide));
            // FromJson validates as well, so a tree that is too deep cannot come back in from
            // text.
            Assert.Throws<StringStoreLoadException>(() => StringStoreJson.FromJson(StringStoreJson.ToJson(deep)));
            // Inserting at index 8 places 80 '[' after {"Root": and closes them with 80 ']' and
            // '}'. The reader refuses this and names the nesting in its error.
            var nested = new StringBuilder("{\"Root\":").Insert(8, "[", 80).Append(']', 80).Append('}').ToString();
            Assert.False(StringStoreJson.TryPopulateFromJson(nested, new StringStore(), out string error));
            Assert.Contains("nesting", error);
        }

        [Fact]
        public void FolderIdsFollowThePathUnlessTaken()
        {
            // Two separate stores that create the same path give the folder the same id, because
            // the id comes from the path.
            StringStore a = NewStore();
            StringStore b = NewStore();
            StringStoreOps.CreateFolder(a, "TetCreator/week");
            StringStoreOps.CreateFolder(b, "TetCreator/week");
            Assert.Equal(UserGamesFlatTree.Flatten(a).Keys.OrderBy(k => k), UserGamesFlatTree.Flatten(b).Keys.OrderBy(k => k));

            // After the rename, the folder now called old still holds week's path id, so the new
            // week gets another id. Root, old and week make 3 records.
            StringStoreOps.Rename(a, "TetCreator/week", "old");
            StringStoreOps.CreateFolder(a, "TetCreator/week");
            Assert.Equal(3, UserGamesFlatTree.Flatten(a).Count);
        }

        [Fact]
        public void FlatTreeRoundTripsAndAppliesOps()
        {
            StringStore store = NewStore();
            store.Save("TetCreator/a/g", "{}");
            store.Save("TetCreator/h", "{\"x\":1}");
            // Build turns the flat records back into a store, and flattening that store must give
            // matching records under the same keys.
            Dictionary<string, SyncNodeRecord> flat = UserGamesFlatTree.Flatten(store);
            Dictionary<string, SyncNodeRecord> again = UserGamesFlatTree.Flatten(UserGamesFlatTree.Build(flat));
            Assert.All(flat, p => Assert.True(p.Value.SameContentAs(again[p.Key])));
            Assert.Equal(flat.Count, again.Count);

            string folderA = flat.Values.Single(r => r.Name == "a").NodeId;
            // After deleting folder a, adding a server node whose parent is unknown, and applying
            // a server deletion of h, Build leaves only the empty root. g lost its parent with a,
            // and the orphan is dropped.
            UserGamesFlatTree.ApplyOp(flat, SyncOp.Delete(folderA, 1));
            UserGamesFlatTree.ApplyServerNode(flat, new SyncNodeRecord { NodeId = "orphan", ParentId = "gone", Name = "o" });
            UserGamesFlatTree.ApplyServerNode(flat, new SyncNodeRecord { NodeId = flat.Values.Single(r => r.Name == "h").NodeId, Deleted = true });
            StringStore built = UserGamesFlatTree.Build(flat);
            Assert.Equal(new[] { "TetCreator" }, Listed(built, ""));
            Assert.Empty(Listed(built, "TetCreator"));
        }

        [Fact]
        public void DiffRecordsOnlyChangesParentsFirstAndDeletesChildrenFirst()
        {
            StringStore store = NewStore();
            store.Save("TetCreator/a/g", "{}");
            store.Save("TetCreator/h", "{}");
            Dictionary<string, SyncNodeRecord> before = UserGamesFlatTree.Flatten(store);

            store.Save("TetCreator/n/m/new", "{}");
            StringStoreOps.Delete(store, "TetCreator/a");
            store.Save("TetCreator/h", "{\"x\":2}");
            // Each op is stamped with the change time 5.
            List<SyncOp> ops = UserGamesChangeRecorder.DiffTree(before, UserGamesFlatTree.Flatten(store), 5);

            // The changed h comes first, then the new nodes parent before child (n, m, new), then
            // the deletions child before parent (g, then a). Unchanged nodes give no op. Delete
            // ops carry no name, so their names are looked up in before.
            Assert.Equal(new[] { "upsert_node h", "upsert_node n", "upsert_node m", "upsert_node new", "delete_node g", "delete_node a" },
                ops.Select(o => o.Kind + " " + (o.Name ?? before[o.NodeId].Name)));
            Assert.All(ops, o => Assert.Equal(5, o.ChangedAt));

            var oldSettings = JObject.Parse("{\"LanguageCode\":\"en\",\"CurrentGameLevel\":2}");
            var newSettings = JObject.Parse("{\"LanguageCode\":\"de\",\"CurrentGameLevel\":2,\"ShareFormat\":1}");
            // Only new or changed keys give an op: LanguageCode en to de and the added
            // ShareFormat, but not the unchanged level.
            Assert.Equal(new[] { "LanguageCode=de", "ShareFormat=1" },
                UserGamesChangeRecorder.DiffSettings(oldSettings, newSettings, 5).Select(o => o.Key + "=" + o.Value));
        }

        [Theory]
        [InlineData(GameShareFormat.Classic)]
        [InlineData(GameShareFormat.Base64Url)]
        public void StoredListShowsAsAListWithItsCountInEitherFormat(GameShareFormat format)
        {
            var list = new GameList();
            list.games.Add(new Game { t = new[] { new[] { 4 } }, s = new[] { new[] { 0, 0, 2 } } });
            list.games.Add(new Game { t = new[] { new[] { 5 } }, s = new[] { new[] { 1, 0, 3 } } });
            StringStore store = NewStore();
            // The two-game list is stored as the file week, serialized in the format under test.
            store.Save("TetCreator/week", GameRecordIo.SerializeList(list, format));

            string raw = store.Load("TetCreator/week");
            UserGamesEntryKind kind = UserGamesEntryDisplay.Classify(false, raw);
            // The row label puts the number of games found in the stored text in front of the
            // name, giving [2] week in both formats.
            Assert.Equal("[2] week", UserGamesEntryDisplay.FormatRowLabel("week", kind, UserGamesEntryDisplay.TryCountGamesInList(raw)));
        }
    }
}
