/*
 * Holds an ordered list of games with an optional message and converts it to and from JSON. Build
 * writes the schema, adds the app id only in the verbose form and the message only when non-empty,
 * then appends each game's own JSON. Decode passes every input through GameShareCodec first, so
 * share links and plain JSON are read the same way. TryParse reports problems through its error
 * string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// A play list of games with its message. Verbose JSON (files, clipboard):
	/// <c>{"schema":"arcotet.gamelist","app":..,"msg":..,"games":[..]}</c>; the compact form (share links) has no "app".
	/// </summary>
	public sealed class GameList
	{
		public List<Game> games = new List<Game>();
		public string msg;

		public int Count
		{
			get { return games.Count; }
		}

		/// <summary>Every game of a non-empty list holds its solution.</summary>
		public bool IsSolved
		{
			get { return Count > 0 && games.TrueForAll(GameSaveKindSupport.HasSolution); }
		}

		public Game GetGameAt(int index)
		{
			// An index out of range returns null instead of throwing.
			return index >= 0 && index < Count ? games[index] : null;
		}

		public void ApplyLoadSaveKind(GameSaveKind kind)
		{
			foreach (Game game in games) game.ApplyLoadSaveKind(kind);
		}

		public string ToJson()
		{
			return Build(true);
		}

		public string ToCompactUrlJson()
		{
			return Build(false);
		}

		/// <summary>True when the text, JSON or a share link, holds a game list.</summary>
		public static bool LooksLikeListJson(string text)
		{
			Dictionary<string, object> dict = Decode(text);
			// Only the presence of a "games" key is checked, whatever its type; TryParse is
			// stricter.
			return dict != null && dict.ContainsKey("games");
		}

		public static bool TryParse(string text, out GameList list, out string error)
		{
			list = null;
			error = null;
			Dictionary<string, object> dict = Decode(text);
			object raw;
			if (dict == null || !dict.TryGetValue("games", out raw) || !(raw is List<object>))
			{
				error = HexLocalization.Get("gamelist.not_a_list");
				return false;
			}
			object schema;
			object msgRaw;
			dict.TryGetValue("schema", out schema);
			dict.TryGetValue("msg", out msgRaw);
			// A missing message stays null; a present one is converted to text and clamped.
			var parsed = new GameList { msg = msgRaw == null ? null : GameMessage.Clamp(msgRaw.ToString()) };
			try
			{
				foreach (object item in (List<object>)raw)
				{
					// An item that is not a dictionary throws a cast exception, which is caught
					// below and reported by its message, like any error from Game.FromDict.
					Game game = Game.FromDict((Dictionary<string, object>)item);
					// Each game gets the list's schema as its fallback, or null when the schema is
					// missing or not a string.
					game.ApplySchemaFallback(schema as string);
					parsed.games.Add(game);
				}
			}
			catch (Exception e)
			{
				error = e.Message;
				return false;
			}
			// An empty games array is rejected even though it parsed.
			if (parsed.Count == 0)
			{
				error = HexLocalization.Get("gamelist.empty");
				return false;
			}
			list = parsed;
			return true;
		}

		/// <summary>A record can be played: a game with targets, or a non-empty list of such games.</summary>
		public static bool IsPlayableRecord(Game game, GameList list)
		{
			// When a list is given it decides alone, and the game argument is ignored; an empty
			// list is not playable.
			if (list != null) return list.Count > 0 && list.games.TrueForAll(g => g.IsPlayableTask);
			return game != null && game.IsPlayableTask;
		}

		private string Build(bool verbose)
		{
			var sb = new StringBuilder("{\"schema\":").Append(MyJsonUtil.ToJson(GameApp.GameListSchema));
			if (verbose) sb.Append(",\"app\":").Append(MyJsonUtil.ToJson(GameApp.PayloadAppId));
			if (!string.IsNullOrEmpty(msg)) sb.Append(",\"msg\":").Append(MyJsonUtil.ToJson(msg));
			sb.Append(",\"games\":[");
			for (int i = 0; i < Count; i++)
			{
				if (i > 0) sb.Append(',');
				sb.Append(games[i].ToJson());
			}
			return sb.Append("]}").ToString();
		}

		private static Dictionary<string, object> Decode(string text)
		{
			string json;
			string error;
			return GameShareCodec.TryDecodeToJson(text, out json, out error) ? MyJsonUtil.FromJson(json) : null;
		}
	}
}
