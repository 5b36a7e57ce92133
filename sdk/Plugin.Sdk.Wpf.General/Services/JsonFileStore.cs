/*
 * Keeps a string dictionary mirrored to one JSON file. The file is loaded lazily on first access,
 * then held in memory, and rewritten in full on every Set. One lock guards both reads and writes.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Plugin.Sdk.Services
{
	/// <summary>Словарь строк, который целиком хранится в JSON-файле.</summary>
	internal sealed class JsonFileStore
	{
		private readonly object _sync = new object();
		private readonly string _path;
		/// <summary>
		/// Null until first access. After that, changes made to the file by others are not seen.
		/// </summary>
		private Dictionary<string, string> _values;

		public JsonFileStore(string path)
		{
			_path = path;
		}

		public string Get(string key)
		{
			lock (_sync)
			{
				return Values.TryGetValue(key, out var value) ? value : null;
			}
		}

		public void Set(string key, string value)
		{
			lock (_sync)
			{
				// A null value means removal; the file is rewritten either way.
				if (value == null)
				{
					Values.Remove(key);
				}
				else
				{
					Values[key] = value;
				}
				var directory = Path.GetDirectoryName(_path);
				if (!string.IsNullOrEmpty(directory))
				{
					Directory.CreateDirectory(directory);
				}
				File.WriteAllText(_path, JsonConvert.SerializeObject(Values, Formatting.Indented));
			}
		}

		/// <summary>
		/// A missing file, or a file holding JSON null, yields an empty dictionary. Malformed JSON
		/// makes Get or Set throw.
		/// </summary>
		private Dictionary<string, string> Values =>
			_values ??= File.Exists(_path)
				? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new Dictionary<string, string>()
				: new Dictionary<string, string>();
	}
}
