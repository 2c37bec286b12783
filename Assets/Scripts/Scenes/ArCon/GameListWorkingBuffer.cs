using Assets.Scripts.App;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>The game list being edited in the creator, with its selected slot; a started buffer holds at least one game.</summary>
	public class GameListWorkingBuffer
	{
		public GameList List { get; private set; }

		public int Count
		{
			get { return List == null ? 0 : List.Count; }
		}

		public int SelectedIndex { get; private set; }

		public void Clear()
		{
			List = null;
			SelectedIndex = 0;
		}

		/// <summary>An empty buffer starts as a list of one blank game.</summary>
		public void EnsureStarted()
		{
			if (Count > 0) return;
			// Count is zero when List is null or an empty list. In the second case its message is
			// kept.
			List = new GameList { msg = List?.msg };
			List.games.Add(new Game());
			SelectedIndex = 0;
		}

		/// <summary>A copy of the list to edit, its first game selected.</summary>
		public void Load(GameList list, string path)
		{
			Clear();
			List = new GameList { msg = list.msg };
			foreach (Game game in list.games) List.games.Add(new Game(game));
			// An empty loaded list becomes one blank game. Clear has already set the selection to
			// the first slot.
			EnsureStarted();
		}

		public Game GetSelected()
		{
			return List?.GetGameAt(SelectedIndex);
		}

		public void ReplaceSelected(Game game)
		{
			EnsureStarted();
			// The game is stored as given, not copied.
			List.games[SelectedIndex] = game;
		}

		/// <summary>The selected slot starts over as a blank game of the current logic; returns a copy of it for the field.</summary>
		public Game ReinitializeSelectedForCurrentLogic()
		{
			var fresh = new Game();
			fresh.SetLogic(GameApp.Current);
			ReplaceSelected(fresh);
			// The field gets a copy, so editing it does not change the stored slot.
			return new Game(fresh);
		}

		/// <summary>A copy of the list for saving, with the selected slot replaced when given and the message set.</summary>
		public GameList BuildForSave(Game selectedOverride, string msg)
		{
			if (Count == 0) return null;
			// A null message keeps the list's message. An empty one is written as empty and is
			// then left out of the JSON.
			var copy = new GameList { msg = msg != null ? GameMessage.Clamp(msg) : List.msg };
			for (int i = 0; i < Count; i++)
			{
				Game game = i == SelectedIndex && selectedOverride != null ? selectedOverride : List.games[i];
				copy.games.Add(new Game(game));
			}
			return copy;
		}
	}
}
