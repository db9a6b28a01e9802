/*
 * Manages a device's list of buttons for the driver that owns it. The list shown to the host is
 * built once, through newList, which a subclass overrides to build its own kind of list; the
 * list registers on the owner's host surface (getEmbedded).
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        readonly ICPLLCOwner owner;
        readonly SOLNOTECBaseDevice device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole = null;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            onConsole = owner.toConsole;
            _list = newList(item, number);
        }

        protected ICPLLCOwner getOwner()
        {
            return owner;
        }

        protected DriverEntity getEmbedded()
        {
            return owner.Entity;
        }

        /// <summary>
        /// The device as a list-buttons device, or null when it is not one.
        /// </summary>
        protected SOLNOTECListButtonsDevice _device()
        {
            return device as SOLNOTECListButtonsDevice;
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getEmbedded(), _device()?.coverType ?? owner.Settings?.coverType, number, item, number);
        }
    }
}
