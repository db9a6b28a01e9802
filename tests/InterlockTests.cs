/*
 * CPLLCSDKDeviceListInterlock owned by the driver, as a driver built on CPLLCSDKExtension uses it.
 */
using System;
using System.IO;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.RainBird;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Same collection as ExtensionTests, so these tests never run at the same time as those.
    /// </summary>
    [Collection("host")]
    public class InterlockTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own driver, disposed in
        /// Dispose.
        /// </summary>
        readonly Extension owner = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());

        public void Dispose()
        {
            owner.Dispose();
        }

        CPLLCSDKDeviceListInterlock create()
        {
            // Each call builds an interlock for a thermostat device on owner under the key "mode",
            // with the argument 4 that shows in the logged list as mode::4.
            return new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { coverType = "thermostat" }, "mode", 4);
        }

        [Fact]
        public void TheListItBuildsIsTheInterlockingOne()
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            // The console is captured only around create, since building the interlock prints the
            // list it makes.
            Console.SetOut(TextWriter.Synchronized(captured));
            try
            {
                create();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("CPLLCSDKDeviceListInterlock(rainbird).newList(mode::4)", captured.ToString());
            // The device's coverType is published as the mode.type state.
            Assert.Equal("thermostat", owner.GetState("mode.type")?.ToString());
        }

        [Fact]
        public void SetModeReplacesTheCurrentMode()
        {
            CPLLCSDKDeviceListInterlock modes = create();

            // Each setMode replaces the previous mode in both Current and the mode.current state.
            modes.setMode("heat");
            Assert.Equal("heat", modes.Current);
            Assert.Equal("heat", owner.GetState("mode.current")?.ToString());

            modes.setMode("cool");
            Assert.Equal("cool", modes.Current);
            Assert.Equal("cool", owner.GetState("mode.current")?.ToString());
        }

        [Fact]
        public void CurrentIsEmptyBeforeAnyMode()
        {
            // Current starts as an empty string, not null.
            Assert.Equal(string.Empty, create().Current);
        }
    }
}
