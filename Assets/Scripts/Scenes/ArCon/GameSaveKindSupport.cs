/*
 * Decides which save kinds a save picker may offer for a single game or a play list, from which
 * games have a non-empty sol or st array. The whole-list checks use the live flags of the selected
 * slot in place of its stored record. Solution and state are treated as exclusive choices, and
 * InferPreferredKind ranks a solution above state above a task-only save.
 */
using System;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>Logic for Save with state + Save with solution pickers.</summary>
	public static class GameSaveKindSupport
	{
		public static bool HasSolution(Game game)
		{
			return game != null && game.sol != null && game.sol.Length > 0;
		}

		public static bool HasState(Game game)
		{
			return game != null && game.st != null && game.st.Length > 0;
		}

		public static bool HasSolution(GameList list)
		{
			if (list?.games == null) return false;
			for (int i = 0; i < list.games.Count; i++)
			{
				if (HasSolution(list.games[i])) return true;
			}
			return false;
		}

		public static bool HasState(GameList list)
		{
			if (list?.games == null) return false;
			for (int i = 0; i < list.games.Count; i++)
			{
				if (HasState(list.games[i])) return true;
			}
			return false;
		}

		public static bool HasProgress(GameList list)
		{
			return HasState(list) || HasSolution(list);
		}

		public static bool CanSelectSolutionForWholeList(GameList list, int selectedIndex, bool currentSlotHasSolution)
		{
			// Empty or single-game lists depend only on the current slot; larger lists need a
			// solution in every game, so three games with index 1 selected pass when games 0 and 2
			// have one and the current slot does too.
			if (list?.games == null || list.Count == 0) return currentSlotHasSolution;
			if (list.Count == 1) return currentSlotHasSolution;
			for (int i = 0; i < list.Count; i++)
			{
				bool hasSol = i == selectedIndex ? currentSlotHasSolution : HasSolution(list.games[i]);
				if (!hasSol) return false;
			}
			return true;
		}

		public static bool CanSelectStateForWholeList(
			GameList list,
			int selectedIndex,
			bool currentSlotHasSolution,
			bool currentSlotHasState)
		{
			// A list whose every game is solved offers the solution save, so state is withheld.
			if (CanSelectSolutionForWholeList(list, selectedIndex, currentSlotHasSolution)) return false;
			if (list?.games == null || list.Count <= 1)
			{
				return currentSlotHasState && !currentSlotHasSolution;
			}
			// With two or more games, any progress in the current slot or in another game is
			// enough.
			if (currentSlotHasSolution || currentSlotHasState) return true;
			for (int i = 0; i < list.Count; i++)
			{
				if (i == selectedIndex) continue;
				if (HasSolution(list.games[i]) || HasState(list.games[i])) return true;
			}
			return false;
		}

		public static bool CanSelectStateForSingleGame(bool hasSolution, bool hasState)
		{
			return hasState && !hasSolution;
		}

		public static bool CanSelectStateForListContext(GameList list, bool hasStateElsewhere, bool currentGameHasSolution = false)
		{
			// A solved list never offers state; for a single game, a solution in the current game
			// blocks it.
			if (list != null && list.IsSolved) return false;
			if (list == null || list.Count <= 1)
			{
				if (currentGameHasSolution) return false;
				return hasStateElsewhere || HasState(list);
			}
			return hasStateElsewhere || HasState(list) || HasSolution(list) || currentGameHasSolution;
		}

		public static bool ShouldOfferCurrentGameOnly(int listCount)
		{
			return listCount > 0;
		}

		public static bool ShouldDefaultCurrentGameOnly(int listCount)
		{
			return ShouldOfferCurrentGameOnly(listCount);
		}

		public static bool TryInspectRaw(string raw, out bool hasSolution, out bool hasState)
		{
			hasSolution = false;
			hasState = false;
			Game parsedGame;
			GameList parsedList;
			string error;
			if (!GameRecordIo.TryDeserializeRecord(raw, out parsedGame, out parsedList, out error))
			{
				return false;
			}
			if (parsedList != null)
			{
				// For a list, a solved list reports solution only, and state means some progress
				// without being solved.
				hasSolution = parsedList.IsSolved;
				hasState = !parsedList.IsSolved && HasProgress(parsedList);
				return true;
			}
			if (parsedGame == null) return false;
			hasSolution = HasSolution(parsedGame);
			hasState = HasState(parsedGame) && !hasSolution;
			return true;
		}

		public static GameSaveKind InferPreferredKind(Game game)
		{
			if (HasSolution(game)) return GameSaveKind.WithSolution;
			if (HasState(game)) return GameSaveKind.WithState;
			return GameSaveKind.TaskOnly;
		}

		public static GameSaveKind InferPreferredKind(GameList list)
		{
			if (list != null && list.IsSolved) return GameSaveKind.WithSolution;
			if (HasProgress(list)) return GameSaveKind.WithState;
			return GameSaveKind.TaskOnly;
		}
	}
}
