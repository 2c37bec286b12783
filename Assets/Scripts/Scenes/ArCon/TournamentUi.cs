/*
 * Owns the tournament dialogs and creates each presenter lazily on first access, passing itself as
 * owner. Presenters report opening and closing through NotifyOpened and NotifyClosed. The
 * resulting set of open dialogs decides when the awards, game message and target info bars are
 * hidden or restored. TickLayout, RefreshLocalizedLabels and CloseAll forward only to presenters
 * that already exist. The class also refreshes competition data on behalf of presenters and
 * renders a tournament's invite link as a QR code overlay.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>UGUI tournament dialogs (list, detail, editor, manual).</summary>
	public sealed class TournamentUi
	{
		/// <summary>
		/// Orders rise from list to join, so a dialog opened from another, such as join from the
		/// list, draws above it.
		/// </summary>
		public const int ListSortingOrder = 130;
		public const int DetailSortingOrder = 140;
		public const int EditorSortingOrder = 150;
		public const int ManualSortingOrder = 160;
		public const int LibrarySortingOrder = 170;
		public const int JoinSortingOrder = 180;

		private readonly DispatcherScript disp;
		private TournamentListPresenter list;
		private TournamentDetailPresenter detail;
		private TournamentEditorPresenter editor;
		private ManualCompetitionPresenter manual;
		private PrizeImageLibraryPresenter library;
		private TournamentJoinPresenter join;
		private UserGamesQrOverlay qrOverlay;
		/// <summary>
		/// A set, so repeated notifications from one dialog count it once.
		/// </summary>
		private readonly HashSet<TournamentDialogBase> open = new HashSet<TournamentDialogBase>();

		public TournamentUi(DispatcherScript dispatcher) => disp = dispatcher;

		/// <summary>
		/// Reading a property builds the presenter, whereas the internal methods use the fields and
		/// so never create dialogs.
		/// </summary>
		public TournamentListPresenter List => list ?? (list = new TournamentListPresenter(disp, this));
		public TournamentDetailPresenter Detail => detail ?? (detail = new TournamentDetailPresenter(disp, this));
		public TournamentEditorPresenter Editor => editor ?? (editor = new TournamentEditorPresenter(disp, this));
		public ManualCompetitionPresenter Manual => manual ?? (manual = new ManualCompetitionPresenter(disp, this));
		public PrizeImageLibraryPresenter Library => library ?? (library = new PrizeImageLibraryPresenter(disp, this));
		public TournamentJoinPresenter Join => join ?? (join = new TournamentJoinPresenter(disp, this));
		public bool AnyOpen => open.Count > 0;

		public void TickLayout()
		{
			list?.TickLayout();
			detail?.TickLayout();
			editor?.TickLayout();
			manual?.TickLayout();
			library?.TickLayout();
			join?.TickLayout();
		}

		public void RefreshLocalizedLabels()
		{
			list?.RefreshLocalizedLabels();
			detail?.RefreshLocalizedLabels();
			editor?.RefreshLocalizedLabels();
			manual?.RefreshLocalizedLabels();
			library?.RefreshLocalizedLabels();
			join?.RefreshLocalizedLabels();
		}

		internal void NotifyOpened(TournamentDialogBase dialog)
		{
			open.Add(dialog);
			AwardsBarController.SetBarVisible(disp, false);
			GameMessageBarController.SetBarVisible(disp, false);
			TargetInfoBarController.SetBarVisible(disp, false);
		}

		internal void NotifyClosed(TournamentDialogBase dialog)
		{
			open.Remove(dialog);
			// The bars return only when no tournament dialog is open and the competition mailbox
			// is hidden.
			if (open.Count > 0 || disp.IsCompetitionMailboxVisible)
				return;
			AwardsBarController.SetBarVisible(disp, true);
			GameMessageBarController.SetBarVisible(disp, true);
			TargetInfoBarController.SetBarVisible(disp, true);
		}

		/// <summary>
		/// Closes in descending sorting order, topmost dialog first.
		/// </summary>
		public void CloseAll()
		{
			join?.Close();
			library?.Close();
			manual?.Close();
			editor?.Close();
			detail?.Close();
			list?.Close();
		}

		/// <summary>
		/// Waits for the dispatcher's competition refresh, then updates the mailbox list, and
		/// reloads the tournament list only if it is open.
		/// </summary>
		public IEnumerator RefreshCompetitionsRoutine()
		{
			yield return disp.RefreshCompetitionUiRoutine();
			disp.RefreshCompetitionMailboxList();
			if (list != null && list.IsOpen)
				list.Reload();
		}

		public void ShowInviteQr(Auth.TournamentApi.Tournament tournament)
		{
			// Without an invite code, nothing is shown.
			if (tournament == null || string.IsNullOrEmpty(tournament.invite_code))
				return;
			string url = TournamentFormat.BuildInviteUrl("https://games.example/arcotet/play/current", tournament.invite_code);
			// On failure, the encoder's error is logged and no overlay appears.
			if (!Util.Qr.QrCodeEncoder.TryEncode(
				    url,
				    out var matrix,
				    out var error,
				    Util.Qr.QrErrorCorrectionLevel.M,
				    4))
			{
				UnityEngine.Debug.LogWarning("Invite QR encode failed: " + error);
				return;
			}
			var tex = Util.Qr.QrCodeTextureFactory.Create(matrix, 8);
			// Created once under the dispatcher's transform and reused for later invites.
			if (qrOverlay == null)
				qrOverlay = new UserGamesQrOverlay(disp.transform);
			// The caption shows the invite code next to the full link.
			qrOverlay.Show(tex, tournament.invite_code + "  ·  " + url);
		}
	}
}
