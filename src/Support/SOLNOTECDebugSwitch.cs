/*
 * Turns a driver's debug log on and off. It is on while the driver runs under test or while
 * alsoOn says so (the host's debug setting), checked every second from Start; each change calls
 * onChanged. Log writes through the logger only while the switch is on.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support {
	public class SOLNOTECLogger {
		readonly string _prefix;

		public SOLNOTECLogger(string prefix) {
			_prefix = prefix;
		}

		public void Log(string text) {
			CrestronConsole.PrintLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + _prefix + " | " + text);
		}
	}

	public class SOLNOTECDebugSwitch : IDisposable {
		public const int cCheckSeconds = 1;

		readonly bool _testing;
		SOLNOTECTimer _timer;

		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;
		public Action<bool> onChanged = null;
		public Func<bool> alsoOn = null;

		public SOLNOTECLogger Logger { get; }
		public bool isOn { get; private set; }

		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool testing) {
			_testing = testing;
			isOn = testing;
			Logger = new SOLNOTECLogger(assembly.GetName().Name + "." + module);
		}

		public void Log(string text) {
			if (isOn) Logger.Log(text);
		}

		public void Start() {
			check();
			_timer?.Dispose();
			_timer = new SOLNOTECTimer(check, cCheckSeconds, true, false);
		}

		void check() {
			try {
				bool on = _testing || (alsoOn?.Invoke() ?? false);
				if (on == isOn) return;
				isOn = on;
				onConsole?.Invoke("debug switch " + (on ? "on" : "off"));
				onChanged?.Invoke(on);
			}
			catch (Exception ex) {
				onException?.Invoke("debug switch", ex);
			}
		}

		public void Dispose() {
			_timer?.Dispose();
			_timer = null;
		}
	}
}
