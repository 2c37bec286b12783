/*
 * Holds what a launch link asks for in static slots until the dispatcher picks it up: an invite
 * code plus at most one share target, which is a short id, a hosted list id, a decoded list or a
 * decoded single game. TryCaptureFromUrl fills the slots from a URL, and TryApplyResolvedTarget
 * can later replace the game, list and hosted-id slots from a query target. Each Consume method
 * reads a slot and clears it, so a link is acted on once; the game and list variants also hand
 * their value to the DispatcherScript.
 */
using System;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>Captures share-link play data from the launch URL and hands it to the dispatcher.</summary>
	public static class GameDeepLinkLoader
	{
		/// <summary>
		/// A capture sets only one of the four target slots, since CaptureShareLink returns after
		/// the first kind it finds.
		/// </summary>
		private static Game pendingGame;
		private static GameList pendingList;
		private static string pendingHostedListId;
		private static string pendingShortId;
		private static string pendingInviteCode;

		public static bool HasPendingGame => pendingGame != null;
		public static bool HasPendingInviteCode => !String.IsNullOrEmpty(pendingInviteCode);

		/// <summary>
		/// Returns false both when nothing is pending and when the slot held an empty string; the
		/// slot is cleared in either case.
		/// </summary>
		public static bool TryConsumePendingInviteCode(out string code)
		{
			code = pendingInviteCode;
			pendingInviteCode = null;
			return !String.IsNullOrEmpty(code);
		}

		public static bool CaptureInviteCode(string url)
		{
			string code;
			// A failed parse leaves the slot null rather than keeping an earlier code.
			pendingInviteCode = TournamentFormat.TryParseInviteCode(url, out code) ? code : null;
			return pendingInviteCode != null;
		}

		public static bool HasPendingList => pendingList != null;
		public static bool HasPendingHostedListId => !String.IsNullOrEmpty(pendingHostedListId);
		public static string PendingHostedListId => pendingHostedListId;
		public static bool HasPendingShortId => !String.IsNullOrEmpty(pendingShortId);
		public static string PendingShortId => pendingShortId;

		public static void TryCaptureFromApplicationUrl()
		{
			TryCaptureFromUrl(Application.absoluteURL);
		}

		public static bool TryCaptureFromUrl(string url)
		{
			// A blank URL returns before the reset below, so slots captured earlier stay pending.
			if (String.IsNullOrWhiteSpace(url)) return false;
			pendingGame = null;
			pendingList = null;
			pendingHostedListId = null;
			pendingShortId = null;
			pendingInviteCode = null;
			// The invite code is read independently of the share target, so one URL can yield
			// both.
			CaptureInviteCode(url);
			CaptureShareLink(url);
			return HasPendingInviteCode || HasPendingGame || HasPendingList || HasPendingHostedListId || HasPendingShortId;
		}

		private static void CaptureShareLink(string url)
		{
			// Priority order is s= or short=, then gl=, then g=; for example ?gl=abc&s=xyz leaves
			// only the short id xyz pending.
			string shortId = GameShareCodec.ExtractShortParam(url);
			if (!String.IsNullOrEmpty(shortId))
			{
				pendingShortId = shortId;
				return;
			}
			string hostedId = GameShareCodec.ExtractGameListIdParam(url);
			if (!String.IsNullOrEmpty(hostedId))
			{
				pendingHostedListId = hostedId;
				return;
			}
			if (String.IsNullOrEmpty(GameShareCodec.ExtractGParam(url))) return;
			Game parsedGame;
			GameList parsedList;
			string parseError;
			// Decoding runs on the whole URL; a record that fails to parse or is not playable
			// leaves every target slot empty.
			if (!GameRecordIo.TryDeserializeRecord(url, out parsedGame, out parsedList, out parseError)) return;
			if (!GameList.IsPlayableRecord(parsedGame, parsedList)) return;
			if (parsedList != null)
			{
				pendingList = parsedList;
			}
			else
			{
				pendingGame = parsedGame;
			}
		}

		public static bool TryApplyResolvedTarget(string target)
		{
			pendingGame = null;
			pendingList = null;
			pendingHostedListId = null;
			if (String.IsNullOrWhiteSpace(target)) return false;
			string trimmed = target.Trim();
			// Accepts the target with or without its leading question mark, so ?gl=abc and gl=abc
			// both give the hosted id abc.
			if (trimmed.StartsWith("?", StringComparison.Ordinal)) trimmed = trimmed.Substring(1);
			if (trimmed.StartsWith(GameShareCodec.GameListQueryParam + "=", StringComparison.Ordinal))
			{
				string hostedId = Uri.UnescapeDataString(trimmed.Substring((GameShareCodec.GameListQueryParam + "=").Length));
				if (String.IsNullOrEmpty(hostedId)) return false;
				pendingHostedListId = hostedId;
				return true;
			}
			if (!trimmed.StartsWith(GameShareCodec.GQueryParam + "=", StringComparison.Ordinal)) return false;
			Game parsedGame;
			GameList parsedList;
			string parseError;
			// The bare query is wrapped back into a share URL so the record parser can pull the g
			// value out of its query string.
			if (!GameRecordIo.TryDeserializeRecord("https://games.example/arcotet/play/current?" + trimmed, out parsedGame, out parsedList, out parseError)) return false;
			if (!GameList.IsPlayableRecord(parsedGame, parsedList)) return false;
			if (parsedList != null)
			{
				pendingList = parsedList;
				return true;
			}
			if (parsedGame == null) return false;
			pendingGame = parsedGame;
			return true;
		}

		public static bool TryConsumePendingGame(DispatcherScript disp)
		{
			if (disp == null || pendingGame == null) return false;
			Game game = pendingGame;
			pendingGame = null;
			// Both other play sessions are cleared first, then the game is applied and the
			// dispatcher flags are set, with the switch to a new Hexplayer game as the last step.
			disp.CompetitionSessionSCR?.Clear();
			disp.GameListSessionSCR?.Clear();
			MenuControllerScript.ApplyLoadedGameForPlayMode(GameModeType.Hexplayer, game);
			disp.PendingEnterShowSolutionMode = MenuControllerScript.ShouldEnterShowSolutionAfterLoad(GameModeType.Hexplayer, game);
			disp.PendingPresetGame = game;
			disp.LaunchLinkOpenedGame = true;
			disp.SetMainStateGameMode(MainStateType.NewGame, GameModeType.Hexplayer);
			return true;
		}

		public static bool TryConsumePendingList(DispatcherScript disp)
		{
			if (disp == null || pendingList == null) return false;
			GameList list = pendingList;
			pendingList = null;
			disp.CompetitionSessionSCR?.Clear();
			disp.LaunchLinkOpenedGame = true;
			disp.GameListSessionSCR?.Begin(list);
			return true;
		}

		/// <summary>Returns the pending <c>?gl=</c> list id and clears it.</summary>
		public static string ConsumePendingHostedListId()
		{
			string id = pendingHostedListId;
			pendingHostedListId = null;
			return id;
		}

		public static string ConsumePendingShortId()
		{
			string id = pendingShortId;
			pendingShortId = null;
			return id;
		}

		/// <summary>Test hook: peek without consuming.</summary>
		public static Game PeekPendingGameForTests()
		{
			return pendingGame;
		}

		public static GameList PeekPendingListForTests()
		{
			return pendingList;
		}

		public static void SetPendingListForTests(GameList list)
		{
			pendingGame = null;
			pendingHostedListId = null;
			pendingShortId = null;
			pendingList = list;
		}

		public static void SetPendingShortIdForTests(string shortId)
		{
			pendingGame = null;
			pendingList = null;
			pendingHostedListId = null;
			pendingShortId = shortId;
		}

		public static void ClearPendingForTests()
		{
			pendingGame = null;
			pendingList = null;
			pendingHostedListId = null;
			pendingShortId = null;
			pendingInviteCode = null;
		}
	}
}
