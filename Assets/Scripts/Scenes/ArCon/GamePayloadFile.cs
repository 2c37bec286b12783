/*
 * Moves shareable game records between the SharedGames folder under the persistent data path and
 * the string store. Exports write either a Game serialized as payload JSON or prebuilt text, whose
 * extension is .txt when it starts with http and .arcotet.json otherwise. Imports list the
 * folder's record files, read the raw text, check that it decodes as a game or list record through
 * GameRecordIo, and save that unchanged text under a unique name in the store. File and entry
 * names taken from user input or file names pass through SanitizeName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>
	/// Shareable game files come in two modes:
	/// - a share URL stored in a .txt file;
	/// - JSON (the verbose game record) with a .arcotet.json extension; JSON is also accepted
	///   under the plain .json extension on import.
	/// Exported files live in persistentDataPath/SharedGames, and files placed there can be
	/// imported into the string store.
	/// </summary>
	public static class GamePayloadFile
	{
		public const string UrlExportExtension = ".txt";

		public static readonly string[] DefaultImportExtensions = new string[] { ".arcotet", ".arcotet.json", ".json", ".txt" };

		public static string DefaultExtension
		{
			get { return ".arcotet.json"; }
		}

		public static string GetExportExtension(string content)
		{
			return !string.IsNullOrWhiteSpace(content) && content.TrimStart().StartsWith("http", StringComparison.OrdinalIgnoreCase)
				? UrlExportExtension
				: DefaultExtension;
		}

		/// <summary>Share folder (persistentDataPath/SharedGames).</summary>
		public static string GetShareFolderPath(string overridePersistentDataPath = null)
		{
			string baseDir = !String.IsNullOrWhiteSpace(overridePersistentDataPath)
				? overridePersistentDataPath
				: Application.persistentDataPath;
			return Path.Combine(baseDir, "SharedGames");
		}

		public static string[] ListSharedGameFiles(string overridePersistentDataPath = null)
		{
			string dir = GetShareFolderPath(overridePersistentDataPath);
			if (!Directory.Exists(dir)) return Array.Empty<string>();
			var candidates = new List<string>();
			// A name ending in .arcotet.json also matches *.json, so the same path can be
			// collected twice; the case-insensitive set drops duplicates before sorting.
			candidates.AddRange(Directory.GetFiles(dir, "*" + DefaultExtension, SearchOption.TopDirectoryOnly));
			candidates.AddRange(Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly));
			candidates.AddRange(Directory.GetFiles(dir, "*" + UrlExportExtension, SearchOption.TopDirectoryOnly));
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string file in candidates) seen.Add(file);
			var filtered = new string[seen.Count];
			seen.CopyTo(filtered);
			// The ordinal case-insensitive sort fixes the order in which ImportAllFromShareFolder
			// imports files and in which ImportLatestFromShareFolder breaks ties.
			Array.Sort(filtered, StringComparer.OrdinalIgnoreCase);
			return filtered;
		}

		public static string ImportLatestFromShareFolder(StringStore store, string parentPath, string overridePersistentDataPath = null)
		{
			if (store == null) throw new ArgumentNullException("store");
			string[] files = ListSharedGameFiles(overridePersistentDataPath);
			if (files.Length == 0) return null;
			string newest = null;
			DateTime newestTime = DateTime.MinValue;
			foreach (string file in files)
			{
				DateTime time;
				// Files whose write time cannot be read are skipped; because the test is >=, on a
				// tie the later file in sorted order wins.
				try { time = File.GetLastWriteTimeUtc(file); } catch { continue; }
				if (time >= newestTime) { newestTime = time; newest = file; }
			}
			// Returns null when the folder is missing or empty; errors thrown by ImportIntoStore
			// are not caught here.
			return String.IsNullOrEmpty(newest) ? null : ImportIntoStore(store, parentPath, newest);
		}

		public static int ImportAllFromShareFolder(StringStore store, string parentPath, out string[] importedPaths, string overridePersistentDataPath = null)
		{
			if (store == null) throw new ArgumentNullException("store");
			string[] files = ListSharedGameFiles(overridePersistentDataPath);
			var paths = new List<string>();
			foreach (string file in files)
			{
				try
				{
					// A file that fails to read or parse is skipped, so the count covers only the
					// files that were stored.
					paths.Add(ImportIntoStore(store, parentPath, file));
				}
				catch
				{
					// skip corrupted / unsupported files
				}
			}
			importedPaths = paths.ToArray();
			return importedPaths.Length;
		}

		public static void ExportToFile(Game game, string filePath, bool includeSolution)
		{
			if (game == null) throw new ArgumentNullException("game");
			if (String.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Empty filePath", "filePath");
			string dir = Path.GetDirectoryName(filePath);
			// A bare file name has no directory part, so directory creation is skipped for it.
			if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			File.WriteAllText(filePath, GamePayload.FromGame(game, includeSolution).ToJson());
		}

		public static string ExportToShareFolder(Game game, string baseName, bool includeSolution)
		{
			// A blank base name falls back to the local time in yyyyMMdd_HHmmss form.
			if (String.IsNullOrWhiteSpace(baseName)) baseName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
			string dir = GetShareFolderPath();
			// The share folder is created inside ExportToFile, from the directory part of this
			// path.
			string path = Path.Combine(dir, SanitizeName(baseName) + DefaultExtension);
			ExportToFile(game, path, includeSolution);
			return path;
		}

		/// <summary>Writes a pre-built payload (JSON or share URL) to the share folder.</summary>
		public static string ExportPayloadJsonToShareFolder(string payloadJson, string baseName)
		{
			if (String.IsNullOrWhiteSpace(payloadJson)) throw new ArgumentException("Empty payloadJson", "payloadJson");
			if (String.IsNullOrWhiteSpace(baseName)) baseName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
			string dir = GetShareFolderPath();
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, SanitizeName(baseName) + GetExportExtension(payloadJson));
			ExportPayloadJsonToFile(payloadJson, path);
			return path;
		}

		public static void ExportPayloadJsonToFile(string payloadJson, string filePath)
		{
			if (String.IsNullOrWhiteSpace(payloadJson)) throw new ArgumentException("Empty payloadJson", "payloadJson");
			if (String.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Empty filePath", "filePath");
			string dir = Path.GetDirectoryName(filePath);
			if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			File.WriteAllText(filePath, payloadJson);
		}

		public static Game ImportGameFromFile(string filePath)
		{
			if (String.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Empty filePath", "filePath");
			string raw = File.ReadAllText(filePath);
			Game game;
			string error;
			// A play list also ends in an exception here, since TryDeserialize rejects lists.
			if (!GameRecordIo.TryDeserialize(raw, out game, out error)) throw new InvalidOperationException(error ?? "Invalid game record");
			return game;
		}

		public static string ImportIntoStore(StringStore store, string parentPath, string filePath, string preferredName = null)
		{
			if (store == null) throw new ArgumentNullException("store");
			if (String.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Empty filePath", "filePath");
			string raw = File.ReadAllText(filePath);
			Game game;
			GameList list;
			string error;
			// The parse only checks the text; the raw file contents, not a re-serialized record,
			// are what gets saved.
			if (!GameRecordIo.TryDeserializeRecord(raw, out game, out list, out error)) throw new InvalidOperationException("File does not contain a valid game record.");
			string name = SanitizeName(preferredName);
			if (String.IsNullOrWhiteSpace(name))
			{
				name = SanitizeName(Path.GetFileNameWithoutExtension(filePath));
				// For the double extension, as in level1.arcotet.json, GetFileNameWithoutExtension
				// would leave level1.arcotet, so the full .arcotet.json suffix is cut to give
				// level1.
				if (filePath.EndsWith(DefaultExtension, StringComparison.OrdinalIgnoreCase))
				{
					string fileName = Path.GetFileName(filePath);
					name = SanitizeName(fileName.Substring(0, fileName.Length - DefaultExtension.Length));
				}
			}
			if (String.IsNullOrWhiteSpace(name)) name = DateTime.Now.ToString("yyyyMMdd_HHmmss");
			// With no parent path the entry goes under TetCreator, and the base folder is created
			// when missing.
			string basePath = String.IsNullOrEmpty(parentPath) ? "TetCreator" : parentPath;
			if (!StringStoreOps.IsFolder(store, basePath)) StringStoreOps.CreateFolder(store, basePath);
			string target = StringStoreOps.CombinePath(basePath, name);
			// A folder at the plain name is not overwritten; clearing target forces the
			// numbered-suffix loop.
			if (StringStoreOps.IsFolder(store, target)) target = null;
			int suffix = 1;
			// Tries name_1, name_2 and so on until a path is neither folder nor entry: if level1
			// and level1_1 exist, the record is saved as level1_2.
			while (String.IsNullOrEmpty(target) || StringStoreOps.Exists(store, target))
			{
				target = StringStoreOps.CombinePath(basePath, name + "_" + suffix);
				if (!StringStoreOps.IsFolder(store, target) && !StringStoreOps.Exists(store, target)) break;
				suffix++;
			}
			store.Save(target, raw);
			return target;
		}

		/// <summary>
		/// Returns null for blank input, otherwise trims, turns / and \ into _ and keeps at most 80
		/// characters; for example " a/b " becomes a_b.
		/// </summary>
		private static string SanitizeName(string name)
		{
			if (String.IsNullOrWhiteSpace(name)) return null;
			name = name.Trim();
			name = name.Replace("/", "_").Replace("\\", "_");
			if (name.Length > 80) name = name.Substring(0, 80);
			return name;
		}
	}
}
