/*
 * Loads optional key/value settings for a driver from a JSON array at the filesystem root, named
 * after the calling assembly, and answers lookups with a fallback. The constructor reads the file
 * once; getParameter reads only the dictionary, matching trimmed keys without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support {
	public class FillInEntry {
		string _key;
		string _value;

		public string key {
			get => _key;
			set => _key = value;
		}
		public string value {
			get => _value;
			set => _value = value;
		}
	}

	public class FillIns {
		readonly Dictionary<string, string> _Entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public FillIns(Assembly sender, string paired = "") {
			string file = string.Empty;
			try {
				string driver = sender.GetName().Name;
				// paired blank = the driver's own file; otherwise <driver>.<paired>.json
				string module = string.IsNullOrEmpty(paired) ? string.Empty : "." + paired;

				// For assembly "Pool" and paired "Spa" the path is "/Pool.Spa.json"; a missing
				// file leaves the settings empty and logs nothing.
				file = @"/" + driver + module + ".json";
				if (!File.Exists(file)) return;

				List<FillInEntry> parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FillInEntry>>(File.ReadAllText(file));
				if (parsed == null) return;

				foreach (FillInEntry entry in parsed) {
					string key = entry?.key?.Trim();
					if (string.IsNullOrEmpty(key)) continue;

					if (_Entries.ContainsKey(key)) {
						ErrorLog.Warn("FillIns | " + file + " | duplicate key \"" + key + "\" | later value wins");
					}
					_Entries[key] = entry.value?.Trim(); // null is valid
				}
			}
			catch (Exception ex) {
				// Any read or parse failure discards the entries already loaded, so a partly read
				// file is never used.
				_Entries.Clear();
				ErrorLog.Exception("FillIns | " + file + " | could not be read | using nothing", ex);
			}
		}

		/// <summary>
		/// The trimmed value if one was given, otherwise <paramref name="useInstead"/>.
		/// A missing key or a null value both mean "not given".
		/// </summary>
		public string getParameter(string key, string useInstead = "") {
			if (key == null) return useInstead;

			string value;
			if (!_Entries.TryGetValue(key.Trim(), out value) || value == null) return useInstead;

			return value; // already trimmed on load
		}
	}
}
