/*
 * Runs a dialog for joining a tournament by code, in two modes: a plain form where the user types
 * a code, and an invite view that first fetches a preview of the tournament behind a given code.
 * Open and OpenInvite reset the shared flags and bump inviteRequest before opening. BuildBody then
 * picks the loading, invite or form layout from inviteMode, loadingInvite and invite.
 * LoadInviteRoutine and JoinRoutine wait for connectivity and retry on network errors until the
 * dialog closes or, for the preview, until a newer request replaces it. A successful join closes
 * the dialog, refreshes competitions and opens the tournament's detail view.
 */
using System.Collections;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>Join by invite code.</summary>
	public sealed class TournamentJoinPresenter : TournamentDialogBase
	{
		private bool joining;
		private bool inviteMode;
		private bool loadingInvite;
		private TMP_InputField codeField;
		private Button cancelButton;
		private string code = "";
		/// <summary>
		/// Generation counter for invite previews. Each Open or OpenInvite increments it, and a
		/// LoadInviteRoutine holding an older value stops at its next check instead of writing into
		/// the newer dialog's state.
		/// </summary>
		private int inviteRequest;
		private Auth.TournamentApi.Tournament invite;

		public TournamentJoinPresenter(DispatcherScript dispatcher, TournamentUi owner)
			: base(dispatcher, owner, "TournamentJoinRoot", TournamentUi.JoinSortingOrder)
		{
		}

		protected override string Title => HexLocalization.Get(inviteMode ? "tournament.join.invite_title" : "tournament.join.title");

		public void Open(string prefill, bool submit = false)
		{
			// Every mode flag is reset, so a prefilled code shows the typing form even if the
			// previous opening was an invite. The increment cancels any preview still running.
			code = TournamentFormat.NormalizeInviteCode(prefill);
			joining = false;
			inviteMode = false;
			loadingInvite = false;
			invite = null;
			inviteRequest++;
			OpenDialog();
			SetCancelLabel("tournament.cancel");
			// With submit set, the join starts at once; an empty normalized code is skipped here
			// rather than reported as an error.
			if (submit && code.Length > 0)
				Run(JoinRoutine());
		}

		public void OpenInvite(string inviteCode)
		{
			code = TournamentFormat.NormalizeInviteCode(inviteCode);
			// A code that normalizes to empty returns before the dialog opens; only the code field
			// has been overwritten.
			if (code.Length == 0)
				return;
			joining = false;
			inviteMode = true;
			loadingInvite = true;
			invite = null;
			// The new value is captured for the routine: calls yielding 3 and then 4 leave only
			// routine 4 able to apply its result.
			int request = ++inviteRequest;
			OpenDialog();
			SetCancelLabel("tournament.join.decline");
			Run(LoadInviteRoutine(request));
		}

		protected override void BuildFooter()
		{
			AddFooterButton(HexLocalization.Get("tournament.join.submit"), () =>
			{
				// Taps are ignored while a join is in flight or the preview is loading, so no
				// parallel join routines start.
				if (!joining && !loadingInvite)
					Run(JoinRoutine());
			});
			// Kept so SetCancelLabel can switch the text between cancel and decline.
			cancelButton = AddFooterButton(HexLocalization.Get("tournament.cancel"), Close);
		}

		protected override void BuildBody()
		{
			// Cleared first so a rebuild into the loading or invite layout keeps no reference to a
			// field from an earlier layout.
			codeField = null;
			if (inviteMode && loadingInvite)
			{
				AddText(HexLocalization.Get("tournament.loading"), false, 1);
				return;
			}
			if (inviteMode && invite != null)
			{
				BuildInviteBody();
				return;
			}
			AddText(HexLocalization.Get("tournament.join.hint"), false, 3);
			codeField = AddTextField(HexLocalization.Get("tournament.join.code"), code, 16);
			// Keeps code in step with the typed text, because JoinRoutine reads code rather than
			// the field.
			codeField.onValueChanged.AddListener(v => code = v);
			scope.SetFirstFocus(codeField);
		}

		private void BuildInviteBody()
		{
			AddWrappedText(HexLocalization.Get("tournament.join.invite_intro"));
			AddText(invite.name, true, 1, 1.08f);
			AddText(TournamentFormat.SummaryLine(invite), false, 1);
			if (!string.IsNullOrEmpty(invite.description))
				AddWrappedText(invite.description);
			// The free prize name wins; the collectible name is only the fallback when it is
			// empty.
			string prize = !string.IsNullOrEmpty(invite.prize_name)
				? invite.prize_name
				: invite.prize_collectible_name;
			if (!string.IsNullOrEmpty(prize))
			{
				RectTransform prizeRow = AddRow("PrizeRow", null, metrics.ButtonHeight * 1.4f);
				AddPrizeImage(prizeRow, invite.prize_image_url, invite.prize_collectible_code, metrics.ButtonHeight * 1.3f);
				AddText(prize, false, 1, 1f, prizeRow);
			}
			AddText(HexLocalization.Get("tournament.join.code") + ": " + code, false, 1);
			if (invite.subscribed)
				AddWrappedText(HexLocalization.Get("tournament.join.already_member"));
		}

		private void SetCancelLabel(string key)
		{
			// Does nothing until BuildFooter has created the button.
			if (cancelButton == null)
				return;
			var label = cancelButton.GetComponentInChildren<TMP_Text>(true);
			if (label != null)
				label.text = HexLocalization.Get(key);
			// The label is refitted because the cancel and decline texts can differ in length.
			MobileUiFontScale.FitButtonLabel(cancelButton, metrics.ButtonFontSize);
		}

		private IEnumerator LoadInviteRoutine(int request)
		{
			// Each pass of the outer loop is one preview attempt; it repeats only after a network
			// failure.
			while (request == inviteRequest && IsOpen)
			{
				// Polls connectivity every half second of real time, so waiting continues even
				// when game time is scaled.
				while (request == inviteRequest && IsOpen && !GServerConnectivityService.IsOnline)
				{
					disp.StartConnectivityMonitoring();
					GServerConnectivityService.ProbeNow();
					yield return new WaitForSecondsRealtime(0.5f);
				}
				// Rechecked after every wait, since the dialog may have been closed or reopened in
				// the meantime.
				if (request != inviteRequest || !IsOpen)
					yield break;
				ApiResult result = null;
				Auth.TournamentApi.Tournament found = null;
				yield return Auth.TournamentApi.PreviewInvite(code, (r, t) =>
				{
					result = r;
					found = t;
				});
				if (request != inviteRequest || !IsOpen)
					yield break;
				// With no result or a network error, loadingInvite stays true, so the loading text
				// remains while it probes and retries after one second.
				if (result == null || result.IsNetworkError)
				{
					GServerConnectivityService.ProbeNow();
					yield return new WaitForSecondsRealtime(1f);
					continue;
				}
				// Any server answer ends loading. When found is null, BuildBody falls through to
				// the plain form because invite is null. The status then shows not-found for a 404
				// or the API error text otherwise.
				loadingInvite = false;
				invite = found;
				RebuildBody();
				if (found == null)
				{
					SetStatus(result.StatusCode == 404
						? HexLocalization.Get("tournament.join.not_found")
						: TournamentFormat.ApiErrorText(result), true);
				}
				yield break;
			}
		}

		private IEnumerator JoinRoutine()
		{
			// Normalized again because the field listener stores raw typed text in code.
			string normalized = TournamentFormat.NormalizeInviteCode(code);
			if (normalized.Length == 0)
			{
				SetStatus(HexLocalization.Get("tournament.join.empty"), true);
				yield break;
			}
			joining = true;
			SetStatus(HexLocalization.Get("tournament.loading"), false);
			// Network failures retry without limit while the dialog stays open, and joining stays
			// true so submit remains blocked.
			while (IsOpen)
			{
				ApiResult result = null;
				Auth.TournamentApi.Tournament joined = null;
				yield return Auth.TournamentApi.Join(normalized, (r, t) =>
				{
					result = r;
					joined = t;
				});
				if (!IsOpen)
					break;
				if (joined != null)
				{
					// Order matters: the dialog closes first, the owner's refresh is awaited, and
					// only then does the detail view open on the joined id.
					joining = false;
					Close();
					yield return ui.RefreshCompetitionsRoutine();
					ui.Detail.Open(joined.id);
					break;
				}
				if (result == null || result.IsNetworkError)
				{
					GServerConnectivityService.ProbeNow();
					yield return new WaitForSecondsRealtime(1f);
					continue;
				}
				// A server rejection ends the attempt and re-enables submit; 404 gets the
				// not-found text.
				joining = false;
				SetStatus(result.StatusCode == 404
					? HexLocalization.Get("tournament.join.not_found")
					: TournamentFormat.ApiErrorText(result), true);
				break;
			}
		}
	}
}
