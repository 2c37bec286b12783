using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// One game record on the wire. Verbose (files, clipboard): <c>{"schema":"arcotet.payload","app":..,"game":{..}}</c>;
	/// compact (share links): the game itself with <c>"schema":"arcotet.game"</c>. A legacy record is the bare game.
	/// A game without <c>gl</c> takes its logic from the schema.
	/// </summary>
	public sealed class GamePayload
	{
		private readonly Game game;

		private GamePayload(Game game)
		{
			this.game = game;
		}

		public static GamePayload FromGame(Game game, bool includeSolution)
		{
			return FromGame(game, includeSolution ? GameSaveKind.WithSolution : GameSaveKind.TaskOnly, null, null);
		}

		/// <summary>A copy of the game cut to the save kind, with the given state cells (WithState) and message.</summary>
		public static GamePayload FromGame(Game game, GameSaveKind saveKind, int[][] stateCells, string msg)
		{
			if (game == null) throw new ArgumentNullException("game");
			var copy = new Game(game);
			copy.ApplyLoadSaveKind(saveKind);
			// State cells are only used for With state. Null keeps the copy's own state.
			if (saveKind == GameSaveKind.WithState && stateCells != null) copy.st = stateCells;
			// A null message keeps the game's message. Any other is trimmed and cut.
			if (msg != null) copy.msg = GameMessage.Clamp(msg);
			return new GamePayload(copy);
		}

		public string ToJson()
		{
			return "{\"schema\":" + MyJsonUtil.ToJson(GameApp.PayloadSchema) + ",\"app\":" + MyJsonUtil.ToJson(GameApp.PayloadAppId)
				+ ",\"game\":" + game.ToJson() + "}";
		}

		public string ToCompactUrlJson()
		{
			// Dropping the game's opening brace puts "schema" first inside the same object, so
			// {"a":1} becomes {"schema":..,"a":1}.
			return "{\"schema\":" + MyJsonUtil.ToJson(GameApp.GameSchema) + "," + game.ToJson().Substring(1);
		}

		public static bool TryParseGameFromLegacyOrPayload(string json, out Game game, out string error)
		{
			game = null;
			error = null;
			Dictionary<string, object> dict = MyJsonUtil.FromJson(json);
			if (dict == null)
			{
				error = HexLocalization.Get("clipboard.no_arcohex");
				return false;
			}
			object schema;
			object inner;
			dict.TryGetValue("schema", out schema);
			// The schema is read at the top level. The game is the inner "game" object in the
			// verbose form, and the whole object in the compact and legacy forms.
			if (dict.TryGetValue("game", out inner) && inner is Dictionary<string, object>) dict = (Dictionary<string, object>)inner;
			try
			{
				game = Game.FromDict(dict);
			}
			catch (Exception e)
			{
				error = e.Message;
				return false;
			}
			game.ApplySchemaFallback(schema as string);
			return true;
		}

		/// <summary>A stable id of the task: the SHA-256 of the game's JSON, in hex.</summary>
		public static string ComputeGameId(Game game)
		{
			using (SHA256 sha = SHA256.Create())
			{
				// The hash covers all of the game's JSON, so any change in what it serialises
				// gives a new id.
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(game.ToJson()));
				// The result is 64 lowercase hex characters.
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}
	}
}
