/*
 * Lets a member build a manual competition round from records saved under their own "TetCreator"
 * folder. Open resets the dialog state and walks that folder tree into savedGames, and BuildBody
 * draws one row per saved record. The shared selected list keeps the pick order and drives the row
 * numbering, the row colours and the order of the final playlist. On Create, each picked path is
 * loaded from the store and expanded into one flat game list, then sent with the title and the
 * chosen duration. BuildBody shows nothing until Open has set a tournament.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using TMPro;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Creator-only manual add dialog: the member picks games (and game lists) they saved in the
    /// Creator, names the round and sets its duration - no opponent to pair with.
    /// </summary>
    public sealed class ManualCompetitionPresenter : TournamentDialogBase
    {
        /// <summary>
        /// Caps how many records can be picked, not how many games they hold: a GameList with five
        /// tasks counts as one item here but adds five games to the playlist.
        /// </summary>
        public const int MaxItems = 20;

        /// <summary>One saved TetCreator entry: either a single game or a filled GameList.</summary>
        public readonly struct SavedItem
        {
            public readonly string Path;
            public readonly string Label;
            public readonly int TaskCount;
            public readonly bool IsList;

            public SavedItem(string path, string label, int taskCount, bool isList)
            {
                Path = path;
                Label = label;
                TaskCount = taskCount;
                IsList = isList;
            }

            public string RowText()
            {
                // Example: a list labelled "Sets/Easy" with 5 tasks shows "Sets/Easy (5)". A
                // single game, or a list whose count is 0, shows only its label.
                return IsList && TaskCount > 0 ? Label + " (" + TaskCount + ")" : Label;
            }
        }

        TournamentApi.Tournament tournament;
        bool saving;
        string title = "";
        /// <summary>
        /// Index into TournamentFormat.ManualDurationHours; CreateRoutine clamps it into that
        /// array's range before reading the hours.
        /// </summary>
        int durationIndex = 3;
        /// <summary>
        /// Holds store paths in the order they were picked; that position gives the "1.", "2." row
        /// prefixes and the game order sent to the server.
        /// </summary>
        readonly List<string> selected = new List<string>();
        List<SavedItem> savedGames = new List<SavedItem>();

        public ManualCompetitionPresenter(DispatcherScript dispatcher, TournamentUi owner)
            : base(dispatcher, owner, "ManualCompetitionRoot", TournamentUi.ManualSortingOrder)
        {
        }

        protected override string Title => HexLocalization.Get("tournament.manual.title");

        public void Open(TournamentApi.Tournament target)
        {
            if (target == null)
                return;
            tournament = target;
            title = "";
            selected.Clear();
            saving = false;
            // Saved games live in this member's own game store.
            savedGames = CollectSavedGames(disp?.MyUserConf?.MyUserGames);
            OpenDialog();
        }

        /// <summary>Lists the member's saved games and GameLists below the Creator's personal folder.</summary>
        public static List<SavedItem> CollectSavedGames(StringStore store)
        {
            var acc = new List<SavedItem>();
            if (store == null)
                return acc;
            // Starts with an empty prefix so that top-level entries get a label with no leading
            // slash.
            Collect(store, "TetCreator", "", acc);
            return acc;
        }

        static void Collect(StringStore store, string folder, string prefix, List<SavedItem> acc)
        {
            var entries = StringStoreOps.List(store, folder);
            if (entries == null)
                return;

            foreach (var entry in entries)
            {
                // Example: entry "Easy" inside folder label "Sets" becomes "Sets/Easy". A folder
                // passes its own label down as the prefix, so nested names build up into full
                // paths.
                var label = string.IsNullOrEmpty(prefix) ? entry.Name : prefix + "/" + entry.Name;
                if (entry.IsFolder)
                {
                    Collect(store, entry.FullPath, label, acc);
                    continue;
                }

                // Only files are added; folders contribute nothing themselves except the records
                // found inside them.
                DescribeFile(store, entry.FullPath, out var taskCount, out var isList);
                acc.Add(new SavedItem(entry.FullPath, label, taskCount, isList));
            }
        }

        /// <summary>Counts the games inside a saved record - one per GameList task, or 1.</summary>
        static void DescribeFile(StringStore store, string path, out int taskCount, out bool isList)
        {
            // These defaults stay in place for an empty, unreadable or single-game record, so such
            // a file is listed as one game. Only a decoded GameList sets isList and its real
            // count.
            taskCount = 1;
            isList = false;
            var raw = store?.Load(path);
            if (string.IsNullOrEmpty(raw))
                return;

            GameList list;
            if (!GameRecordIo.TryDeserializeRecord(raw, out _, out list, out _))
                return;
            if (list == null)
                return;

            isList = true;
            taskCount = list.Count;
        }

        /// <summary>
        /// Decodes one saved record into its games, expanding a GameList into all of its tasks.
        /// A list with a missing task is rejected.
        /// </summary>
        public static bool TryExpandRecord(string raw, out List<Game> games, out string error)
        {
            games = null;

            if (!GameRecordIo.TryDeserializeRecord(raw, out var game, out var list, out error))
            {
                return false;
            }

            // A decoded GameList takes precedence over the single-game output.
            if (list != null)
            {
                games = new List<Game>(list.Count);
                for (var i = 0; i < list.Count; i++)
                {
                    var task = list.GetGameAt(i);
                    if (task == null)
                    {
                        // One missing task rejects the whole list, and no partial result is
                        // returned.
                        games = null;
                        error = HexLocalization.Get("gamelist.empty");
                        return false;
                    }
                    games.Add(task);
                }
                error = null;
                // A list with no tasks returns false with a null error, so the selection that
                // contains it fails at that index.
                return games.Count > 0;
            }

            if (game == null)
            {
                error = HexLocalization.Get("clipboard.no_arcohex");
                return false;
            }

            games = new List<Game> { game };
            error = null;
            return true;
        }

        /// <summary>
        /// Expands every picked record into one flat playlist in the order they were picked.
        /// </summary>
        public static bool TryExpandSelection(
            IList<string> rawRecords,
            out List<Game> games,
            out int failedIndex,
            out string error)
        {
            games = new List<Game>();
            failedIndex = -1;
            error = null;
            // No records counts as success with an empty list; CreateRoutine then reports that
            // games must be picked.
            if (rawRecords == null || rawRecords.Count == 0)
                return true;

            for (var i = 0; i < rawRecords.Count; i++)
            {
                // Stops at the first record that cannot be expanded, drops the games already
                // collected and reports that record's position.
                if (!TryExpandRecord(rawRecords[i], out var expanded, out error))
                {
                    failedIndex = i;
                    games = null;
                    return false;
                }
                games.AddRange(expanded);
            }
            return true;
        }

        protected override void BuildFooter()
        {
            AddFooterButton(HexLocalization.Get("tournament.manual.create"),
                () => { if (!saving) Run(CreateRoutine()); });
            AddFooterButton(HexLocalization.Get("tournament.cancel"), Close);
        }

        protected override void BuildBody()
        {
            if (tournament == null)
                return;

            AddText(tournament.name, true, fontScale: 1.0f);

            var nameField = AddTextField(
                HexLocalization.Get("tournament.manual.name"), title, 128);
            // Keeps the typed name in the title field, which is passed back as the field's
            // starting text whenever the body is built again.
            nameField.onValueChanged.AddListener(v => title = v);

            var durations = new List<string>();
            foreach (var hours in TournamentFormat.ManualDurationHours)
                durations.Add(TournamentFormat.DurationLabel(hours));
            AddDropdown(
                HexLocalization.Get("tournament.manual.duration"),
                durations,
                durationIndex,
                i => durationIndex = i);

            AddSectionTitle(HexLocalization.Format(
                "tournament.manual.games",
                "count", selected.Count.ToString(),
                "max", MaxItems.ToString()));

            if (savedGames.Count == 0)
            {
                AddText(HexLocalization.Get("tournament.manual.no_games"), false, 2, 1f, null, TextAlignmentOptions.MidlineLeft);
                return;
            }

            foreach (var game in savedGames)
            {
                var captured = game.Path;
                // The row's position in selected gives its number: the first pick shows "1.  ",
                // and unpicked rows get no prefix and the grey background.
                var order = selected.IndexOf(game.Path);
                var picked = order >= 0;
                var prefix = picked ? (order + 1) + ".  " : "";

                AddListRow(
                    prefix + game.RowText(), null,
                    onClick: () => ToggleGame(captured),
                    background: picked ? new Color(0.7f, 0.9f, 0.62f) : new Color(0.82f, 0.84f, 0.82f));
            }
        }

        void ToggleGame(string path)
        {
            // Remove succeeds only for a path that is already picked, so clicking it again unpicks
            // it and renumbers the later picks. The limit is checked only when adding.
            if (selected.Remove(path))
            {
                RebuildBody();
                return;
            }

            if (selected.Count >= MaxItems)
            {
                SetStatus(HexLocalization.Format("tournament.manual.too_many", "max", MaxItems.ToString()), true);
                return;
            }

            selected.Add(path);
            SetStatus("", false);
            RebuildBody();
        }

        IEnumerator CreateRoutine()
        {
            if (selected.Count == 0)
            {
                SetStatus(HexLocalization.Get("tournament.manual.pick_games"), true);
                yield break;
            }

            var store = disp?.MyUserConf?.MyUserGames;
            var raws = new List<string>(selected.Count);
            // Raw texts are loaded in the same order as selected, so the failing index reported
            // later maps straight back to a path.
            foreach (var path in selected)
                raws.Add(store?.Load(path));

            if (!TryExpandSelection(raws, out var games, out var failedIndex, out var expandError))
            {
                // The range check falls back to an empty name if the index does not match a picked
                // path.
                var failed = failedIndex >= 0 && failedIndex < selected.Count ? selected[failedIndex] : "";
                SetStatus(HexLocalization.Format("tournament.manual.unreadable", "name", failed), true);
                yield break;
            }
            if (games == null || games.Count == 0)
            {
                SetStatus(HexLocalization.Get("tournament.manual.pick_games"), true);
                yield break;
            }

            // Set only after local validation has passed, and cleared once the request returns,
            // whether it succeeded or failed.
            saving = true;
            SetStatus(HexLocalization.Get("tournament.saving"), false);

            ApiResult result = null;
            var hours = TournamentFormat.ManualDurationHours[
                Mathf.Clamp(durationIndex, 0, TournamentFormat.ManualDurationHours.Length - 1)];
            yield return TournamentApi.CreateManualCompetition(
                tournament.id,
                title,
                hours,
                games,
                r => result = r);
            saving = false;

            if (result == null || !result.Success)
            {
                SetStatus(TournamentFormat.ApiErrorText(result), true);
                yield break;
            }

            // The dialog closes before the refresh starts, so the list reload runs while the
            // dialog is already gone.
            Close();

            // Refresh the list, and the detail page if it is showing this tournament.
            yield return ui.RefreshCompetitionsRoutine();
            // The detail view is reloaded only if it is currently open.
            if (ui.Detail.IsOpen)
                ui.Detail.Reload();
        }
    }
}
