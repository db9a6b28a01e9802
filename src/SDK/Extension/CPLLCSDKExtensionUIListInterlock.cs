/*
 * A button list of which one mode stands at a time: setMode replaces the current mode, which the
 * host sees as the state "<item>.current".
 */
using Crestron.DeviceDrivers.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public const string CurrentState = "current";

        volatile string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(DriverEntity embedded, string coverType, int capacity, string item, int number)
            : base(embedded, coverType, capacity, item, number)
        {
        }

        public string Current
        {
            get { return current; }
        }

        public void setMode(string mode)
        {
            current = mode ?? string.Empty;
            embedded.SetState(item + "." + CurrentState, current);
        }
    }
}
