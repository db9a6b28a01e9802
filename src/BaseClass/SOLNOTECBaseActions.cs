/*
 * The callbacks and identity that every device controller shares. A controller raises onBegin and
 * onEnd around a link, onAdd for each new device and onUpdate for each change, and the error
 * callbacks when the device refuses it; Dispose ends whatever the controller runs.
 */
using System;

namespace SOLNOTEC.BaseClass {
	public class SOLNOTECBaseActions : IDisposable {
		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;
		public Action<string> onError = null;
		public Action onInvalidLogin = null;
		public Action onInvalidIP = null;
		public Action onBegin = null;
		public Action onEnd = null;
		public Action<SOLNOTECBaseDevice> onAdd = null;
		public Action<SOLNOTECBaseDevice> onUpdate = null;

		public string Address { get; set; } = string.Empty;
		public bool isLinked { get; set; }
		public bool isOnline { get; set; }
		public string Model { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;
		public string FirmwareVersion { get; set; } = string.Empty;

		public virtual int pollingSeconds { get; set; } = 60;

		public virtual void Dispose() {
			isLinked = false;
		}
	}
}
