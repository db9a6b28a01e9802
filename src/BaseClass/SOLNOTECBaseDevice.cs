/*
 * The device record that a driver hands to its host: names, numbers and whether the device can be
 * reached. SOLNOTECRelayDevice adds an on/off state that closing and opening the relay change.
 */
using System;

namespace SOLNOTEC.BaseClass {
	public class SOLNOTECBaseDevice {
		public string Name { get; set; } = string.Empty;
		public string URL { get; set; } = string.Empty;
		public string ID { get; set; } = string.Empty;
		public string Manufacturer { get; set; } = string.Empty;
		public int Number { get; set; }
		public bool isAvailable { get; set; }

		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;
	}

	/// <summary>
	/// setClose turns the relay on and setOpen turns it off; a device overrides them with what
	/// that means for it. hasTransition tells the host that a change is not immediate.
	/// </summary>
	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice {
		public bool isOn { get; set; }
		public bool hasTransition { get; set; }

		public virtual void setClose() {
			isOn = true;
		}

		public virtual void setOpen() {
			isOn = false;
		}
	}
}
