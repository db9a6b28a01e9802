/*
 * Checks a driver's licence key with the licence server when a configuration gives a new key,
 * and again every period while one is held; onLicensed is called after every check.
 */
using System;
using System.Reflection;
using SOLNOTEC.License.Server;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
	public class LicenseKey : IDisposable {
		readonly string _assembly;
		readonly int _seconds;
		readonly object _lock = new object();
		string _id = string.Empty;
		string _bundle = string.Empty;
		string _key = string.Empty;
		SOLNOTECTimer _timer;

		public Action onLicensed = null;
		public bool isLicensed { get; private set; }

		public LicenseKey(Assembly assembly, int seconds) {
			_assembly = assembly.GetName().Name;
			_seconds = seconds;
		}

		public void setID(string id) {
			_id = id ?? string.Empty;
		}

		public void setBundle(string bundle) {
			_bundle = bundle ?? string.Empty;
		}

		/// <summary>
		/// changed: the configuration holds a key; existing: that key was given anew by this
		/// apply. Only a new key is checked.
		/// </summary>
		public void applyKey(bool changed, bool existing, string key) {
			if (!changed || !existing) return;
			lock (_lock) {
				_key = key ?? string.Empty;
				_timer?.Dispose();
				_timer = new SOLNOTECTimer(check, _seconds, true, false);
			}
			check();
		}

		/// <summary>
		/// A blank key is unlicensed without asking the server.
		/// </summary>
		void check() {
			string key;
			lock (_lock) key = _key;
			isLicensed = key.Trim().Length > 0 && LicenseServer.check(_assembly, _id, _bundle, key);
			onLicensed?.Invoke();
		}

		public void Dispose() {
			lock (_lock) {
				_timer?.Dispose();
				_timer = null;
			}
		}
	}
}
