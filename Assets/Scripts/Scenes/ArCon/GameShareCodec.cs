/*
 * Packs JSON into URL-safe text and back, and reads the share parameters out of player URLs.
 * Encoding turns UTF-8 JSON into bytes, gzips them when that makes them smaller, and writes
 * Base64URL; decoding reverses this and detects gzip by its header bytes rather than by a flag.
 * TryDecodeToJson is the entry point for arbitrary input: it passes JSON through and otherwise
 * extracts and decodes the g value. The Extract methods split the query with ParseQueryParam.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// Compact share format for URLs: Base64URL(JSON) or Base64URL(GZip(JSON)).
	/// </summary>
	public static class GameShareCodec
	{
		public const string GQueryParam = "g";
		public const string GameListQueryParam = "gl";
		public const string ShortQueryParam = "s";
		public const string LegacyShortQueryParam = "short";
		/// <summary>
		/// Only JSON longer than this many UTF-8 bytes is tried with gzip.
		/// </summary>
		private const int GzipThresholdBytes = 256;

		public static string EncodeJsonToGParam(string json)
		{
			if (String.IsNullOrEmpty(json)) throw new ArgumentException("Empty JSON", "json");
			byte[] raw = Encoding.UTF8.GetBytes(json);
			byte[] payload = raw;
			if (raw.Length > GzipThresholdBytes)
			{
				byte[] gzipped = GzipCompress(raw);
				// The compressed form is kept only when smaller; the decoder needs no marker,
				// since IsGzip checks the leading bytes.
				if (gzipped.Length < raw.Length) payload = gzipped;
			}
			return Base64UrlEncode(payload);
		}

		public static string BuildShareUrl(string json)
		{
			return "https://games.example/arcotet/play/current?g=" + EncodeJsonToGParam(json);
		}

		public static string BuildGameListHostedShareUrl(string listId)
		{
			if (String.IsNullOrWhiteSpace(listId)) throw new ArgumentException("Empty list id", "listId");
			// The id is trimmed and percent-escaped; ExtractGameListIdParam unescapes it again.
			return "https://games.example/arcotet/play/current?" + GameListQueryParam + "=" + Uri.EscapeDataString(listId.Trim());
		}

		public static string BuildShortShareUrl(string shortId)
		{
			if (String.IsNullOrWhiteSpace(shortId)) throw new ArgumentException("Empty short id", "shortId");
			return "https://games.example/arcotet/play/current?" + ShortQueryParam + "=" + Uri.EscapeDataString(shortId.Trim());
		}

		/// <summary>If <paramref name="url"/> has a non-empty query string, returns text after <c>?</c>; otherwise null.</summary>
		public static string ExtractQueryTarget(string url)
		{
			if (String.IsNullOrWhiteSpace(url)) return null;
			string trimmed = url.Trim();
			int q = trimmed.IndexOf('?');
			// A trailing ? with nothing after it counts as no query, so x? gives null.
			if (q < 0 || q >= trimmed.Length - 1) return null;
			return trimmed.Substring(q + 1);
		}

		/// <summary>Returns the <c>s=</c> or <c>short=</c> value from a full URL, or null.</summary>
		public static string ExtractShortParam(string input)
		{
			if (String.IsNullOrWhiteSpace(input)) return null;
			string trimmed = input.Trim();
			int q = trimmed.IndexOf('?');
			if (q < 0) return null;
			string query = trimmed.Substring(q + 1);
			string value = ParseQueryParam(query, ShortQueryParam);
			// s= takes precedence; short= is read only when s= is missing or empty.
			if (!String.IsNullOrEmpty(value)) return value;
			return ParseQueryParam(query, LegacyShortQueryParam);
		}

		/// <summary>Returns the <c>gl=</c> value from a full URL, or null.</summary>
		public static string ExtractGameListIdParam(string input)
		{
			if (String.IsNullOrWhiteSpace(input)) return null;
			string trimmed = input.Trim();
			int q = trimmed.IndexOf('?');
			if (q < 0) return null;
			return ParseQueryParam(trimmed.Substring(q + 1), GameListQueryParam);
		}

		public static string DecodeGParamToJson(string gParam)
		{
			if (String.IsNullOrWhiteSpace(gParam)) throw new ArgumentException("Empty g param", "gParam");
			byte[] packed = Base64UrlDecode(gParam.Trim());
			byte[] raw = IsGzip(packed) ? GzipDecompress(packed) : packed;
			return Encoding.UTF8.GetString(raw);
		}

		/// <summary>Decodes JSON, arcohex, or a full share URL into plain JSON text.</summary>
		public static bool TryDecodeToJson(string input, out string json, out string error)
		{
			json = null;
			error = null;
			if (String.IsNullOrWhiteSpace(input))
			{
				error = "empty";
				return false;
			}
			string trimmed = input.Trim();
			// Input that already starts with { or [ is returned trimmed, with no decoding.
			if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
			{
				json = trimmed;
				return true;
			}
			string g = ExtractGParam(trimmed);
			if (String.IsNullOrEmpty(g))
			{
				error = "no_g_param";
				return false;
			}
			try
			{
				json = DecodeGParamToJson(g);
				// Decoded text must start with a JSON object; Base64 and gzip failures come back
				// as the exception message.
				if (String.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{", StringComparison.Ordinal))
				{
					json = null;
					error = "invalid_decoded_json";
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				error = e.Message;
				return false;
			}
		}

		public static string ExtractGParam(string input)
		{
			if (String.IsNullOrWhiteSpace(input)) return null;
			string trimmed = input.Trim();
			int q = trimmed.IndexOf('?');
			if (q >= 0)
			{
				return ParseQueryParam(trimmed.Substring(q + 1), GQueryParam);
			}
			// Without a ?, input starting with g= is treated as the query itself.
			if (trimmed.StartsWith(GQueryParam + "=", StringComparison.Ordinal))
			{
				return Uri.UnescapeDataString(trimmed.Substring((GQueryParam + "=").Length));
			}
			// A bare token with no = that is neither a URL nor JSON is taken as the g value
			// itself.
			if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
				!trimmed.StartsWith("{", StringComparison.Ordinal) &&
				trimmed.IndexOf('=') < 0)
			{
				return trimmed;
			}
			return null;
		}

		private static string ParseQueryParam(string query, string name)
		{
			// Keys match case-sensitively and the first match wins; the needle includes =, so g
			// never matches a gl= part.
			string[] parts = query.Split('&');
			string needle = name + "=";
			for (int i = 0; i < parts.Length; i++)
			{
				string p = parts[i];
				if (p.StartsWith(needle, StringComparison.Ordinal))
				{
					return Uri.UnescapeDataString(p.Substring(needle.Length));
				}
			}
			return null;
		}

		private static string Base64UrlEncode(byte[] data)
		{
			// Standard Base64 with + and / swapped for - and _, and the trailing = padding
			// stripped.
			return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
		}

		private static byte[] Base64UrlDecode(string data)
		{
			string p = data.Replace('-', '+').Replace('_', '/');
			// Restores the stripped padding: a length of 2 modulo 4 gets ==, a length of 3 gets =,
			// so YQ becomes YQ==; other lengths are left unchanged.
			switch (p.Length % 4)
			{
				case 2: p += "=="; break;
				case 3: p += "="; break;
			}
			return Convert.FromBase64String(p);
		}

		private static bool IsGzip(byte[] data)
		{
			// Compares the first two bytes with the GZip header signature; plain JSON starting
			// with { cannot match.
			return data != null && data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;
		}

		private static byte[] GzipCompress(byte[] raw)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				// leaveOpen keeps the memory stream usable after the gzip stream is disposed,
				// which flushes the gzip trailer before ToArray reads the bytes.
				using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true))
				{
					gz.Write(raw, 0, raw.Length);
				}
				return ms.ToArray();
			}
		}

		private static byte[] GzipDecompress(byte[] compressed)
		{
			using (MemoryStream input = new MemoryStream(compressed))
			using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream())
			{
				gz.CopyTo(output);
				return output.ToArray();
			}
		}
	}
}
