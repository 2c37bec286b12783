/*
 * Shows a filtered list of tournaments, with footer buttons for joining, creating, the prize image
 * library and closing, and a subscribe toggle on each active row. Open clamps the filter and then
 * reloads. LoadRoutine sets loading and rebuilds to show a loading line, then fetches the list for
 * the selected filter name and rebuilds again with the items or an error. Picking another filter
 * stores its index and reloads one frame later. A successful subscription change asks the owner to
 * refresh competitions, and that refresh reloads this list while it is open.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>Tournament list with filter dropdown.</summary>
	public sealed class TournamentListPresenter : TournamentDialogBase
	{
		/// <summary>
		/// Indexed by filterIndex and sent as the filter name. Index 3 is offered in the dropdown
		/// only to users who may create tournaments.
		/// </summary>
		private static readonly string[] Filters = { "all", "subscribed", "unsubscribed", "mine" };
		private int filterIndex;
		private List<Auth.TournamentApi.Tournament> items = new List<Auth.TournamentApi.Tournament>();
		private bool loading;
		private Button newButton;

		public TournamentListPresenter(DispatcherScript dispatcher, TournamentUi owner)
			: base(dispatcher, owner, "TournamentListRoot", TournamentUi.ListSortingOrder)
		{
		}

		protected override string Title => HexLocalization.Get("tournament.list.title");

		public void Open()
		{
			// Drops a remembered "mine" filter when creating is no longer allowed, since the
			// dropdown would then hold only three entries.
			if (!TournamentFormat.CanCreateTournaments() && filterIndex == 3)
				filterIndex = 0;
			OpenDialog();
			// The button is null until the footer is first built; after that its label is set
			// again on each opening.
			if (newButton != null)
				ArConUgUiDialogScaffold.SetButtonLabel(newButton, HexLocalization.Get("tournament.list.new"));
			Reload();
		}

		public void Reload()
		{
			if (!IsOpen)
				return;
			Run(LoadRoutine());
		}

		/// <summary>
		/// Waits one frame so the reload, whose RebuildBody redraws the dropdown, runs after the
		/// dropdown's change callback has returned.
		/// </summary>
		private IEnumerator ReloadNextFrame()
		{
			yield return null;
			Reload();
		}

		private IEnumerator LoadRoutine()
		{
			// The body is rebuilt before the request so the loading line replaces the old rows at
			// once.
			loading = true;
			RebuildBody();
			ApiResult result = null;
			List<Auth.TournamentApi.Tournament> loaded = null;
			yield return Auth.TournamentApi.List(Filters[filterIndex], (r, l) =>
			{
				result = r;
				loaded = l;
			});
			loading = false;
			// A null list counts as failure whatever the result says. Items is emptied so rows
			// from the previous filter do not linger.
			if (loaded == null)
			{
				items = new List<Auth.TournamentApi.Tournament>();
				SetStatus(TournamentFormat.ApiErrorText(result), true);
			}
			else
			{
				items = loaded;
				SetStatus("", false);
			}
			RebuildBody();
		}

		protected override void BuildFooter()
		{
			AddFooterButton(HexLocalization.Get("tournament.list.join"), () => ui.Join.Open(null));
			newButton = AddFooterButton(HexLocalization.Get("tournament.list.new"), OnNewTournament);
			AddFooterButton(HexLocalization.Get("tournament.image.title"), () => ui.Library.Open());
			AddFooterButton(HexLocalization.Get("dialog.close"), Close);
		}

		private void OnNewTournament()
		{
			if (!TournamentFormat.CanCreateTournaments())
			{
				// Without create rights, the message tells a logged-in user the action is
				// forbidden and anyone else to log in.
				bool loggedIn = AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn;
				SetStatus(HexLocalization.Get(loggedIn ? "tournament.error.forbidden" : "tournament.error.login_required"), true);
				return;
			}
			ui.Editor.Open(null);
		}

		protected override void BuildBody()
		{
			List<string> filterLabels = new List<string>
			{
				HexLocalization.Get("tournament.filter.all"),
				HexLocalization.Get("tournament.filter.subscribed"),
				HexLocalization.Get("tournament.filter.unsubscribed")
			};
			// Added only with create rights, so the label positions match the Filters indices.
			if (TournamentFormat.CanCreateTournaments())
				filterLabels.Add(HexLocalization.Get("tournament.filter.mine"));
			AddDropdown(null, filterLabels, filterIndex, index =>
			{
				// Reselecting the current entry does not trigger a reload.
				if (index == filterIndex)
					return;
				filterIndex = index;
				Run(ReloadNextFrame());
			});
			if (loading)
			{
				AddText(HexLocalization.Get("tournament.loading"), false, 1);
				return;
			}
			if (items.Count == 0)
			{
				AddText(HexLocalization.Get("tournament.list.empty"), false, 2);
				return;
			}
			foreach (var t in items)
			{
				// Copied per iteration so each row's callbacks keep their own tournament.
				var captured = t;
				string actionLabel = null;
				System.Action onAction = null;
				// Only active tournaments get a subscribe or unsubscribe button.
				if (t.active)
				{
					actionLabel = HexLocalization.Get(t.subscribed ? "tournament.unsubscribe" : "tournament.subscribe");
					onAction = () => Run(ToggleSubscriptionRoutine(captured));
				}
				// Subscribed rows use the theme button colour; the others use a fixed pale
				// green-grey.
				var background = t.subscribed ? ArConUiTheme.ButtonBackground : new Color(0.8f, 0.82f, 0.78f, 1f);
				AddListRow(
					t.name,
					TournamentFormat.SummaryLine(t),
					() => ui.Detail.Open(captured.id),
					t.prize_image_url ?? "",
					t.prize_collectible_code,
					actionLabel,
					onAction,
					background);
			}
		}

		private IEnumerator ToggleSubscriptionRoutine(Auth.TournamentApi.Tournament t)
		{
			ApiResult result = null;
			if (t.subscribed)
				yield return Auth.TournamentApi.Unsubscribe(t.id, r => result = r);
			else
				yield return Auth.TournamentApi.Subscribe(t.id, (r, _) => result = r);
			// Unsubscribe reports only a result, while Subscribe also returns a tournament that is
			// discarded. A missing or failed result shows the error and skips the refresh.
			if (result == null || !result.Success)
			{
				SetStatus(TournamentFormat.ApiErrorText(result), true);
				yield break;
			}
			yield return ui.RefreshCompetitionsRoutine();
		}
	}
}
