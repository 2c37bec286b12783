/*
 * Shows one tournament fetched by id: a header row, description, generation and prize summaries,
 * player actions, owner tools, competition history and, for owners, the member list. Open stores
 * the id and clears the old detail before loading, and LoadRoutine fills detail, updates the title
 * and rebuilds the body. Each action button runs one API call and then AfterChange, which on
 * success refreshes the owner UI's competition list and then reloads this detail, and on failure
 * only shows the error. The Title getter follows the loaded tournament's name, so LoadRoutine
 * writes it to the label after every load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.TournamentApi;
using Assets.Scripts.Conf;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Detail dialog for a single tournament, reached through its id and backed by the Detail
    /// returned from TournamentApi.Get.
    /// </summary>
    public sealed class TournamentDetailPresenter : TournamentDialogBase
    {
        /// <summary>
        /// Id that every load and action routine sends to the API; set only by Open.
        /// </summary>
        private int tournamentId;
        private Detail detail;
        private bool loading;

        public TournamentDetailPresenter(DispatcherScript dispatcher, TournamentUi owner)
            : base(dispatcher, owner, "TournamentDetailRoot", TournamentUi.DetailSortingOrder)
        {
        }

        protected override string Title =>
            detail?.tournament == null
                ? HexLocalization.Get("tournament.detail.title")
                : detail.tournament.name;

        /// <summary>
        /// Ids of zero or less are ignored and leave the dialog unchanged. detail is cleared so the
        /// previous tournament is not shown while the new one loads.
        /// </summary>
        public void Open(int id)
        {
            if (id <= 0) return;
            tournamentId = id;
            detail = null;
            OpenDialog();
            Reload();
        }

        /// <summary>
        /// Public so other dialogs can ask for a fresh copy; it does nothing while the dialog is
        /// closed.
        /// </summary>
        public void Reload()
        {
            if (!IsOpen) return;
            Run(LoadRoutine());
        }

        private IEnumerator LoadRoutine()
        {
            loading = true;
            RebuildBody();
            ApiResult result = null;
            Detail loaded = null;
            yield return TournamentApi.Get(tournamentId, (r, d) =>
            {
                result = r;
                loaded = d;
            });
            loading = false;
            detail = loaded;
            // The title depends on the loaded name, so it is refreshed here rather than only when
            // the dialog opens.
            if (titleLabel != null) titleLabel.text = Title;
            // A successful load clears any earlier error; a failed one shows the API error and
            // leaves detail null.
            SetStatus(loaded == null ? TournamentFormat.ApiErrorText(result) : "",
                loaded == null);
            RebuildBody();
        }

        protected override void BuildFooter()
        {
            AddFooterButton(HexLocalization.Get("dialog.close"), Close);
        }

        protected override void BuildBody()
        {
            // The loading line is shown only when nothing is loaded yet; during a reload after an
            // action, the existing detail stays on screen.
            if (loading && detail == null)
            {
                AddText(HexLocalization.Get("tournament.loading"), false, 1, 1f);
                return;
            }
            var t = detail?.tournament;
            // After a failed load the body stays empty apart from the status line.
            if (t == null) return;
            AddListRow(
                t.name,
                TournamentFormat.SummaryLine(t),
                null,
                t.prize_image_url ?? "",
                t.prize_collectible_code);
            if (!string.IsNullOrEmpty(t.description))
                AddWrappedText(t.description, false);
            AddWrappedText(TournamentFormat.GenerationSummary(t), false);
            // The tournament's own prize name wins, and the collectible name is the fallback; with
            // neither, no prize line is drawn.
            string prize = !string.IsNullOrEmpty(t.prize_name)
                ? t.prize_name
                : t.prize_collectible_name;
            if (!string.IsNullOrEmpty(prize))
                AddWrappedText(HexLocalization.Format("tournament.detail.prize", "name", prize),
                    false);

            BuildPlayerActions(t);
            if (t.is_owner) BuildOwnerSection(t);
            BuildHistory();
            if (t.is_owner) BuildMembers(t);
        }

        private void BuildPlayerActions(Tournament t)
        {
            // Inactive tournaments get no subscribe, unhide or cancel controls.
            if (!t.active) return;
            var row = AddRow("SubscribeRow");
            AddButton(row,
                HexLocalization.Get(t.subscribed ? "tournament.unsubscribe"
                    : "tournament.subscribe"),
                () => Run(SubscriptionRoutine(!t.subscribed)),
                true);
            if (t.IsHidden)
            {
                AddWrappedText(TournamentFormat.HiddenUntilLabel(t.hidden_until), false);
                AddButton(row, HexLocalization.Get("tournament.unhide"),
                    () => Run(UnhideRoutine()), true);
            }
            // The cancel row appears only while the current competition is open or in progress.
            HistoryItem running = RunningCompetition(t);
            if (running != null)
            {
                var cancelRow = AddRow("CancelRow");
                // The id is copied into a local so the lambda keeps it.
                int cid = running.competition_id;
                AddButton(cancelRow, HexLocalization.Get("tournament.cancel_current"),
                    () => Run(CancelCurrentRoutine(cid)), true);
            }
        }

        /// <summary>
        /// Looks up the history entry whose id matches current_competition_id and returns it only
        /// if its status is open or in_progress. The first match decides: a matching entry with
        /// status completed returns null without looking further, and no history or a current id of
        /// zero or less also gives null.
        /// </summary>
        private HistoryItem RunningCompetition(Tournament t)
        {
            if (detail?.history == null || t.current_competition_id <= 0) return null;
            foreach (var h in detail.history)
            {
                if (h.competition_id == t.current_competition_id)
                    return h.status == "open" || h.status == "in_progress" ? h : null;
            }
            return null;
        }

        private void BuildOwnerSection(Tournament t)
        {
            AddSectionTitle(HexLocalization.Get("tournament.detail.manage"));
            var editRow = AddRow("OwnerRow1");
            AddButton(editRow, HexLocalization.Get("tournament.edit"),
                () => ui.Editor.Open(t), true);
            // Adding a competition by hand is offered only for manual tournaments that are active.
            if (t.IsManual && t.active)
                AddButton(editRow, HexLocalization.Get("tournament.add_competition"),
                    () => ui.Manual.Open(t), true);

            // The invite section needs both a private tournament and a non-empty invite code.
            if (t.IsPrivate && !string.IsNullOrEmpty(t.invite_code))
            {
                AddText(HexLocalization.Format("tournament.invite_code", "code", t.invite_code),
                    true, 1, 1.15f);
                var inviteRow = AddRow("InviteRow");
                AddButton(inviteRow, HexLocalization.Get("tournament.invite_qr"),
                    () => ui.ShowInviteQr(t), true);
                AddButton(inviteRow, HexLocalization.Get("tournament.invite_copy"), () =>
                {
                    // The clipboard result decides both the status text and whether it is shown as
                    // an error.
                    bool copied = PlatformGameIO.CopyPayloadToClipboard(
                        TournamentFormat.BuildInviteUrl(
                            "https://games.example/arcotet/play/current", t.invite_code));
                    SetStatus(HexLocalization.Get(copied
                            ? "tournament.invite_copied"
                            : "tournament.error.generic"),
                        !copied);
                }, true);
                AddButton(inviteRow, HexLocalization.Get("tournament.invite_regenerate"),
                    () => Run(RegenerateRoutine()), true);
            }

            var activationRow = AddRow("OwnerRow3");
            // One button toggles activation, and its label and the requested state both come from
            // t.active.
            AddButton(activationRow,
                HexLocalization.Get(t.active ? "tournament.deactivate" : "tournament.activate"),
                () => Run(SetActiveRoutine(!t.active)), true);
        }

        private void BuildHistory()
        {
            AddSectionTitle(HexLocalization.Get("tournament.detail.history"));
            // An empty history shows a placeholder line in place of rows.
            if (detail.history.Count == 0)
            {
                AddText(HexLocalization.Get("tournament.detail.no_history"), false, 1, 1f);
                return;
            }
            foreach (var item in detail.history)
            {
                // End times are converted to local time and shown to the minute; entries without
                // one get an empty subtitle.
                string subtitle = item.ends_at.HasValue
                    ? HexLocalization.Format("tournament.detail.ends",
                        "date", item.ends_at.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
                    : "";
                AddListRow(TournamentFormat.HistoryLine(item), subtitle, null,
                    null, null, null, null, StatusColor(item.status));
            }
        }

        private void BuildMembers(Tournament t)
        {
            // Without a members list the whole section, title included, is left out.
            if (detail.members == null) return;
            AddSectionTitle(HexLocalization.Format(
                "tournament.detail.members", "count", detail.members.Count.ToString()));
            // Every member line is formatted against the same history length.
            int historyLength = detail.history.Count;
            foreach (var raw in detail.members)
            {
                var member = raw;
                string state = HexLocalization.Get(member.subscribed
                    ? "tournament.subscribed"
                    : "tournament.unsubscribed");
                // The owner's row is found by exact ordinal name match and gets no remove action.
                bool owner = string.Equals(member.name, t.owner_name,
                    StringComparison.Ordinal);
                AddListRow(
                    TournamentFormat.MemberLine(member, historyLength),
                    state,
                    null,
                    null,
                    null,
                    owner ? null : HexLocalization.Get("tournament.member_remove"),
                    owner ? null : (Action)(() => Run(RemoveMemberRoutine(member.app_player_id))));
            }
        }

        /// <summary>
        /// Maps a competition status to a row tint: completed gets its own, open and in_progress
        /// share one, cancelled and missed share one, and any other status gets the default.
        /// </summary>
        private static Color StatusColor(string status)
        {
            switch (status)
            {
                case "completed":
                    return new Color(0.70f, 0.90f, 0.62f, 1f);
                case "in_progress":
                case "open":
                    return new Color(0.88f, 0.95f, 0.70f, 1f);
                case "cancelled":
                case "missed":
                    return new Color(0.85f, 0.80f, 0.78f, 1f);
                default:
                    return new Color(0.82f, 0.84f, 0.82f, 1f);
            }
        }

        /// <summary>
        /// A null or unsuccessful result shows the error and stops. On success the owner UI's
        /// competitions are refreshed first, then this detail reloads so buttons reflect the new
        /// state.
        /// </summary>
        private IEnumerator AfterChange(ApiResult result)
        {
            if (result == null || !result.Success)
            {
                SetStatus(TournamentFormat.ApiErrorText(result), true);
                yield break;
            }
            yield return ui.RefreshCompetitionsRoutine();
            yield return LoadRoutine();
        }

        private IEnumerator SubscriptionRoutine(bool subscribe)
        {
            ApiResult result = null;
            // Subscribe and Unsubscribe report through different callback shapes; only the
            // ApiResult is kept.
            if (subscribe)
                yield return TournamentApi.Subscribe(tournamentId, (r, _) => result = r);
            else
                yield return TournamentApi.Unsubscribe(tournamentId, r => result = r);
            yield return AfterChange(result);
        }

        private IEnumerator UnhideRoutine()
        {
            ApiResult result = null;
            yield return TournamentApi.Unhide(tournamentId, (r, _) => result = r);
            yield return AfterChange(result);
        }

        private IEnumerator CancelCurrentRoutine(int competitionId)
        {
            ApiResult result = null;
            yield return CompetitionApi.Cancel(competitionId, r => result = r);
            yield return AfterChange(result);
        }

        private IEnumerator RegenerateRoutine()
        {
            ApiResult result = null;
            yield return TournamentApi.RegenerateInvite(tournamentId, (r, _) => result = r);
            yield return AfterChange(result);
        }

        private IEnumerator SetActiveRoutine(bool active)
        {
            ApiResult result = null;
            // Activation goes through Update with a Draft that sets only active, while
            // deactivation has its own call.
            if (active)
                yield return TournamentApi.Update(tournamentId,
                    new Draft { active = true }, (r, _) => result = r);
            else
                yield return TournamentApi.Deactivate(tournamentId, (r, _) => result = r);
            yield return AfterChange(result);
        }

        private IEnumerator RemoveMemberRoutine(int appPlayerId)
        {
            ApiResult result = null;
            yield return TournamentApi.RemoveMember(tournamentId, appPlayerId,
                r => result = r);
            yield return AfterChange(result);
        }
    }
}
