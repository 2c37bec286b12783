/*
 * Converts games and play lists to and from share text, which is either verbose JSON or a share
 * URL carrying compact JSON in its g parameter. TryDeserializeRecord is the common decoder: it
 * turns any accepted input into JSON via GameShareCodec, then parses it either as a list or as a
 * game. TryDeserialize and TryDeserializeList narrow that result to one kind and give a localized
 * error for the other.
 */
using System;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>Wire text for player URLs: single game record vs play list.</summary>
	public static class GameRecordIo
	{
		public const int MaxEmbeddedShareUrlChars = 2000;

		public static string Serialize(Game game, GameSaveKind saveKind, int[][] stateCells, string msg, GameShareFormat format)
		{
			GamePayload payload = GamePayload.FromGame(game, saveKind, stateCells, msg);
			// The Base64Url format builds a URL from the compact JSON; any other format value
			// returns verbose JSON.
			return format == GameShareFormat.Base64Url
				? GameShareCodec.BuildShareUrl(payload.ToCompactUrlJson())
				: payload.ToJson();
		}

		public static string SerializeList(GameList list, GameShareFormat format)
		{
			if (list == null) throw new ArgumentNullException("list");
			return format == GameShareFormat.Base64Url
				? GameShareCodec.BuildShareUrl(list.ToCompactUrlJson())
				: list.ToJson();
		}

		public static bool TryDeserialize(string raw, out Game game, out string error)
		{
			game = null;
			error = null;
			GameList list;
			if (!TryDeserializeRecord(raw, out game, out list, out error))
			{
				return false;
			}
			if (list != null)
			{
				// A valid list counts as failure here, with a localized message in place of a
				// game.
				game = null;
				error = HexLocalization.Get("gamelist.not_a_single_game");
				return false;
			}
			return game != null;
		}

		public static bool TryDeserializeList(string raw, out GameList list, out string error)
		{
			list = null;
			error = null;
			Game game;
			if (!TryDeserializeRecord(raw, out game, out list, out error))
			{
				return false;
			}
			if (list == null)
			{
				error = HexLocalization.Get("gamelist.not_a_list");
				return false;
			}
			return true;
		}

		public static bool TryDeserializeRecord(string raw, out Game game, out GameList list, out string error)
		{
			game = null;
			list = null;
			error = null;
			if (String.IsNullOrWhiteSpace(raw))
			{
				error = HexLocalization.Get("clipboard.empty");
				return false;
			}
			string json;
			string decodeError;
			if (!GameShareCodec.TryDecodeToJson(raw, out json, out decodeError))
			{
				error = HexLocalization.Get("clipboard.no_arcohex");
				return false;
			}
			string wire = json.TrimStart();
			// List detection looks at the trimmed text; anything else, including legacy game
			// records, goes to the game parser.
			if (GameList.LooksLikeListJson(wire))
			{
				return GameList.TryParse(wire, out list, out error);
			}
			return GamePayload.TryParseGameFromLegacyOrPayload(json, out game, out error);
		}
	}
}
