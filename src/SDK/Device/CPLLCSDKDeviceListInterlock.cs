/*
 * Overrides the button list's list factory so the list it builds is an interlocking UI list,
 * logging each creation. Current and setMode reach that list by casting _list; if the cast fails,
 * Current returns an empty string and setMode only logs.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// Device relay manager with interlock capability that uses a DeviceButtonList extension with device support
	/// </summary>
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		/// <param name="owner">Owner device or app.</param>
		/// <param name="device">Device whose button list is managed.</param>
        /// <param name="item">Name of device list extension will be used to debug.</param>
        /// <param name="number">Number of device list button will be under control of CPLLCSDKDeviceListInterlock.</param>
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) :
			base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceListInterlock({0}).newList({1}::{2})", getOwner().Name, item, number));
            // The new list receives the embedded object and the device's coverType, plus the same
            // item name and button count logged above.
            return new CPLLCSDKExtensionUIListInterlock(getEmbedded(), _device().coverType, 100, item, number);
        }

        /// <summary>
        /// Returns current selected item.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        /// <summary>
        /// The mode string is forwarded unchanged, and the console line is written before the cast,
        /// so it appears even when the list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
			onConsole?.Invoke("CPLLCSDKDeviceListInterlock(" + getOwner().Name + ").setMode(" + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
