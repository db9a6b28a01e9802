/*
 * What a device list needs of the driver that owns it: its name for the log, the host surface it
 * registers on, the configuration definition and settings it declares items from, a console, and
 * the builder of the configuration controller.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public interface ICPLLCOwner
    {
        string Name { get; }
        DriverEntity Entity { get; }
        CPLLCSDKDefinition nd { get; }
        CPLLCSDKDeviceSettings Settings { get; }
        void toConsole(string text);
        void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
    }
}
